/*
 * Holds process-wide connection and display settings as mutable static fields, plus per-instrument
 * data keyed by LISSTInstrumentType. CompatableInstrumentCommandPrompts gathers the command prompt
 * of every entry in LISSTInstrumentData, so adding an instrument there also adds its prompt to
 * that list.
 */
using L200XLibrary.Models;
using System.Collections.Generic;

namespace L200XLibrary {
    public static class L200XConfigurationSettings {
        public static bool AutoSearch = true;
        public static string LastComPort = "";
        public static string UserSetCom = "";
        public const int DefaultPortReadTimeout_ms = 4000;
        public static string SleepingString = "zzz...Press Stop or <Ctrl>C to wake up.";

        public static int BaudRate = 9600;
        public static string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        public static int NumberOfRings = 36;

        /// <summary>
        /// Maps each instrument type to its command prompt and its full pathlength in millimetres.
        /// </summary>
        public static Dictionary<LISSTInstrumentType, InstrumentSpecificData> LISSTInstrumentData = new Dictionary<LISSTInstrumentType, InstrumentSpecificData> {
            {
                LISSTInstrumentType.L200X,
                new InstrumentSpecificData {
                    CommandPrompt = "L200x:>",
                    FullPathlength_mm = 25
                }
            },
           {
                LISSTInstrumentType.LDeep,
                new InstrumentSpecificData {
                    CommandPrompt = "LDeep:>",
                    FullPathlength_mm = 50
                }
            }
        };

        public class InstrumentSpecificData {
            public string CommandPrompt { get; set; }
            public int FullPathlength_mm { get; set; }
        }

        public static string[] CompatableInstrumentCommandPrompts {
            // Builds a fresh array on each read, with one prompt per dictionary entry, so changing
            // the returned array does not affect the settings.
            get {
                string[] prompts = new string[LISSTInstrumentData.Count];
                int index = 0;
                foreach (var deviceData in LISSTInstrumentData) {
                    prompts[index] = deviceData.Value.CommandPrompt;
                    index++;
                }
                return prompts;
            }

        }

    }
}
