/*
 * Checks, one unit at a time, the rules the jobs depend on. These are map.ini path parsing, which
 * files go into archives, directory hashing, file group names and shared-folder links. It also
 * checks the authenticated client's headers and three error paths: a wrong app key, refused file
 * metadata and a broken settings file. Most tests build services directly with the shared logger
 * field; the rest resolve them from a provider.
 */
using System.IO.Compression;
using Lightning.Credentials;
using Lightning.Settings.Models;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Lightning.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static Lightning.Tests.TestHost;

namespace Lightning.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Shared by every test that builds services by hand, so its messages mix across tests; the
    /// telemetry test records into a logger of its own.
    /// </summary>
    private static readonly ILogger logger = new RecordingLogger();

    [Fact]
    public void MapIni_ResolvesRelativePaths_KeysInAnyCase_AndFallsBackForMissingKeys()
    {
        string root = Directory.CreateTempSubdirectory("lightning-map").FullName;
        string database = Path.Combine(root, "Main", "DB");
        // Entries resolve against the database folder. ./Items/ gives DB/Items with no trailing
        // slash, ../../Shared/PROFILES climbs from Main/DB up to root, and . is the folder itself.
        // The key profiles is lower case to show that keys match in any case.
        Write(database, "MAP.INI", "[PROGRAM PATHS]\nITEMS=./Items/\nprofiles=../../Shared/PROFILES\nDatabase=.\n");

        MapPaths paths = new FabricationConfigurationFileParsingService(logger).GetPathsFromMapIni(database);

        Assert.Equal(database + "/Items", paths.ItemsPath);
        Assert.Equal(root + "/Shared/PROFILES", paths.ProfilesPath);
        Assert.Equal(database, paths.DatabasePath);
        // Images and Common are missing from the file, so they fall back to IMAGES and COMMON
        // under the database folder. The main path falls back to empty text.
        Assert.Equal(database + "/IMAGES", paths.ImagesPath);
        Assert.Equal(database + "/COMMON", paths.CommonPath);
        Assert.Equal("", paths.MainPath);

        // A Windows folder path ends in a backslash; parent-relative entries resolve the same.
        MapPaths trailingBackslash = new FabricationConfigurationFileParsingService(logger).GetPathsFromMapIni(database + "\\");
        Assert.Equal((database + "/Items", root + "/Shared/PROFILES"), (trailingBackslash.ItemsPath, trailingBackslash.ProfilesPath));
    }

    [Fact]
    public void Compression_PacksOnlyFilteredExtensions_EveryFileWithoutAFilter_AndOnlyTheNamedArchivesOfAPartialUpload()
    {
        string root = SampleConfiguration();
        // The target ends in db_, which becomes the prefix of every archive name.
        string target = Directory.CreateTempSubdirectory("lightning-zip").FullName + "/db_";
        var compression = new CompressionService(logger);

        // A folder becomes one archive named after it, and each single file gets its own archive
        // named FILE_ plus the file name.
        List<CompressedFileMetadata> all = compression.CreateCompressedFilesForDirectoriesAndFiles(target, [Path.Combine(root, "DATABASE")], [Path.Combine(root, "folders.map")], [".map"], null!);
        // The partial list matches names regardless of case, so DB_FILE_FOLDERS.MAP.ZIP selects
        // db_FILE_folders.map.zip.
        List<CompressedFileMetadata> partial = compression.CreateCompressedFilesForDirectoriesAndFiles(target, [Path.Combine(root, "DATABASE")], [Path.Combine(root, "folders.map")], [".map"], ["DB_FILE_FOLDERS.MAP.ZIP"]);

        Assert.Equal(["db_DATABASE.zip", "db_FILE_folders.map.zip"], all.Select(a => a.CompressedFileName));
        using (ZipArchive database = ZipFile.OpenRead(all[0].CompressedFilePath!))
            Assert.Equal(["DATABASE/setup.map", "DATABASE/Sub/material.map"], database.Entries.Select(e => e.FullName).Order());
        Assert.Equal(["db_FILE_folders.map.zip"], partial.Select(a => a.CompressedFileName));

        // With a null filter every file is packed, so notes.txt now appears.
        List<CompressedFileMetadata> unfiltered = compression.CreateCompressedFilesForDirectoriesAndFiles(target, [Path.Combine(root, "DATABASE")], [], null!, null!);
        using (ZipArchive database = ZipFile.OpenRead(unfiltered.Single().CompressedFilePath!))
            Assert.Equal(["DATABASE/notes.txt", "DATABASE/setup.map", "DATABASE/Sub/material.map"], database.Entries.Select(e => e.FullName).Order());
    }

    [Fact]
    public async Task ForcedMapIniUpload_CompressesTheMapIniArchiveAlone()
    {
        IServiceProvider services = Services();
        RecordUploadInformation upload = UploadInformation(Records(services, null, SampleConfiguration()).Single());

        var archives = await services.GetRequiredService<IFabricationConfigurationCompressionService>().CreateCompressedFilesForFabricationDatabaseAsync(
            upload.Path, upload.DictionaryFilePath, upload.FileGroupName, ["db_essentials_FILE_map.ini.zip"], _ => Task.CompletedTask);

        CompressedFileMetadata mapIni = Assert.Single(archives);
        Assert.Equal("db_essentials_FILE_map.ini.zip", mapIni.CompressedFileName);
        using ZipArchive zip = ZipFile.OpenRead(mapIni.CompressedFilePath!);
        using var reader = new StreamReader(zip.GetEntry("map.ini")!.Open());
        // The packed map.ini holds relative paths to the five standard folders. Line endings are
        // normalized so the text compares the same on any platform.
        Assert.Equal("[PROGRAM PATHS]\nDatabase=./DATABASE\nItems=./ITEMS\nImages=./IMAGES\nProfiles=./PROFILES\nCommon=./COMMON\n", reader.ReadToEnd().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void DirectoryHash_ChangesWithARenamedOrResizedFile_NotWithAnUnfilteredOne()
    {
        string items = Path.Combine(SampleConfiguration(), "ITEMS");
        var hashService = new HashService(logger);
        string Hash() => hashService.GetDirectoryHash(items, [".itm"]).Hash;
        // The first write time is kept so the resized file can be set back to it, leaving size as
        // the only change.
        DateTime written = File.GetLastWriteTime(Path.Combine(items, "elbow.itm"));

        string original = Hash();
        // A .txt file falls outside the .itm filter, so the hash must stay the same.
        Write(items, "readme.txt", "ignored");
        string withUnfiltered = Hash();
        File.Move(Path.Combine(items, "elbow.itm"), Path.Combine(items, "bend.itm"));
        string renamed = Hash();
        File.AppendAllText(Path.Combine(items, "bend.itm"), "longer");
        File.SetLastWriteTime(Path.Combine(items, "bend.itm"), written);
        string resized = Hash();

        Assert.Equal(original, withUnfiltered);
        // Three distinct values show that the rename and the resize each changed the hash, even
        // with the write time restored.
        Assert.Equal(3, new[] { original, renamed, resized }.Distinct().Count());
    }

    [Fact]
    public void FileGroupName_DropsSpacesAndEveryCharacterThatNeedsEncoding()
    {
        var record = new DataGridItemsSourceRecord(null!) { FabricationRegistryFolderName = "Config 1 - F50", Name = "A/B.c*d: é&x" };

        // The registry folder name and the record name are joined with a hyphen. Spaces are
        // dropped, and so are /, ., *, :, é and &, leaving Config1-F50 and ABcdx.
        Assert.Equal("Config1-F50-ABcdx", record.GetFileGroupName());
    }

    [Fact]
    public void SharedFolder_LinksTheConfigurationsThatUseIt()
    {
        string shared = SampleConfiguration();
        // The second path reaches the first folder through its parent, so both records use one
        // folder although the strings differ. The third is a separate copy.
        List<DataGridItemsSourceRecord> records = Records(Services(), null, shared, shared + "/../" + Path.GetFileName(shared), SampleConfiguration());

        // Each of the two records links only to the other, never to itself.
        Assert.Equal([records[1]], records[0].SharedDataOtherSourceRecords);
        Assert.Equal([records[0]], records[1].SharedDataOtherSourceRecords);
        Assert.Empty(records[2].SharedDataOtherSourceRecords);
    }

    [Fact]
    public void AuthenticatedClient_SendsTheAppKeyAndWhoIsAsking()
    {
        using HttpClient client = new AuthenticatedHttpClientService().CreateClient("the-key");

        Assert.Equal(["the-key"], client.DefaultRequestHeaders.GetValues("app-key"));
        Assert.Equal([Environment.UserName], client.DefaultRequestHeaders.GetValues("x-user-name"));
        Assert.Equal([Environment.MachineName], client.DefaultRequestHeaders.GetValues("x-computer-name"));
        // Only the presence of app-id is checked, not its value.
        Assert.True(client.DefaultRequestHeaders.Contains("app-id"));
        Assert.Equal(TimeSpan.FromMinutes(10), client.Timeout);
    }

    [Fact]
    public async Task NetworkService_ThrowsOnAWrongAppKey()
    {
        IServiceProvider services = Services("wrong-key");

        // ThrowsAsync requires exactly Exception, so a derived type such as HttpRequestException
        // would fail this test. The message must carry the status name.
        var error = await Assert.ThrowsAsync<Exception>(() => LoadConfigurationAsync(services));

        Assert.Contains("Unauthorized", error.Message);
    }

    [Fact]
    public async Task FileMetadataFailure_IsReportedToTelemetry_AndTheUploadGoesOn()
    {
        IServiceProvider services = Services();
        LightningConfigurationData data = (await LoadConfigurationAsync(services)).LightningConfigurationData;
        RecordUploadInformation upload = UploadInformation(Records(services, data, SampleConfiguration()).Single());
        var recording = new RecordingLogger();
        var network = services.GetRequiredService<INetworkService>();
        // The service is built by hand so that it and its telemetry service log into the recording
        // logger, where the test can see the telemetry error.
        var fileUploadService = new FileUploadService(services.GetRequiredService<IAzureBlobService>(), recording, network,
            new TelemetryService(services.GetRequiredService<ISettingsManagerService>(), network, recording));

        // No activity event 999999 exists, so the stand-in refuses the metadata.
        await fileUploadService.UploadFileInChunksAsync(upload, 1, Path.Combine(upload.Path, "folders.map"), "hash", 999999, 6, data, CompanyId);

        // The upload call returns normally, and the refusal shows only as an error logged by the
        // telemetry service.
        Assert.Contains(recording.Messages, m => m.StartsWith("Error: From TelemetryService") && m.Contains("Error uploading metadata for folders.map"));
    }

    [Fact]
    public void Settings_AMalformedFileGivesTheDefaults()
    {
        var settingsManager = new JsonFileSettingsManagerService(logger);
        // Text that is not JSON is written at the settings file path under the app folder.
        File.WriteAllText(Path.Join(AppFolder, "lightning_settings.json"), "{ not json");

        // Reading must not throw; it gives the same values as a fresh settings model.
        LightningSettingsDataModel settings = settingsManager.GetSettings();

        Assert.Equal(new LightningSettingsDataModel().OpenAPIServerURL, settings.OpenAPIServerURL);
        Assert.Null(settings.OpenAPIAppKey);
    }
}
