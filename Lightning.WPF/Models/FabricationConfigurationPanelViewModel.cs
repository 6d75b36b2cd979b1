/*
 * Backs the fabrication configuration panel. Initialize loads registry folders and grid records
 * from the injected services, refreshes their hash and date data, and picks one base record for
 * each group of records that share a physical path. It then builds the recent-items list, enables
 * upload buttons, warns about name collisions, and starts uploads for bases that can be linked.
 * The setters raise change notifications for the computed views (DataGridItemsSource,
 * RecentItemsExist) as well as for themselves, because those getters are recomputed from the
 * stored lists on every read and never notify on their own.
 */
using Lightning.Credentials;
using Lightning.WPF.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Lightning.WPF.Models;

public class FabricationConfigurationPanelViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public ILogger? Logger { get; private set; }

    private readonly IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService;
    private readonly IFabricationRegistryFoldersService fabricationRegistryFoldersService;
    private readonly IDataGridItemsSourceService dataGridItemsSourceService;
    private readonly IRecentItemsService recentItemsService;

    /// <summary>
    /// Set by BlockAccess and cleared at the start of Initialize, so a fresh initialization always
    /// unblocks the panel.
    /// </summary>
    private bool accessBlockedValue;
    public bool AccessBlocked
    {
        get => accessBlockedValue;
        set
        {
            accessBlockedValue = value;
            NotifyPropertyChanged("AccessBlocked");
        }
    }

    private List<FabricationFolder>? fabricationRegistryFoldersValue;
    public List<FabricationFolder>? FabricationRegistryFolders
    {
        get => fabricationRegistryFoldersValue;
        set
        {
            // The recent-items notification is raised here too, because recent items are built
            // from these folders.
            fabricationRegistryFoldersValue = value;
            NotifyPropertyChanged("FabricationRegistryFolders");
            NotifyPropertyChanged("RecentItemsSource");
        }
    }

    private FabricationFolder? selectedFabricationRegistryFolderValue;
    public FabricationFolder? SelectedFabricationRegistryFolder
    {
        get => selectedFabricationRegistryFolderValue;
        set
        {
            // The filtered grid view depends on the selected folder, so its binding is told to
            // re-read.
            selectedFabricationRegistryFolderValue = value;
            NotifyPropertyChanged("SelectedFabricationRegistryFolder");
            NotifyPropertyChanged("DataGridItemsSource");
        }
    }

    private List<DataGridItemsSourceRecord>? dataGridItemsSourceRecordsValue;
    public List<DataGridItemsSourceRecord>? DataGridItemsSourceRecords
    {
        get => dataGridItemsSourceRecordsValue;
        set
        {
            dataGridItemsSourceRecordsValue = value;
            NotifyPropertyChanged("DataGridItemsSourceRecords");
            NotifyPropertyChanged("DataGridItemsSource");
        }
    }

    private List<RecentItemsSourceRecord>? recentItemsSourceValue;
    public List<RecentItemsSourceRecord>? RecentItemsSource
    {
        get => recentItemsSourceValue;
        set
        {
            recentItemsSourceValue = value;
            NotifyPropertyChanged("RecentItemsSource");
            NotifyPropertyChanged("RecentItemsExist");
        }
    }

    /// <summary>
    /// True only when the list exists and has at least one entry; a null list counts as no recent
    /// items.
    /// </summary>
    public bool RecentItemsExist =>
        recentItemsSourceValue?.Any() == true;

    /// <summary>
    /// Keeps only records whose ContentItem belongs to the selected folder's Content. The result is
    /// null when no records are loaded and an empty list when no folder is selected. A new list is
    /// built on every read.
    /// </summary>
    public List<DataGridItemsSourceRecord>? DataGridItemsSource =>
        DataGridItemsSourceRecords?.Where(x =>
            SelectedFabricationRegistryFolder?.Content.Contains(x.ContentItem) == true).ToList();

    public User? User { get; internal set; }

    public string? CompanyId { get; internal set; }

    public FabricationConfigurationPanelViewModel(
        IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService,
        IFabricationRegistryFoldersService fabricationRegistryFoldersService,
        IDataGridItemsSourceService dataGridItemsSourceService,
        IRecentItemsService recentItemsService)
    {
        this.dataGridItemsRecordUpdaterService = dataGridItemsRecordUpdaterService;
        this.fabricationRegistryFoldersService = fabricationRegistryFoldersService;
        this.dataGridItemsSourceService = dataGridItemsSourceService;
        this.recentItemsService = recentItemsService;
    }

    /// <summary>
    /// Callers pass property names explicitly. A null or empty name, or no subscribers, raises
    /// nothing.
    /// </summary>
    private void NotifyPropertyChanged(
        [CallerMemberName] string? propertyName = "")
    {
        if (PropertyChanged != null && !string.IsNullOrEmpty(propertyName))
        {
            PropertyChanged(this, new(propertyName));
        }
    }

    public void BlockAccess()
    {
        AccessBlocked = true;
    }

    /// <summary>
    /// Runs the whole load pipeline in a fixed order, because each step consumes what the previous
    /// one set. Any exception, including one from an awaited step, is logged and shown in a message
    /// box, and the remaining steps are skipped. The "Finished" log line is written either way.
    /// </summary>
    public async Task Initialize(
        User? user,
        LightningConfigurationData lightningConfigurationData,
        string companyId,
        string companyName,
        ILogger logger)
    {
        logger.LogInformation($"Started {nameof(FabricationConfigurationPanelViewModel)}.{nameof(Initialize)}");
        try
        {
            AccessBlocked = false;
            User = user;

            FabricationRegistryFolders = fabricationRegistryFoldersService.GetFabricationRegistryFolders();

            // The first folder becomes the initial selection, which drives what
            // DataGridItemsSource shows.
            SelectedFabricationRegistryFolder = FabricationRegistryFolders.FirstOrDefault();

            DataGridItemsSourceRecords =
                dataGridItemsSourceService.GenerateDataGridItemsSourceRecords(User,
                    lightningConfigurationData,
                    FabricationRegistryFolders,
                    companyId,
                    companyName,
                    logger);

            CompanyId = companyId;
            // Not sure why but Task.Run or no await or anything but just running it freezes the
            // UI because the UI thread is locked up somewhere (I think waiting for the database
            // to finish creating.
            // It does not seem to affect the UI if it already started and finished. So I just
            // hold up the Initialization on it for now.
            
            await dataGridItemsSourceService.UpdateSourceRecordsHashAndDateInformation(
                DataGridItemsSourceRecords,
                CompanyId, logger);

            // Assign the base records for items which have same paths so that the user can see them 
            // next to each other in order to determine what they would like to make as the base
            // and which they would like to be shared and whether they would like to use global
            // shared data automatically for certain types of assets (presets, loaders, etc)
            // This data will be saved to the gdb to be further used later by the ConfigurationUploaderService
            // when this data is uploaded.
            foreach (var group in DataGridItemsSourceRecords.GroupBy(x => Path.GetFullPath(x.GetPath())))
            {
                // The group is materialized so it can be both sorted and iterated without
                // re-enumerating the grouping.
                var groupList = group.ToList();
                // Picks the base by these keys in order: records already uploaded as their own
                // base (file group id equals base id, both set) come first, then records with
                // nothing pending upload, then the smallest pending size, then the newest
                // FabricationYear, then the name alphabetically. For example, with A having ids
                // 5/5 and B having none, A wins on the first key. First never throws, because
                // every group has at least one record.
                var selectedBaseRecord = groupList.OrderByDescending(x => x.ServerAssignedFileGroupId != null &&
                                                                          x.ServerAssignedBaseFileGroupId != null &&
                                                                          x.ServerAssignedFileGroupId ==
                                                                          x.ServerAssignedBaseFileGroupId ? 1 : -1)
                    .ThenByDescending(x => x.HasFilesNeedingUploaded ? -1 : 1)
                    .ThenBy(x => x.FilesNeedingUploadedSizeInBytes)
                    .ThenByDescending(x => x.FabricationYear)
                    .ThenBy(x => x.Name).First();
                // Every member, including the chosen base itself, points at the same base. The
                // linking check later uses this to tell a base from its dependents.
                foreach (var record in groupList)
                {
                    record.BaseSamePathRecord = selectedBaseRecord;
                }
            }

            RecentItemsSource = recentItemsService.GenerateRecentItemsSourceRecords(FabricationRegistryFolders,
                    DataGridItemsSourceRecords, logger);

            // Upload buttons are enabled before the linking check, which executes each base
            // record's UploadCommand.
            dataGridItemsSourceService.EnableUploadButtonsOnSourceRecords(DataGridItemsSourceRecords);
            // Logger is only assigned here, and both check methods below dereference it with the
            // null-forgiving operator. They must run after this line.
            Logger = logger;

            await CheckAndAlertUserOfDuplicateFileGroupNames();

            await CheckWhereSharedDataRecordsCanBeLinkedToAlreadyUploadedBaseRecord();

        }
        catch (Exception ex)
        {
            logger.LogError($"Caught exception {nameof(FabricationConfigurationPanelViewModel)}.{nameof(Initialize)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            MessageBox.Show(
                $"{ex.Message}{Environment.NewLine}", 
                "Error from Initialize. Additional Information in Log File.");
        }
        
        logger.LogInformation($"Finished {nameof(FabricationConfigurationPanelViewModel)}.{nameof(Initialize)}");
    }

    /// <summary>
    /// Only warns; no record is renamed. Records are grouped by their derived file group name, and
    /// every record after the first in a group gets a suggested name. The suggestion is the
    /// original name plus " 1", " 2" and so on, until its derived file group name matches no loaded
    /// record.
    /// </summary>
    private async Task CheckAndAlertUserOfDuplicateFileGroupNames()
    {
        Logger!.LogInformation($"Started {nameof(FabricationConfigurationPanelViewModel)}.{nameof(CheckAndAlertUserOfDuplicateFileGroupNames)}");

        var duplicates = this.DataGridItemsSourceRecords!
            .GroupBy(r => r.GetFileGroupName())
            .Where(g => g.Count() > 1).ToList();
        if (duplicates.Any())
        {
            foreach (var duplicate in duplicates)
            {
                // The counter starts once per colliding group and is not reset between records in
                // it. With three records named "Foo", the second gets "Foo 1" and the third gets
                // "Foo 2", assuming both names are free.
                int count = 0;
                foreach (var record in duplicate.Skip(1).ToList())
                {
                    var originalName = record.Name;
                    var newName = "";
                    var newFileGroupName = "";
                    do
                    {
                        count++;
                        newName = originalName + " " + count;
                        // A throwaway record is built only to run the same name conversion on the
                        // candidate name.
                        var checkRecord = new DataGridItemsSourceRecord(null)
                        {
                            FabricationRegistryFolderName = record.FabricationRegistryFolderName,
                            Name = newName
                        };
                        newFileGroupName =  checkRecord.GetFileGroupName();
                    } while (this.DataGridItemsSourceRecords!.Any(x => x.GetFileGroupName() == newFileGroupName));

                    var firstRecord = duplicate.First();
                    MessageBox.Show(
                        $"{originalName}{Environment.NewLine}" +
                        $"conflicts with{Environment.NewLine}" +
                        $"{firstRecord.Name}{Environment.NewLine}" +
                        $"for {record.FabricationRegistryFolderName} when converting to File Group Name.{Environment.NewLine}{Environment.NewLine}" +
                        $"Recommendation is to rename{Environment.NewLine}" +
                        $"{originalName}{Environment.NewLine}" + 
                        $"to{Environment.NewLine}" +
                        $"{newName}.",
                        $"{firstRecord.FabricationRegistryFolderName} - Converted File Group Name Conflict");
                }
            }
                
        }

        Logger!.LogInformation($"Finished {nameof(FabricationConfigurationPanelViewModel)}.{nameof(CheckAndAlertUserOfDuplicateFileGroupNames)}");
    }

    /// <summary>
    /// Adds status tags after the description. For example, "X" that is uploaded and linked becomes
    /// "X (Uploaded, Linked)", while a record with neither tag stays "X".
    /// </summary>
    private string GetLinkLabel(DataGridItemsSourceRecord record)
    {
        var additionalLabels = new List<string>();

        if (record.Uploaded != null)
        {
            additionalLabels.Add("Uploaded");
        }

        if (record.ServerAssignedBaseFileGroupId != null)
        {
            additionalLabels.Add("Linked");
        }
        return record.GetDescription() + (additionalLabels.Any()
            ? " (" + string.Join(", ", additionalLabels)
            + ")" : string.Empty);
    }

    /// <summary>
    /// Finds records not yet linked on the server whose same-path base has been uploaded and is a
    /// different record. It collects those bases once each, lists them in a modal dialog, and then
    /// forces a map-ini-only upload for each base. It depends on BaseSamePathRecord having been set
    /// on every record by Initialize.
    /// </summary>
    private async Task CheckWhereSharedDataRecordsCanBeLinkedToAlreadyUploadedBaseRecord()
    {
        // The first filter drops records that already have a server base id. The second keeps only
        // dependents of an uploaded base. Distinct ensures a base shared by several dependents
        // appears, and uploads, once.
        var recordsToUpload = this.DataGridItemsSourceRecords!
            .Where(x => x.ServerAssignedBaseFileGroupId == null)
            .ToList()
            .Where(x => 
                x.BaseSamePathRecord!.Uploaded != null && 
                !(x.BaseSamePathRecord == x)
                )
            .ToList()
            .Select(x => x.BaseSamePathRecord!)
            .Distinct()
            .OrderBy(x => x.GetDescription())
            .ToList();

        if (recordsToUpload.Any())
        {
            StringBuilder recordsToUploadInformationStringBuilder = new StringBuilder();
            recordsToUpload.ForEach(record =>
            {
            // Each entry shows the base's label followed by the labels of its
            // SharedDataOtherSourceRecords, one per line.
            recordsToUploadInformationStringBuilder.AppendLine(Environment.NewLine +
                    GetLinkLabel(record) + " shares data with:" + Environment.NewLine +
                    string.Join(Environment.NewLine, record.SharedDataOtherSourceRecords
                        .Select(r => GetLinkLabel(r)).ToList()));
            });

            var parent = new StackPanel();
            // The window sizes itself to the text up to 500 by 300, and the ScrollViewer handles
            // longer lists.
            var dialog = new Window
            {
                Title = "Linking Configurations",
                MaxWidth = 500,
                MaxHeight = 300,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Content = 
                    new ScrollViewer
                    {
                        Content = parent
                    }
            };

            parent.Children.Add(new TextBlock()
            {
                Text = "One or more local configurations which share data with a previously uploaded configuration will now be linked remotely." +
                $"{Environment.NewLine}{recordsToUploadInformationStringBuilder.ToString()}",
                TextWrapping = TextWrapping.Wrap
            });

            var okButton = new Button()
            {
                Content = "OK"
            };
            okButton.Click += (sender, e) =>
            {
                dialog.Close();
            };
            parent.Children.Add(okButton);

            // ShowDialog blocks until OK or close, so the uploads below start only after the user
            // has seen the list.
            dialog.ShowDialog();

            // This step is 1 of 2 parts (the 2nd being double-clicking baseSamePathRecord logic) that can handle 
            // when an initial upload was done from the original lightning source but another change was made in
            // the parent folder thus it would ask why none of the changes were being saved. This would also cover 
            // the case where a user may install the software on another computer and run into that same scenario.
            recordsToUpload.ForEach(record =>
            {
                // The flag is set before the command runs so that this upload is limited to the
                // map ini.
                record.ForceUploadMapIniOnly = true;
                record.UploadCommand!.Execute(record);
            });
        }
    }
}
