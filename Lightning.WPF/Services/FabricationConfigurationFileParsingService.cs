/*
 * Reads a fabrication database's MAP.INI and resolves the folder entries it names into absolute
 * forward-slash paths. GetPathsFromMapIni scans the file line by line and matches each line to one
 * of six keys. It turns the value into a path with ParsePath and writes it into the matching
 * MapPaths property by reflection, stopping early once HasAllPaths sees all six filled. Any of
 * five folders still empty at the end falls back to a folder with the standard upper-case name
 * under the root.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationFileParsingService : IFabricationConfigurationFileParsingService
    {
        private ILogger logger;
        public FabricationConfigurationFileParsingService(ILogger logger)
        {
            this.logger = logger;
        }

        public MapPaths GetPathsFromMapIni(string rootPath)
        {
            logger.LogInformation($"Started {nameof(FabricationConfigurationFileParsingService)}.{nameof(GetPathsFromMapIni)} for {nameof(rootPath)} {rootPath}");
            MapPaths sourcePaths = new MapPaths();
            string line;
            // The root gets forward slashes and one trailing slash, so ParsePath can append
            // relative parts directly and count '/' separators; C:\Db becomes C:/Db/.
            rootPath = rootPath.Replace("\\", "/") + (!rootPath.EndsWith("/") && !rootPath.EndsWith("\\") ? "/" : "");
            Dictionary<string, string> dicPaths = new Dictionary<string, string>()
            {
                { "Items", "ItemsPath" },
                { "Images", "ImagesPath" },
                { "Common", "CommonPath" },
                { "Database", "DatabasePath" },
                { "Profiles", "ProfilesPath" },
                { "Main", "MainPath" }
            };

            using (StreamReader file = new StreamReader(rootPath + "/MAP.INI"))
            {
                bool hasAllPaths = false;
                while ((line = file.ReadLine()) != null && !hasAllPaths)
                {
                    // Keys match by case-insensitive prefix, so a line such as DATABASE=./DB sets
                    // DatabasePath. The dictionary values must equal MapPaths property names;
                    // otherwise GetProperty returns null and the SetValue call below fails.
                    var kvp = dicPaths.Select(kvp => new { key = kvp.Key, value = kvp.Value }).FirstOrDefault(kvp => line.StartsWith(kvp.key, ignoreCase: true, culture: null));

                    if (kvp != null)
                    {
                        string key = kvp.key;
                        string value = kvp.value;
                        // The text after the key still starts with the separator, e.g. =./DB, and
                        // ParsePath drops that first character.
                        string path = ParsePath(rootPath, line.Substring(key.Length).Trim());
                        sourcePaths.GetType().GetProperty(value).SetValue(sourcePaths, path);
                    }
                    if (HasAllPaths(sourcePaths))
                    {
                        hasAllPaths = true;
                    }
                }

                // MainPath has no fallback, so without a Main entry it keeps whatever value it
                // had, while the other five default, e.g. to C:/Db/DATABASE. Entries whose value
                // ParsePath could not resolve come back empty and are defaulted too.
                if (!hasAllPaths)
                {
                    sourcePaths.DatabasePath = !string.IsNullOrEmpty(sourcePaths.DatabasePath) ? sourcePaths.DatabasePath : Path.Combine(rootPath, "DATABASE");
                    sourcePaths.ItemsPath = !string.IsNullOrEmpty(sourcePaths.ItemsPath) ? sourcePaths.ItemsPath : Path.Combine(rootPath, "ITEMS");
                    sourcePaths.ImagesPath = !string.IsNullOrEmpty(sourcePaths.ImagesPath) ? sourcePaths.ImagesPath : Path.Combine(rootPath, "IMAGES");
                    sourcePaths.ProfilesPath = !string.IsNullOrEmpty(sourcePaths.ProfilesPath) ? sourcePaths.ProfilesPath : Path.Combine(rootPath, "PROFILES");
                    sourcePaths.CommonPath = !string.IsNullOrEmpty(sourcePaths.CommonPath) ? sourcePaths.CommonPath : Path.Combine(rootPath, "COMMON");
                }
            }
            logger.LogInformation($"Finished {nameof(FabricationConfigurationFileParsingService)}.{nameof(GetPathsFromMapIni)} for {nameof(rootPath)} {rootPath} (before return)");
            return sourcePaths;
        }

        /// <summary>
        /// Resolves one MAP.INI value against rootPath, which ends in '/'. Values starting with ./
        /// or equal to . are relative to the root, each ../ climbs one folder, and drive-letter and
        /// //server paths are kept as written. Any other form yields an empty string, and the
        /// result never ends in '/'.
        /// </summary>
        private string ParsePath(string rootPath, string path)
        {
            string parsedPath = string.Empty;
            path = path.Length > 0 ? path.Substring(1).Trim() : path;
            if (path == ".")
            {
                path = "./";
            }
            if (path.StartsWith("./"))
            {
                parsedPath = rootPath + path.Substring(2);
            }
            else if (path.StartsWith("../"))
            {
                // backupFolders starts at 1 because the root's own trailing '/' uses up one
                // removal. For root C:/A/Db/ and ../Shared the count is 2. On the reversed root
                // /bD/A/:C the loop removes '/' and then bD/, leaving C:/A, so the result is
                // C:/A/Shared.
                int backupFolders = 1;

                while (path.StartsWith("../"))
                {
                    path = path.Substring(3);
                    backupFolders++;
                }

                char[] charArray = rootPath.ToCharArray();
                Array.Reverse(charArray);
                rootPath = new string(charArray);

                for (int i = 0; i < backupFolders; i++)
                {
                    var index = rootPath.IndexOf('/');
                    // When there are more ../ steps than folders, the extra removals find no '/'
                    // and are skipped.
                    if (index > -1)
                    {
                        rootPath = rootPath.Remove(0, index + 1);
                    }
                }

                charArray = rootPath.ToCharArray();
                Array.Reverse(charArray);
                rootPath = new string(charArray);

                parsedPath = rootPath + "/" + path;
            }
            else if (path.Length > 1 && path.ElementAt(1).Equals(':'))
            {
                parsedPath = path;
            }
            else if (path.StartsWith("//"))
            {
                parsedPath = path;
            }

            return parsedPath.TrimEnd('/');
        }

        /// <summary>
        /// True only when all six paths, Main included, are non-empty; this is what ends the
        /// MAP.INI scan early.
        /// </summary>
        private bool HasAllPaths(MapPaths paths)
        {
            if (paths.ItemsPath.Length > 0 && paths.ImagesPath.Length > 0 && paths.CommonPath.Length > 0 && paths.DatabasePath.Length > 0 && paths.ProfilesPath.Length > 0 && paths.MainPath.Length > 0)
            {
                return true;
            }
            return false;
        }
    }
}
