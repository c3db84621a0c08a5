/*
 * Describes a raised event for a device, stamped with local creation time and a string id. The
 * constructor builds the id from two random numbers in 0–29999 joined as text. It retries until no
 * entry in the shared EventClass.Instance.eventList carries the same id. The check relies on that
 * list and every id in it being non-null.
 */
using System;
using static ObsaRio.USBClass;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// WindowsEvent description class : indicates which type of event it is,
    /// and for which device the event is to occur
    /// </summary>
    public class WindowsEvent
    {
        public RaiseEvent eventType { set; get; }
        public DeviceProperties deviceProperty { set; get; }
        public string id { set; get; }
        public DateTime dateTime { get; set; }

        public WindowsEvent(RaiseEvent evtType, DeviceProperties prop)
        {
            eventType = evtType;
            deviceProperty = prop;
            id = string.Empty;
            dateTime = DateTime.Now;

            Random r = new Random();

            var addId = true;
            var rand = string.Empty;
            do
            {
                // Joining text lets different pairs give the same id, for example 12 and 345 or
                // 123 and 45 both give "12345"; the scan below rejects such repeats.
                rand = r.Next(0, 30000).ToString() + r.Next(0, 30000).ToString();
                addId = true;
                // The scan does not stop at a match; any match forces a fresh candidate on the
                // next pass.
                for (int i = 0; i < EventClass.Instance.eventList.Count; i++)
                {
                    if (EventClass.Instance.eventList[i].id.Equals(rand))
                    {
                        addId = false;
                    }
                }
            }
            while (!addId);

            id = rand;
        }
    }
}
