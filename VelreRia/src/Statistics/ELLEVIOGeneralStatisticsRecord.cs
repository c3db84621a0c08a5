/*
 * Pairs a named statistic's old and new values, kept as text, with a signed difference, and offers
 * two comparers that sort records in descending order.
 */
using System;
using ELLEVIOUtils;

namespace VelreRia.Statistics
{
    public class ELLEVIOGeneralStatisticsRecord
    {
        public string Name { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }

        public string Difference
        {
            get
            {
                try
                {
                    // Both values must be present and not '-'; a missing value, text that
                    // int.Parse rejects, or equal values all give an empty string. Old '5' and new
                    // '8' give '+3'; old '8' and new '5' give '-3'.
                    if (!String.IsNullOrEmpty(OldValue) && !OldValue.Equals("-") && !NewValue.Equals("-") &&
                        !String.IsNullOrEmpty(NewValue))
                    {
                        int oldV = int.Parse(OldValue);
                        int newV = int.Parse(NewValue);

                        int diff = newV - oldV;
                        if (diff < 0)
                        {
                            return "-" + (diff * -1).ToString();
                        }
                        else if (diff > 0)
                        {
                            return "+" + diff.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {

                }

                return string.Empty;
            }
        }

        public ELLEVIOGeneralStatisticsRecord(string name, string oldValue, string newValue)
        {
            this.Name = name;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public static int CompareName(ELLEVIOGeneralStatisticsRecord c1, ELLEVIOGeneralStatisticsRecord c2)
        {
            // The arguments are swapped, so List.Sort with this comparer orders names descending.
            return c2.Name.CompareTo(c1.Name);
        }

        public static int CompareValue(ELLEVIOGeneralStatisticsRecord c1, ELLEVIOGeneralStatisticsRecord c2)
        {
            // New values are compared as text, not numbers, so in this descending order '9' comes
            // before '10'.
            return c2.NewValue.CompareTo(c1.NewValue);
        }
    }
}
