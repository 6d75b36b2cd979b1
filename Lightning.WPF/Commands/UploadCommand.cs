/*
 * Uploads a grid record's fabrication configuration files and then refreshes that record's hash
 * and date information from the server. Execute works on the clicked record's BaseSamePathRecord
 * and chooses between a full re-upload after a confirmation prompt and an upload of only the
 * pending files. It then calls UploadAndUpdateRecordAsync for the actual work. While it runs, the
 * command and the affected records are flagged as busy, and a finally block clears those flags
 * whatever the outcome.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Commands
{
    public class UploadCommand : ICommand
    {
        private bool isExecutionAllowedValue;
        public event EventHandler? CanExecuteChanged;
        private readonly IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService;
        private readonly IFabricationConfigurationUploadService fabricationConfigurationUploadService;
        private readonly IFabricationConfigurationServerHashInformationService fabricationConfigurationServerHashInformationService;
        private readonly IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService;

        private ILogger logger;

        public bool IsExecutionAllowed
        {
            get => isExecutionAllowedValue;
            // Every assignment raises CanExecuteChanged, even when the value is unchanged, so WPF
            // re-queries CanExecute on every bound control.
            set
            {
                isExecutionAllowedValue = value;
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The parameter is ignored, so toggling IsExecutionAllowed enables or disables every
        /// control bound to this command instance at once, not only the row being uploaded.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return IsExecutionAllowed;
        }

        public UploadCommand(IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService, IFabricationConfigurationUploadService fabricationConfigurationUploadService,
            IFabricationConfigurationServerHashInformationService fabricationConfigurationServerHashInformationService, IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService,
            ILogger logger)
        {
            this.dataGridItemsRecordUpdaterService = dataGridItemsRecordUpdaterService;
            this.fabricationConfigurationUploadService = fabricationConfigurationUploadService;
            this.fabricationConfigurationServerHashInformationService = fabricationConfigurationServerHashInformationService;
            this.fabricationConfigurationLocalHashInformationService = fabricationConfigurationLocalHashInformationService;
            this.logger = logger;
        }

        /// <summary>
        /// ICommand.Execute must return void, so this returns to WPF at the first await, and the
        /// finally block runs only once the awaited upload has finished.
        /// </summary>
        public async void Execute(object parameter)
        {
            logger.LogInformation("Started UploadCommand.Execute");

            var sourceRecord = parameter as DataGridItemsSourceRecord;

            // While hash data is still loading, it returns before any busy flag is set, so nothing
            // needs resetting.
            if (sourceRecord.LoadingHashData == true) {
                    return;
            }

            // The clicked record and all records sharing its data are marked as uploading
            // together, because the upload below covers the data they share.
            sourceRecord.IsUploading = true;
            sourceRecord.SharedDataOtherSourceRecords.ForEach(r => r.IsUploading = true);
            IsExecutionAllowed = false;
            // The upload targets the base record for this path, not the clicked one, so every
            // record on the same path is served by one upload.
            var baseSamePathRecord = sourceRecord.BaseSamePathRecord;
            logger.LogInformation($"{nameof(UploadCommand)}.{nameof(Execute)} will upload the base same path record for {sourceRecord.GetDescription()} which is {baseSamePathRecord.GetDescription()}");

            try
            {
                var companyId = baseSamePathRecord.CompanyId;

                // With no pending files and no forced map ini, the user is asked first: Yes
                // re-uploads everything (uploadAllFiles true), and No uploads nothing. Any other
                // case uploads only the pending files.
                if (!baseSamePathRecord.FilesNeedingUploaded.Any() && baseSamePathRecord.ForceUploadMapIniOnly == false)
                {
                    var allDataInSync = MessageBox.Show("Server and local data are identical. Upload again?", "Data synchronized", MessageBoxButton.YesNo);

                    if (allDataInSync == MessageBoxResult.Yes)
                    {
                        await UploadAndUpdateRecordAsync(baseSamePathRecord, true, baseSamePathRecord.LightningConfigurationData, companyId);
                    }
                }
                else
                {
                    if (baseSamePathRecord.ForceUploadMapIniOnly == true)
                    {
                        // A forced map ini upload replaces the pending list, so three pending
                        // files, for example, become just the one map ini zip.
                        baseSamePathRecord.FilesNeedingUploaded.Clear();
                        baseSamePathRecord.FilesNeedingUploaded.Add("db_essentials_FILE_map.ini.zip");
                    }
                    await UploadAndUpdateRecordAsync(baseSamePathRecord, false, baseSamePathRecord.LightningConfigurationData, companyId);
                }

            }
            catch (Exception e)
            {
                // The full message and stack trace go to the log, while the user sees only the
                // message.
                logger.LogError($"Caught exception {nameof(UploadCommand)}.{nameof(Execute)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                MessageBox.Show(e.Message, "Upload Error. Additional Information in Log File.");
            }
            finally
            {
                IsExecutionAllowed = true;
                sourceRecord.IsUploading = false;
                sourceRecord.SharedDataOtherSourceRecords.ForEach(r => r.IsUploading = false);
                // The force flag is cleared so that the next click uses the normal pending-file
                // list again.
                baseSamePathRecord.ForceUploadMapIniOnly = false;
            }

            logger.LogInformation("Finished UploadCommand.Execute");
        }

        /// <summary>
        /// Steps run in order: upload, fetch the server hashes for this record's file group, then
        /// write them into the record. A failure in any step skips the later ones and reaches
        /// Execute's catch.
        /// </summary>
        private async Task UploadAndUpdateRecordAsync(DataGridItemsSourceRecord baseSamePathRecord, bool uploadAllFiles, LightningConfigurationData lightningConfigurationData, string companyId)
        {
            logger.LogInformation($"Started {nameof(UploadCommand)}.{nameof(UploadAndUpdateRecordAsync)} - {baseSamePathRecord.Name}");
            await fabricationConfigurationUploadService.UploadConfigurationAsync(baseSamePathRecord, uploadAllFiles, lightningConfigurationData);
            var configurationHashes = await fabricationConfigurationServerHashInformationService.GetServerConfigurationHashesAsync(lightningConfigurationData.LightningApiUrl, companyId, baseSamePathRecord.GetFileGroupName());
            await dataGridItemsRecordUpdaterService.UpdateSourceRecordHashAndDateInformationAsync(baseSamePathRecord, configurationHashes);
            logger.LogInformation($"Finished {nameof(UploadCommand)}.{nameof(UploadAndUpdateRecordAsync)} - {baseSamePathRecord.Name}");
        }

        private void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
