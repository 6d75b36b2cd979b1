/*
 * Turns a Fabrication release year into an integer locale id. It reads the language name stored
 * for that year under the current user's registry hive and looks it up in a fixed name-to-number
 * table. GetLanguage does the registry read and Get does the mapping, so a missing key, a missing
 * value or an unlisted name all end in the default id.
 */
using Lightning.WPF.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lightning.WPF.Services
{
    public class LocaleIdService : ILocaleIdService
    {
        private ILogger logger;

        public LocaleIdService(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Takes the year as text, exactly as it appears in the registry key name, e.g. "2024". If
        /// the stored Language value is "French", the switch yields 1036. If the value is absent,
        /// GetLanguage returns the empty string and the default case yields 2057.
        /// </summary>
        public int Get(string fabricationYear)
        {
            logger.LogInformation($"Started {nameof(LocaleIdService)}.{nameof(Get)}");

            int result;

            // String cases match exactly and case-sensitively, so a stored value of "french" falls
            // through to the default.
            switch (GetLanguage(fabricationYear))
            {
                case "American":
                    result = 1033;
                    break;
                case "Bulgarian":
                    result = 1026;
                    break;
                case "ChineseMandarin":
                    result = 2052;
                    break;
                case "ChineseTraditional":
                    result = 1028;
                    break;
                case "Czech":
                    result = 1029;
                    break;
                case "Danish":
                    result = 1030;
                    break;
                case "Dutch":
                    result = 1043;
                    break;
                case "English":
                    result = 2057;
                    break;
                case "Finnish":
                    result = 1035;
                    break;
                case "French":
                    result = 1036;
                    break;
                case "German":
                    result = 1031;
                    break;
                case "Greek":
                    result = 1032;
                    break;
                case "Hungarian":
                    result = 1038;
                    break;
                case "Italian":
                    result = 1040;
                    break;
                case "Japanese":
                    result = 1041;
                    break;
                case "Korean":
                    result = 1042;
                    break;
                case "Norwegian":
                    result = 1044;
                    break;
                case "Polish":
                    result = 1045;
                    break;
                case "Portuguese":
                    result = 2070;
                    break;
                case "Russian":
                    result = 1049;
                    break;
                case "Spanish":
                    result = 1034;
                    break;
                case "Swedish":
                    result = 1053;
                    break;
                case "Turkish":
                    result = 1055;
                    break;
                default:
                    result = 2057; // Default to "English" (Autodesk currently sets this as the default when language name can not be deteremined)
                    break;
            }

            logger.LogInformation($"Finished {nameof(LocaleIdService)}.{nameof(Get)} (before return)");

            return result;
        }

        /// <summary>
        /// Returns the Language value as text, or the empty string when the key or the value does
        /// not exist; the key is opened read-only and closed by the using block.
        /// </summary>
        private string GetLanguage(string fabricationYear)
        {
            logger.LogInformation($"Started {nameof(LocaleIdService)}.{nameof(GetLanguage)}");

            var result = string.Empty;
            // The year goes into the key path unchanged, so it must match the digits of the
            // "Fabrication <year>" key name, which is what RegistryReaderService passes in.
            using (var key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Autodesk\Fabrication {fabricationYear}\CADmep"))
            {
                if (key != null)
                {
                    object o = key.GetValue("Language");
                    if (o != null)
                    {
                        result = o.ToString();
                    }
                }
            }

            logger.LogInformation($"Finished {nameof(LocaleIdService)}.{nameof(GetLanguage)} (before return)");

            return result;
        }
    }
}
