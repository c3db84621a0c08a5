/*
 * Holds five external-flash update values. They come either from an ExternalFlashFirmware object
 * or from a JSON list of string key/value pairs. Parsing succeeds only if every key is present and
 * each value converts to its field's type.
 */
using System.Collections.Generic;
using System.Linq;
using VelreRia;
using RenriVel;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio
{
    internal class EFUpdateSettings
    {
        public int EFPSKey { get; set; }
        public int EFVersionPSKey { get; set; }
        public string EFChipType { get; set; }
        public ushort EFVersion { get; set; }
        public int WordShift { get; set; }

        /// <summary>
        /// Copies the matching firmware fields, with EFVersion converted to ushort by an explicit
        /// cast.
        /// </summary>
        public EFUpdateSettings(ExternalFlashFirmware externalFlashFirmware) : this(
            externalFlashFirmware.PSKeyEF, externalFlashFirmware.PSKeyEFVersion, externalFlashFirmware.EFChipVersion,
            (ushort) externalFlashFirmware.EFVersion, externalFlashFirmware.PSKeyEFVersionWordShift)
        { }

        public EFUpdateSettings(int efPsKey, int efVersionPsKey, string efChipType, ushort efVersion, int wordShift)
        {
            EFPSKey = efPsKey;
            EFVersionPSKey = efVersionPsKey;
            EFChipType = efChipType;
            EFVersion = efVersion;
            WordShift = wordShift;
        }

        /// <summary>
        /// On success, settings is filled and the method returns true. On any failure, settings
        /// stays null, the input string is logged and false is returned; nothing is thrown.
        /// </summary>
        public static bool ParseEFUpdateSettingsFromJSONString(string jsonString, out EFUpdateSettings settings)
        {
            settings = null;
            try
            {               
                // The custom converter yields every value as text, so each one is parsed
                // separately below.
                var jsonObjs = ELLEVIOUtils.JsonHelper.DeserializeObject<List<KeyValuePair<string, string>>>(jsonString, new ELLEVIOUtils.KvpListJsonConverter());
                // First throws if a key is missing, and takes the earliest entry if a key repeats;
                // keys match case-sensitively.
                var psKey = int.Parse(jsonObjs.First(kvp => kvp.Key.Equals("EFPSKey")).Value);
                var psVersionKey = int.Parse(jsonObjs.First(kvp => kvp.Key.Equals("EFVersionPSKey")).Value);
                var chipType = jsonObjs.First(kvp => kvp.Key.Equals("EFChipType")).Value;
                // ushort.Parse accepts only 0..65535, so "70000" throws OverflowException and the
                // method returns false.
                var version = ushort.Parse(jsonObjs.First(kvp => kvp.Key.Equals("EFVersion")).Value);
                var wordShift = int.Parse(jsonObjs.First(kvp => kvp.Key.Equals("WordShift")).Value);
                settings = new EFUpdateSettings(psKey, psVersionKey, chipType, version, wordShift);
                return true;
            }
            catch (System.Exception ex)
            {
                // Any deserialization or parse exception ends up here, logged together with the
                // raw JSON.
                LogWriter.Error($"Error parsing EF Update Settings from JSON string '{jsonString}'");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return false;
            }
        }
    }
}
