/*
 * Describes one entry in the recent-items list: display text for its upload and modified dates,
 * and an icon loaded from a Config.png file next to IconPath. The icon is built on the WPF
 * dispatcher thread and announced through PropertyChanged, because IconSource has no notifying
 * setter of its own.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Lightning.WPF.Models;

public class RecentItemsSourceRecord : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string? FabricationVersion {get; internal set; }
    public string? Name { get; internal set; }
    public DateTime? Uploaded { get; internal set; }
    public DateTime? Modified { get; internal set; }
    public FabricationFolderContent? ContentItem { get; internal set; }
    public string? IconPath { get; internal set; }
    public string? GradientStartColor { get; internal set; }
    public string? GradientStopColor { get; internal set; }

    /// <summary>
    /// The date is formatted with the current culture's short date pattern; a null date shows a
    /// fixed fallback text instead.
    /// </summary>
    public string UploadedTextBlockText =>
        Uploaded != null ?
        $"Uploaded: {Uploaded.Value.ToShortDateString()}" :
        "Not Uploaded";
    public string ModifiedTextBlockText =>
        Modified != null ?
        $"Modified: {Modified.Value.ToShortDateString()}" :
        "Unknown Modified Date";

    public ILogger? Logger { get; internal set; }

    /// <summary>
    /// Looks for Config.png in IconPath's directory, not at IconPath itself. If that file is
    /// missing, the default empty BitmapImage stays in place. Errors are logged through Logger,
    /// which must be set before this runs.
    /// </summary>
    public async Task SetIconSource()
    {
        try
        {
            var imagesFolder = Path.GetDirectoryName(IconPath);
            System.Diagnostics.Debug.Assert(imagesFolder != null, "imagesFolder should not be null!");
            string path = Path.Join(imagesFolder, "Config.png");
            if (File.Exists(path))
            {
                // The image is created and initialized on the UI thread so bindings can use it.
                // Invoke waits until that work is finished.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IconSource = new BitmapImage();
                    IconSource.BeginInit();
                    IconSource.UriSource = new Uri(path, UriKind.Absolute);
                    IconSource.EndInit();
                    NotifyPropertyChanged("IconSource");
                });
            }
        }
        catch (Exception ex)
        {
            Logger!.LogError($"Caught exception {nameof(RecentItemsSourceRecord)}.{nameof(SetIconSource)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        }
    }

    private void NotifyPropertyChanged(
        [CallerMemberName] string? propertyName = "")
    {
        if (PropertyChanged != null && !string.IsNullOrEmpty(propertyName))
        {
            PropertyChanged(this, new(propertyName));
        }
    }

    /// <summary>
    /// Starts as an empty image so bindings always have a value before SetIconSource runs.
    /// </summary>
    public BitmapImage IconSource { get; set; } = new BitmapImage();
}
