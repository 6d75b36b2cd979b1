/*
 * Plain mutable settings holder for a server address, key and debug flag.
 */
namespace Lightning.Settings.Models
{
    public class LightningSettingsDataModel
    {
        public string OpenAPIServerURL { get; set; } = "https://api.taxservice.example";
        /// <summary>
        /// Null until assigned, unlike the server address, which has a default.
        /// </summary>
        public string OpenAPIAppKey { get; set; }
        public bool DebugMode { get; set; }
    }
}
