/*
 * Runs each main job of the app through the services its screens use, against the local web
 * service and blob store. Each test then checks what the user would see: login data, saved
 * settings, archive names and hashes, the uploaded blobs, the debug export, the help label and the
 * log file. Each test builds its own provider with Services(). The network tests first load the
 * service configuration, because its LightningApiUrl and CompanyId feed every later request.
 */
using System.Text.Json;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Lightning.Settings.Models;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.DependencyInjection;
using static Lightning.Tests.TestHost;

namespace Lightning.Tests;

/// <summary>
/// One test a job of the app, through the services beneath its screens.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Start_LoadsServiceConfigurationThenLogsInAsTheSeededUser()
    {
        IServiceProvider services = Services();

        // The configuration comes first because its LightningApiUrl is the base of the user
        // request.
        LightningConfigurationDataResponse configuration = await LoadConfigurationAsync(services);
        User? user = await services.GetRequiredService<INetworkService>()
            .MakeNetworkRequestAsync<User>(configuration.LightningConfigurationData.LightningApiUrl + "/api/user", HttpMethod.Get);

        Assert.Equal(CompanyId, configuration.CompanyId);
        Assert.Equal(CompanyName, user!.GetCompanyUserInfo(configuration.CompanyId).CompanyName);
        Assert.Equal("Pat Fitter", user.DisplayName);
    }

    [Fact]
    public void Settings_SavedEditsReadBack_AndRestoreDefaultsResetsThem()
    {
        var settingsManager = Services().GetRequiredService<ISettingsManagerService>();
        var viewModel = new SettingsViewModel(settingsManager)
        {
            OpenAPIServerURL = "http://127.0.0.1:5999",
            OpenAPIAppKey = "edited-key",
            DebugMode = true
        };

        // Reading back through the manager shows that the edits reached storage, not just the view
        // model.
        viewModel.SaveSettings();
        LightningSettingsDataModel saved = settingsManager.GetSettings();
        viewModel.RestoreDefaultSettings();

        Assert.Equal(("http://127.0.0.1:5999", "edited-key", true), (saved.OpenAPIServerURL, saved.OpenAPIAppKey, saved.DebugMode));
        // The defaults are those of a fresh LightningSettingsDataModel, which has a null app key
        // and debug mode off.
        Assert.Equal(new LightningSettingsDataModel().OpenAPIServerURL, viewModel.OpenAPIServerURL);
        Assert.Null(viewModel.OpenAPIAppKey);
        Assert.False(viewModel.DebugMode);
    }

    [Fact]
    public async Task ConfigurationState_LocalHashesNameTheArchivesTheUploadMakes()
    {
        IServiceProvider services = Services();
        DataGridItemsSourceRecord record = Records(services, null, SampleConfiguration()).Single();
        RecordUploadInformation upload = UploadInformation(record);

        Dictionary<string, LocalHashInfo> local = await services.GetRequiredService<IFabricationConfigurationLocalHashInformationService>().GetConfigurationLocalHashes(record);
        // Passing null for the archive list asks for every archive, which here gives the five
        // names below. The progress callback does nothing.
        List<CompressedFileMetadata> archives = await services.GetRequiredService<IFabricationConfigurationCompressionService>()
            .CreateCompressedFilesForFabricationDatabaseAsync(upload.Path, upload.DictionaryFilePath, upload.FileGroupName, null!, _ => Task.CompletedTask);

        Assert.Equal(
            ["db_essentials_FILE_diction.ary.zip", "db_essentials_FILE_folders.map.zip", "db_essentials_FILE_map.ini.zip", "db_items_images_ITEMS.zip", "db_profiles_common_DATABASE.zip"],
            local.Keys.Order());
        // The local hash keys and the archive names must be the same set, so each hash names an
        // archive the upload would send.
        Assert.Equal(local.Keys.Order(), archives.Select(a => a.CompressedFileName!).Order());

        // Once the hashes are loaded, a row with no modified time leaves "Loading..." in that cell too.
        record.LoadingHashData = true;
        List<string?> changed = [];
        // Listening starts only after LoadingHashData is true, so the recorded names come only
        // from the switch back to false.
        record.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        record.LoadingHashData = false;
        Assert.Contains(nameof(record.LocalModifiedColumnText), changed);
        Assert.Equal("", record.LocalModifiedColumnText);
    }

    [Fact]
    public async Task Upload_SendsEveryArchiveInBlocks_AndTheServerThenHoldsTheLocalHashes()
    {
        IServiceProvider services = Services();
        LightningConfigurationDataResponse configuration = await LoadConfigurationAsync(services);
        LightningConfigurationData data = configuration.LightningConfigurationData;
        DataGridItemsSourceRecord record = Records(services, data, SampleConfiguration()).Single();
        var progress = new List<int>();

        // The callback keeps every percent it is given, so the last report can be checked
        // afterwards.
        await services.GetRequiredService<IFabricationConfigurationUploadService>().UploadFabricationDatabaseAsync(
            UploadInformation(record), null!, data, CompanyId, CompanyName, percent => { progress.Add(percent); return Task.CompletedTask; }, record);

        var local = await services.GetRequiredService<IFabricationConfigurationLocalHashInformationService>().GetConfigurationLocalHashes(record);
        var server = await services.GetRequiredService<IFabricationConfigurationServerHashInformationService>()
            .GetServerConfigurationHashesAsync(data.LightningApiUrl, CompanyId, record.GetFileGroupName());
        // Local keys are lowercased before the compare, so the names the server returns must be in
        // lower case for this to pass.
        Assert.Equal(
            local.Select(kvp => (kvp.Key.ToLower(), kvp.Value.Hash)).Order(),
            server.Select(s => (s.TargetFileName, s.Hash)).Order());
        Assert.Equal(100, progress.Last());

        var container = new BlobContainerClient(new Uri("http://127.0.0.1:10000/devstoreaccount1/lightning"),
            new StorageSharedKeyCredential("devstoreaccount1", "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg=="));
        // Blob names start with the company id, then the file group name. This matches the SAS
        // blob name built from companyGuid and the group/file path.
        string prefix = $"{CompanyId}/{record.GetFileGroupName()}/";
        List<string> blobs = [];
        await foreach (BlobItem blob in container.GetBlobsAsync(new GetBlobsOptions { Prefix = prefix }))
            blobs.Add(blob.Name[prefix.Length..]);
        // Assert.Subset only requires every archive to be present, so the container may hold more
        // blobs, such as the debug_ file checked next.
        Assert.Subset(blobs.ToHashSet(), local.Keys.Select(k => k.ToLower()).ToHashSet());
        Assert.Contains(blobs, b => b.StartsWith("debug_"));
        BlockList items = await container.GetBlockBlobClient(prefix + "db_items_images_items.zip").GetBlockListAsync();
        // More than one committed block shows that UploadAsync split the items archive by
        // ChunkSize instead of sending it whole.
        Assert.True(items.CommittedBlocks.Count() > 1);
    }

    [Fact]
    public async Task Debug_CollectsEachArchiveWithItsFiles_AndExportsJsonThatReadsBack()
    {
        IServiceProvider services = Services();
        string root = SampleConfiguration();
        DataGridItemsSourceRecord record = Records(services, null, root).Single();
        var debugInfoService = services.GetRequiredService<IDebugInfoService>();

        DebugInfo info = await debugInfoService.CollectAsync(record);
        // The file is read from the path the export returns, and deserialized with default
        // options.
        string exported = await debugInfoService.ExportToFileAsync(info, Path.Combine(root, "debug.json"));
        DebugInfo readBack = JsonSerializer.Deserialize<DebugInfo>(File.ReadAllText(exported))!;

        DebugFileEntry items = info.Files.Single(f => f.Name == "db_items_images_ITEMS.zip");
        // The items archive lists files from nested folders as well, in this order.
        Assert.Equal([Path.Combine(root, "ITEMS/Duct/straight.itm"), Path.Combine(root, "ITEMS/elbow.itm")], items.IncludedFiles);
        Assert.Equal(".itm .png .bmp", items.ExtensionFilterDisplay);
        Assert.Equal([Path.Combine(root, "folders.map")], info.Files.Single(f => f.Name == "db_essentials_FILE_folders.map.zip").IncludedFiles);
        Assert.Equal(record.GetFileGroupName(), readBack.FileGroupName);
        // Names and local hashes must come through the JSON round trip unchanged and in the same
        // order.
        Assert.Equal(info.Files.Select(f => (f.Name, f.LocalHash)), readBack.Files.Select(f => (f.Name, f.LocalHash)));
    }

    [Fact]
    public void Help_LabelsTheActiveCompany()
    {
        Assert.Equal("Active Company: " + CompanyName, new HelpViewModel(CompanyName).ActiveCompanyLabelText);
        // A null company name gives empty text, not a bare "Active Company: " prefix.
        Assert.Equal("", new HelpViewModel(null!).ActiveCompanyLabelText);
    }

    [Fact]
    public async Task Log_EachStepIsWrittenToTheLogFile()
    {
        await LoadConfigurationAsync(Services());

        // Every file matching LightningLog-*.txt is joined, so the checks hold whichever file the
        // lines were written to.
        string log = string.Join("\n", Directory.GetFiles(Path.Join(AppFolder, "Logs"), "LightningLog-*.txt").Select(File.ReadAllText));
        // Loading the configuration alone must log both a network request and a settings save.
        Assert.Contains("Started NetworkService.MakeNetworkRequestAsync", log);
        Assert.Contains("Finished JsonFileSettingsManagerService.SaveSettings", log);
    }
}
