/*
 * Finds Autodesk Fabrication configurations recorded in the Windows registry.
 * GetFabricationRegistryFolders reads the 64-bit machine and user hives through
 * GetFabricationRegistryFoldersForRoot, which turns each "Fabrication <digits>" key that has a
 * Configuration subkey into a folder whose content entries point at a Path holding map.ini. For
 * each such key, GetDictionAryFileFolder searches installed products year by year for a folder
 * holding diction.ary, tested by FolderContainsDictionary. Results from both hives are joined, and
 * entries sharing a name and year are merged into one. Each call rereads the registry; no results
 * are kept between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
namespace Lightning.WPF.Services;
public class RegistryReaderService : IRegistryReaderService
{
    private readonly ILocaleIdService localeIdService;
    private readonly ILogger logger;
    /// <summary>
    /// Matches whole key names such as "Fabrication 2024" and captures the digits; the pattern is
    /// anchored and case-sensitive, so "Fabrication 2024 Beta" or "fabrication 2024" do not match.
    /// </summary>
    private readonly Regex FABRICATION_FOLDER_REGEX = new Regex(@"^Fabrication (\d+)$");
    public RegistryReaderService(ILocaleIdService localeIdService, ILogger logger)
    {
        this.localeIdService = localeIdService;
        this.logger = logger;
    }
    public IEnumerable<FabricationFolder> GetFabricationRegistryFolders()
    {
        logger.LogInformation("Started RegistryReaderService.GetFabricationRegistryFolders");

        using RegistryKey localMachineRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey currentUserRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        // Both hives use the 64-bit view, so a 32-bit process still reads 64-bit keys. Each root's
        // reads run before it returns, while the base keys are still open.
        IEnumerable<FabricationFolder?> fabricationRegistryFoldersForRootLocalMachines = GetFabricationRegistryFoldersForRoot(localMachineRegistryKey);
        IEnumerable<FabricationFolder?> fabricationRegistryFoldersForRootCurrentUser = GetFabricationRegistryFoldersForRoot(currentUserRegistryKey);
        List<FabricationFolder?> fabricationRegistryFolders = fabricationRegistryFoldersForRootLocalMachines.Union(fabricationRegistryFoldersForRootCurrentUser).ToList();

        // if a Fabrication version is installed and a registry key is created for the current user and
        //   machine combine those two Fabrication contents together
        var multipleRegistryKeysPerYear = fabricationRegistryFolders.GroupBy(x => new { x.Name, x.Year }).Where(x => x.Count() > 1);
        foreach (var sameYearFabricationGroup in multipleRegistryKeysPerYear) {
            FabricationFolder? fabricationFolder = sameYearFabricationGroup.First();
            foreach (var secondSameYearFabricationFolder in sameYearFabricationGroup.Skip(1)) {
                // GroupBy reads the whole list into its groups before yielding the first group, so
                // removing from the list inside this loop does not disturb iteration. Example: a
                // machine entry with two contents and a user entry with one leave a single folder
                // with three contents.
                fabricationFolder.Content.AddRange(secondSameYearFabricationFolder.Content);
                fabricationRegistryFolders.Remove(secondSameYearFabricationFolder);
            }
        }

        logger.LogInformation("Finished RegistryReaderService.GetFabricationRegistryFolders");
        return fabricationRegistryFolders;
    }
    private IEnumerable<FabricationFolder?> GetFabricationRegistryFoldersForRoot(RegistryKey root)
    {
        logger.LogInformation("Started RegistryReaderService.GetFabricationRegistryFoldersForRoot");
        using RegistryKey? autodeskFolder = root.OpenSubKey("SOFTWARE\\Autodesk");
        if (autodeskFolder == null)
        {
            // A hive with no SOFTWARE\Autodesk key contributes nothing.
            return Enumerable.Empty<FabricationFolder?>();
        }

        var allKeyNamesUnfiltered = autodeskFolder.GetSubKeyNames();
        var keyNames = allKeyNamesUnfiltered.Where((subKeyName) => {
            return FABRICATION_FOLDER_REGEX.IsMatch(subKeyName);
        }).ToList();
        // Years of every matching key in this hive, kept as strings, become the fallback search
        // order for diction.ary.
        var fabricationFolderYears = keyNames.Select((subKeyName) => {
            return FABRICATION_FOLDER_REGEX.Match(subKeyName).Groups[1].ToString();
        }).ToList();
        // Each matching key maps to a folder or null, with nulls filtered out afterwards. The
        // final ToList runs all these lambdas before the method returns, while autodeskFolder is
        // still open; deferred evaluation would run them after the using disposes it.
        var fabricationRegistryFolders = keyNames.Select((subKeyName) => {
            using RegistryKey? subKey = autodeskFolder.OpenSubKey(subKeyName)!;
            using RegistryKey? configurationFolder = subKey.OpenSubKey("Configuration");
            // A version key without a Configuration subkey yields no folder.
            if (configurationFolder == null) {
                return null;
            }
            var fabricationFolderYear = FABRICATION_FOLDER_REGEX.Match(subKeyName).Groups[1].ToString();
            // The diction.ary search falls back only to years found in this same hive.
            var dictionAryFileFolder = GetDictionAryFileFolder(fabricationFolderYear, fabricationFolderYears);
            List<FabricationFolderContent?> fabricationFolderContents = configurationFolder.GetSubKeyNames().Select((contentFolderKeyName) => {
                using RegistryKey? contentRegistryKey = configurationFolder.OpenSubKey(contentFolderKeyName)!;
                // ToDictionary reads every value right away, so all reads finish before
                // contentRegistryKey is disposed when the lambda ends.
                FabricationFolderContent? content = new() {
                    Name = contentFolderKeyName,
                    RegistryKey = contentRegistryKey.Name,
                    Values = contentRegistryKey.GetValueNames().ToDictionary((valueName) => {
                        return valueName;
                    }, (valueName) => {
                        return contentRegistryKey.GetValue(valueName)!;
                    }),
                    DictionAryFileFolder = dictionAryFileFolder,
                };
                return content;
            }).Where((folderContent) => { return folderContent != null; }).Where((folderContent) => { return folderContent!.Values.ContainsKey("Path") && File.Exists(Path.Combine(folderContent.Values["Path"]!.ToString()!, "map.ini")); }).ToList();
            // A version with no usable content yields no folder.
            if (fabricationFolderContents.Count == 0)
            {
                return null;
            }
            // Year comes from int.Parse on the captured digits; a digit run beyond int's range
            // throws and ends the whole call.
            FabricationFolder? fabricationFolder = new() {
                Name = subKeyName,
                Year = int.Parse(FABRICATION_FOLDER_REGEX.Match(subKeyName).Groups[1].ToString()),
                Content = fabricationFolderContents!,
                LocaleId = localeIdService.Get(fabricationFolderYear)
            };
            return fabricationFolder;
        }).Where((fabricationFolder) => { return fabricationFolder != null; }).ToList();
        logger.LogInformation("Finished RegistryReaderService.GetFabricationRegistryFoldersForRoot (before return)");
        return fabricationRegistryFolders!;
    }
    /// <summary>
    /// Returns the first folder holding diction.ary, or null. Example: own year "2023", known years
    /// "2022", "2024", "2023" gives the order "2023", "2022", "2024". String ordering matches
    /// numeric ordering only for years of equal length.
    /// </summary>
    private string? GetDictionAryFileFolder(string fabricationYear, List<string> fabricationFolderYears)
    {
        logger.LogInformation("Started RegistryReaderService.GetDictionAryFileFolder");
        // start with the Fabrication version's year and down from there, then go up if none of
        //   those are found
        var fabricationYearsOrdered = fabricationFolderYears.Where((year) => { return year.CompareTo(fabricationYear) < 0; }).OrderByDescending((year) => { return year; })
            .Concat(fabricationFolderYears.Where((year) => { return year.CompareTo(fabricationYear) > 0; }).OrderBy((year) => { return year; })).ToList();
        // Both filters exclude an equal year, so the own year appears exactly once, at the front,
        // even when it is also in the list.
        fabricationYearsOrdered.Insert(0, fabricationYear);

        // Null means nothing found yet; the check at the top of the loop stops at the first year
        // whose search left a value.
        string? dictionAryFileFolder = null;
        foreach (var fabYear in fabricationYearsOrdered)
        {
            if (dictionAryFileFolder != null)
            {
                break;
            }

            using RegistryKey? fabSubKeyCADmep = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Autodesk\\Fabrication {fabYear}\\CADmep");
            // These lookups use Registry.LocalMachine in the process's default view, not the
            // 64-bit view opened by GetFabricationRegistryFolders. CADmep's InstallPath is tried
            // first, with backslashes turned into forward slashes.
            if (fabSubKeyCADmep != null)
            {
                dictionAryFileFolder = fabSubKeyCADmep.GetValue("InstallPath")?.ToString()?.Replace("\\", "/");
            }

            // if not found, try to find in Revit Product
            if (!FolderContainsDictionary(dictionAryFileFolder))
            {
                using RegistryKey? revitPath = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Autodesk\\Revit\\{fabYear}");
                if (revitPath != null)
                {
                    // Each Revit key starting with "REVIT-05:" overwrites the candidate with its
                    // InstallationLocation; the loop stops at the first one holding diction.ary,
                    // otherwise the last value read is passed on to the checks below.
                    foreach (var subKey in revitPath.GetSubKeyNames().Where(x => x.StartsWith("REVIT-05:")))
                    {
                        using RegistryKey? revitVersionFolder = revitPath.OpenSubKey(subKey);
                        if (revitVersionFolder != null)
                        {
                            dictionAryFileFolder = revitVersionFolder.GetValue("InstallationLocation")?.ToString()?.Replace("\\", "/");
                        }
                        if (FolderContainsDictionary(dictionAryFileFolder))
                        {
                            break;
                        }
                    }
                }
            }

            // if not found, try to find in ESTmep Product
            if (!FolderContainsDictionary(dictionAryFileFolder))
            {
                using RegistryKey? fabSubKeyESTmep = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Autodesk\\Fabrication {fabYear}\\ESTmep");
                // ESTmep's InstallPath is tried only when no earlier product gave a folder with
                // diction.ary.
                if (fabSubKeyESTmep != null)
                {
                    dictionAryFileFolder = fabSubKeyESTmep.GetValue("InstallPath")?.ToString()?.Replace("\\", "/");
                }
            }

            // if not found, try to find in CAMduct Product
            if (!FolderContainsDictionary(dictionAryFileFolder))
            {
                using RegistryKey? fabSubKeyCAMduct = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Autodesk\\Fabrication {fabYear}\\CAMduct");
                // CAMduct is the last product tried for this year.
                if (fabSubKeyCAMduct != null)
                {
                    dictionAryFileFolder = fabSubKeyCAMduct.GetValue("InstallPath")?.ToString()?.Replace("\\", "/");
                }
            }

            // Clearing an unusable path is needed because the loop's break tests only for
            // non-null; a leftover path without diction.ary would end the search early. Example:
            // for 2023, CADmep gives a folder lacking diction.ary and no other product matches, so
            // it is cleared and 2022 is tried next.
            if (!FolderContainsDictionary(dictionAryFileFolder))
            {
                dictionAryFileFolder = null;
            }
        }

        // Logs the chosen folder, or an empty value when none was found.
        logger.LogInformation($"Finished {nameof(RegistryReaderService)}.{nameof(GetDictionAryFileFolder)} (before return) -- {nameof(dictionAryFileFolder)}: {dictionAryFileFolder}");

        return dictionAryFileFolder;
    }
    /// <summary>
    /// True only for a non-empty path to an existing directory that has diction.ary directly inside
    /// it.
    /// </summary>
    private bool FolderContainsDictionary(string? dictionAryFileFolder)
    {
        return
            !string.IsNullOrEmpty(dictionAryFileFolder) &&
            Directory.Exists(dictionAryFileFolder) &&
            File.Exists(Path.Combine(dictionAryFileFolder, "diction.ary"));
    }
}
