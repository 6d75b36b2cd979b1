/*
 * Finds installed Fabrication configurations in the registry. Under the local-machine and
 * current-user hives it reads the SOFTWARE\Autodesk keys named "Fabrication <digits>". For each,
 * it keeps the Configuration subkeys whose Path folder holds a map.ini, and attaches a locale id
 * and a folder holding diction.ary. Folders with the same name and year from the two hives are
 * then merged into one.
 */
using System.IO;
using System.Text.RegularExpressions;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lightning.WPF.Services
{
    public class RegistryReaderService : IRegistryReaderService
    {
        private readonly ILocaleIdService localeIdService;
        private readonly ILogger logger;
        /// <summary>
        /// Matches whole key names such as "Fabrication 2024" and captures the digits as the year;
        /// "Fabrication 2024 Beta" does not match.
        /// </summary>
        private readonly Regex FABRICATION_FOLDER_REGEX = new(@"^Fabrication (\d+)$");

        public RegistryReaderService(ILocaleIdService localeIdService, ILogger logger)
        {
            this.localeIdService = localeIdService;
            this.logger = logger;
        }

        public IEnumerable<FabricationFolder>? GetFabricationRegistryFolders()
        {
            logger.LogInformation($"Started {nameof(RegistryReaderService)}.{nameof(GetFabricationRegistryFolders)}");
            // Both hives use the 64-bit view and stay open until the list is built, because the
            // per-root reads open subkeys beneath them.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    var localMachineFolders = GetFabricationRegistryFoldersForRoot(localMachine);
                    var currentUserFolders = GetFabricationRegistryFoldersForRoot(currentUser);

                    // Local-machine folders come first, so after merging, a folder lists its
                    // local-machine items before its current-user ones.
                    var result = localMachineFolders.Union(currentUserFolders).ToList();

                    // Check for duplicates
                    var duplicates = result.GroupBy(x => new { x.Name, x.Year }).Where(x => x.Count() > 1);
                    // GroupBy buffers the whole list on first enumeration, so removing items from
                    // result inside this loop does not disturb the iteration.
                    foreach (var duplicate in duplicates)
                    {
                        var first = duplicate.First();
                        foreach (var item in duplicate.Skip(1))
                        {
                            // If both hives have "Fabrication 2024", the second folder's content
                            // is appended to the first and the second is removed, leaving one
                            // entry with both sets of items.
                            first.Content.AddRange(item.Content);
                            result.Remove(item);
                        }
                    }

                    logger.LogInformation($"Finished {nameof(RegistryReaderService)}.{nameof(GetFabricationRegistryFolders)}");

                    return result;
                }
            }
        }

        /// <summary>
        /// Despite the nullable element type, only non-null folders are returned; a folder is
        /// dropped when it has no Configuration subkey or none of its items passes the map.ini
        /// check.
        /// </summary>
        private IEnumerable<FabricationFolder?> GetFabricationRegistryFoldersForRoot(RegistryKey root)
        {
            logger.LogInformation($"Started {nameof(RegistryReaderService)}.{nameof(GetFabricationRegistryFoldersForRoot)}");

            using var autodeskFolder = root.OpenSubKey(@"SOFTWARE\Autodesk");

            var fabricationFolders = autodeskFolder
                .GetSubKeyNames().Where(subKeyName => FABRICATION_FOLDER_REGEX.IsMatch(subKeyName))
                .ToList();

            // Holds the years of every matching key under this root, including keys dropped later,
            // so the diction.ary lookup can fall back to other installed years.
            var fabricationFolderYears = fabricationFolders
                .Select(subKeyName => FABRICATION_FOLDER_REGEX.Match(subKeyName).Groups[1].ToString())
                .ToList();

            // The query runs before this returns, while autodeskFolder and the base keys are open;
            // each subkey opened here is disposed once read.
            var result = fabricationFolders.Select(subKeyName =>
            {
                using var fabricatorFolder = autodeskFolder.OpenSubKey(subKeyName);
                var fabricatorYear = FABRICATION_FOLDER_REGEX.Match(subKeyName).Groups[1].ToString();
                using var configurationFolder = fabricatorFolder.OpenSubKey("Configuration");

                if (configurationFolder == null)
                {
                    return null;
                }

                // Computed once per Fabrication key and shared by all of that key's content items.
                var dictionAryFileFolder = GetDictionAryFileFolder(fabricatorYear, fabricationFolderYears);

                var content = configurationFolder.GetSubKeyNames().Select(contentFolderKeyName =>
                {
                    using var contentRegistryKey = configurationFolder.OpenSubKey(contentFolderKeyName);
                    // RegistryKey stores the full key name with its hive prefix, which
                    // RecentItemsService tests; Values copies every value while the key is still
                    // open.
                    return new FabricationFolderContent
                    {
                        Name = contentFolderKeyName,
                        RegistryKey = contentRegistryKey.Name,
                        Values = contentRegistryKey.GetValueNames().ToDictionary(valueName => valueName, valueName => contentRegistryKey.GetValue(valueName)),
                        DictionAryFileFolder = dictionAryFileFolder
                    };
                })
                    .Where(folderContent => folderContent != null)
                    .Where(folderContent => folderContent.Values.ContainsKey("Path") && File.Exists(System.IO.Path.Combine(folderContent.Values["Path"].ToString(), "map.ini"))) // map.ini is a file all legitimate Fabrication content folders will have and should be the only entries we care about
                    .ToList();

                if (content.Count == 0)
                {
                    return null;
                }

                // The year is parsed from the captured digits, and LocaleId comes from the
                // current-user hive whichever root is being scanned.
                return new FabricationFolder
                {
                    Name = subKeyName,
                    Year = int.Parse(FABRICATION_FOLDER_REGEX.Match(subKeyName).Groups[1].ToString()),
                    Content = content,
                    LocaleId = localeIdService.Get(fabricatorYear)
                };
            })
                .Where(fabricationFolder => fabricationFolder != null).ToList();

            logger.LogInformation($"Finished {nameof(RegistryReaderService)}.{nameof(GetFabricationRegistryFoldersForRoot)} (before return)");

            return result;
        }

        /// <summary>
        /// Looks through install paths for a folder that contains diction.ary, trying the given
        /// year first; returns the first folder that passes FolderContainsDictionary, or null if
        /// none does.
        /// </summary>
        private string? GetDictionAryFileFolder(string fabricationYear, List<string> fabricationFolderYears)
        {
            logger.LogInformation($"Started {nameof(RegistryReaderService)}.{nameof(GetDictionAryFileFolder)}");

            // With years "2022", "2024", "2023" and fabricationYear "2023", the years are checked
            // in the order "2023", "2024", "2022"; the string sort matches numeric order for
            // four-digit years.
            var fabricatorYearsToCheckList = fabricationFolderYears.Where(year => year != fabricationYear).OrderByDescending(year => year).ToList();
            fabricatorYearsToCheckList.Insert(0, fabricationYear);

            string dictionAryFileFolder = null;
            foreach (var fabricatorYear in fabricatorYearsToCheckList)
            {
                // The loop stops at the start of the next year once a folder has been found,
                // because the final check below resets any invalid result to null.
                if (dictionAryFileFolder != null)
                {
                    break;
                }

                // Tries CADmep InstallPath first, then InstallationLocation under Revit subkeys
                // starting with "REVIT-05:", then ESTmep and CAMduct InstallPath. These reads use
                // the local-machine hive in the process's default view, and backslashes become
                // forward slashes.
                using (var cadMepSubKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Fabrication {fabricatorYear}\CADmep"))
                {
                    dictionAryFileFolder = cadMepSubKey?.GetValue("InstallPath")?.ToString()?.Replace("\\", "/");
                }

                if (!FolderContainsDictionary(dictionAryFileFolder))
                {
                    using (var estMepSubKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Revit\{fabricatorYear}"))
                    {
                        if (estMepSubKey != null)
                        {
                            var subKeys = estMepSubKey.GetSubKeyNames().Where(x => x.StartsWith("REVIT-05:")).ToList();
                            foreach (var subKey in subKeys)
                            {
                                using (var revitSubKey = estMepSubKey.OpenSubKey(subKey))
                                {
                                    dictionAryFileFolder = revitSubKey?.GetValue("InstallationLocation")?.ToString()?.Replace("\\", "/");
                                }

                                // The first Revit subkey whose folder holds diction.ary wins; if
                                // none does, the last subkey's value is left for the later checks.
                                if (FolderContainsDictionary(dictionAryFileFolder))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }



                if (!FolderContainsDictionary(dictionAryFileFolder))
                {
                    using (var estMepSubKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Fabrication {fabricatorYear}\ESTmep"))
                    {
                        dictionAryFileFolder = estMepSubKey?.GetValue("InstallPath")?.ToString()?.Replace("\\", "/");
                    }
                }

                if (!FolderContainsDictionary(dictionAryFileFolder))
                {
                    using (var camDuctSubKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Fabrication {fabricatorYear}\CAMduct"))
                    {
                        dictionAryFileFolder = camDuctSubKey?.GetValue("InstallPath")?.ToString()?.Replace("\\", "/");
                    }
                }

                // Regardless of what's in the registry, make sure this 'dictionAryFileFolder' folder actually exists and contains a 'diction.ary' file
                if (!FolderContainsDictionary(dictionAryFileFolder))
                {
                    dictionAryFileFolder = null;
                }
            }

            logger.LogInformation($"Finished {nameof(RegistryReaderService)}.{nameof(GetDictionAryFileFolder)} (before return) -- {nameof(dictionAryFileFolder)}: {dictionAryFileFolder}");

            return dictionAryFileFolder;
        }

        /// <summary>
        /// True only for a non-empty path to an existing directory that holds a file named
        /// diction.ary.
        /// </summary>
        private bool FolderContainsDictionary(string dictionAryFileFolder)
        {
            return
                !string.IsNullOrEmpty(dictionAryFileFolder) &&
                Directory.Exists(dictionAryFileFolder) &&
                File.Exists(System.IO.Path.Combine(dictionAryFileFolder, "diction.ary"));
        }
    }
}
