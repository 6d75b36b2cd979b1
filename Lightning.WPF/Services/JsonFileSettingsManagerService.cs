/*
 * Loads and stores the application settings as one JSON file in a per-app folder under the
 * app-data path. The constructor creates that folder if needed and fixes the file path.
 * GetSettings reads and deserializes the file case-insensitively, and returns a fresh default
 * settings object when the file is missing, malformed or holds JSON null. SaveSettings overwrites
 * the whole file with the serialized settings.
 */
using System.IO;
using System.Text.Json;
using Lightning.Settings.Models;
using Lightning.WPF.Interfaces;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    public class JsonFileSettingsManagerService : ISettingsManagerService
    {
        private readonly ILogger logger;
        private const string SETTINGS_FILE_NAME = "lightning_settings.json";

        /// <summary>
        /// Full path of the settings file; it is set once in the constructor and shared by reads
        /// and writes.
        /// </summary>
        private string settingsFilePath;


        public JsonFileSettingsManagerService(ILogger logger)
        {
            this.logger = logger;
            var settingsFolderPath = System.IO.Path.Join(Constants.AppDataFolderPath, Constants.AppName);
            // Creating the folder here lets SaveSettings write the file on first run without a
            // missing-directory error.
            if (!System.IO.Directory.Exists(settingsFolderPath))
            {
                System.IO.Directory.CreateDirectory(settingsFolderPath);
            }

            settingsFilePath = System.IO.Path.Join(settingsFolderPath, SETTINGS_FILE_NAME);
        }

        public LightningSettingsDataModel GetSettings()
        {
            logger.LogInformation($"Started {nameof(JsonFileSettingsManagerService)}.{nameof(GetSettings)}");

            // Only the three exception types caught below fall back to defaults; any other
            // failure, such as access denied on the file, propagates to the caller.
            try
            {
                var jsonString = File.ReadAllText(settingsFilePath);

                logger.LogInformation($"Finished {nameof(JsonFileSettingsManagerService)}.{nameof(GetSettings)} (before return)");
                var lightningSettingsDataModel = JsonSerializer.Deserialize<LightningSettingsDataModel>(
                    jsonString,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    }
                );

                // A file whose whole content is the JSON literal null deserializes to null;
                // throwing here sends that case to the catch below, so callers still get a default
                // object.
                if (lightningSettingsDataModel == null)
                {
                    throw new NullReferenceException(nameof(lightningSettingsDataModel));
                }

                return lightningSettingsDataModel;
            }
            catch (FileNotFoundException e)
            {
                logger.LogError($"Caught exception {nameof(JsonFileSettingsManagerService)}.{nameof(GetSettings)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                // File does not exist -- this is expected in the case of the app running for the first time
                return new LightningSettingsDataModel();
            }
            catch (JsonException e)
            {
                logger.LogError($"Caught exception {nameof(JsonFileSettingsManagerService)}.{nameof(GetSettings)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                // Issue deserializing Json into our data model -- this is unexpected
                return new LightningSettingsDataModel();
            }
            catch (NullReferenceException e)
            {
                // Reached through the throw above when deserialization yields null.
                logger.LogError($"Caught exception {nameof(JsonFileSettingsManagerService)}.{nameof(GetSettings)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                return new LightningSettingsDataModel();
            }
        }

        public void SaveSettings(LightningSettingsDataModel settings)
        {
            logger.LogInformation($"Started {nameof(JsonFileSettingsManagerService)}.{nameof(SaveSettings)}");
            var jsonString = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // Replaces the whole file in a single write; serialization and IO failures propagate
            // to the caller.
            File.WriteAllText(settingsFilePath, jsonString);
            logger.LogInformation($"Finished {nameof(JsonFileSettingsManagerService)}.{nameof(SaveSettings)}");
        }
    }
}
