/*
 * Builds up to four recent-item cards from the Fabrication registry folders. Every content item
 * across all folders becomes a record and takes its upload and modified times from a matching
 * data-grid record. The four latest by upload time are kept, and each of them starts loading its
 * icon in the background.
 */
using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    public class RecentItemsService : IRecentItemsService
    {
        public List<RecentItemsSourceRecord>? GenerateRecentItemsSourceRecords(
            List<FabricationFolder>? fabricationRegistryFolders,
            List<DataGridItemsSourceRecord> sourceRecordsWithDateInformation,
            ILogger logger)
        {
            // Returns null when the folder list is null, and an empty list when there are no
            // content items.
            var result = fabricationRegistryFolders?
                .SelectMany(fabricationRegistryFolder => fabricationRegistryFolder.Content.Select(contentItem =>
                {
                    var contentItemPath = contentItem.Values.ContainsKey("Path") ? System.IO.Path.Combine(contentItem.Values["Path"].ToString(), "Config.png") : null;
                    // RegistryKey holds the full key name including its hive prefix, so items from
                    // the current-user hive get different gradient colors from local-machine
                    // items.
                    var isCurrentUser = contentItem.RegistryKey.StartsWith("HKEY_CURRENT_USER");
                    // Takes the first data-grid record whose ContentItem equals this item. Without
                    // a match, Uploaded and Modified stay null, and null Uploaded values sort last
                    // in the descending order below.
                    var recentItemMatch = sourceRecordsWithDateInformation.FirstOrDefault(x => x.ContentItem.Equals(contentItem));

                    return new RecentItemsSourceRecord
                    {
                        FabricationVersion = fabricationRegistryFolder.Name,
                        Name = contentItem.Name,
                        Uploaded = recentItemMatch?.BaseSamePathRecord?.Uploaded,
                        Modified = recentItemMatch?.BaseSamePathRecord?.Modified,
                        ContentItem = contentItem,
                        IconPath = contentItemPath,
                        GradientStartColor = isCurrentUser ? "#FF505050" : "#FF003C6C",
                        GradientStopColor = isCurrentUser ? "#FF505050" : "#FF0078D7",
                        Logger = logger
                    };
                }))
                .OrderByDescending(record => record.Uploaded)
                .Take(4)
                .ToList();

            // Icon loading is not awaited: the list is returned at once and the icons fill in
            // later; exceptions from SetIconSource are not observed here.
            result?.ForEach(record =>
            {
                // Fire and forget -- fetch an icon for this source
                _ = Task.Run(async () =>
                {
                    await record.SetIconSource();
                });
            });

            return result;
        }

        public RecentItemsService()
        {

        }
    }
}
