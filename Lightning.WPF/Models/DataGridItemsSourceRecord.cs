using Lightning.WPF.Commands;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Input;

namespace Lightning.WPF.Models;
/// <summary>
/// One data grid row for a configuration file group. Setters raise change events for their own
/// property and for every computed column text that reads it.
/// </summary>
public class DataGridItemsSourceRecord : INotifyPropertyChanged
{
	#region backing fields
	private DateTime? uploadedValue;
	private DateTime? modifiedValue;
	private int uploadPercentCompleteValue = 0;
	private Dictionary<string, LocalHashInfo>? localFileHashesValue;
	private List<ServerHashInfo>? serverHashesValue;
	private bool loadingHashDataValue;
	private DataGridItemsSourceRecord? baseSamePathRecord;
	private bool isUploading;
	private List<string>? filesNeedingUploadedValue;
	private long filesNeedingUploadedSizeInBytes;
	private LightningConfigurationData? lightningConfigurationDataValue;
	private string? missingFilesString;
	#endregion

	public event PropertyChangedEventHandler? PropertyChanged;

	#region property accessors
	/// <summary> The file group name as is will appear in the detail tooltip. Example: "Config 1 - Factory Access File Group 1" </summary>
	public string Name { get; internal set; }

	public string UploadedColumnText
	{
		// when the Uploaded time is null it means we specifically retrieved the file group, but none of the files were uploaded because
		// the file group was empty because BaseSamePathRecord didn't have any files because BaseSamePathRecord's source folder doesn't
		// exist or didn't have any configuration files in it
		get => (this.BaseSamePathRecord is null || this.BaseSamePathRecord.Uploaded.HasValue == false || this.BaseSamePathRecord.Uploaded.Value.Equals(DateTime.MinValue)) ?
				(this.LoadingHashData ? "Loading..." : "Not Uploaded") : $"{this.BaseSamePathRecord.Uploaded}";
	}

	/// <summary> when this is null, the file group does not exist </summary>
	public DateTime? Uploaded
	{
		get => this.uploadedValue;
		set
		{
			this.uploadedValue = value;
			NotifyPropertyChanged();
			// due to binding the column's text is being set in this control as well as the data grid custom control
			NotifyPropertyChanged(nameof(UploadedColumnText));
		}
	}

	/// <summary>
	/// A null or MinValue time shows "Loading..." during hash loading and an empty cell afterwards.
	/// </summary>
	public string LocalModifiedColumnText => (this.Modified.HasValue == false || this.Modified.Value.Equals(DateTime.MinValue)) ?
																	this.LoadingHashData ? "Loading..." : "" : $"{this.Modified}";

	public DateTime? Modified
	{
		get => this.modifiedValue;
		set
		{
			this.modifiedValue = value;
			NotifyPropertyChanged();
			// due to binding the column's text is being set in this control as well as the data grid custom control
			NotifyPropertyChanged(nameof(LocalModifiedColumnText));
		}
	}

	/// <summary>
	/// While hashes are loading this always shows "Loading...". It shows "No" only once loading is
	/// done and files are still pending.
	/// </summary>
	public string SynchronizedColumnText => this.HasFilesNeedingUploaded && this.LoadingHashData == false ? "No" : this.LoadingHashData ? "Loading..." : "Yes";

	public FabricationFolderContent ContentItem { get; internal set; }

	/// <summary> The fabrication name is what shows up in the window's Registry File Group column. Example: "Config 1 - F50"</summary>
	public string FabricationRegistryFolderName { get; internal set; }
	public int FabricationYear { get; internal set; }

	public List<DataGridItemsSourceRecord> SharedDataOtherSourceRecords { get; internal set; }

	public ICommand UploadCommand { get; private set; }
	public int UploadPercentComplete
	{
		get => this.uploadPercentCompleteValue;
		set
		{
			this.uploadPercentCompleteValue = value;
			NotifyPropertyChanged();
			NotifyPropertyChanged(nameof(UploadPercentCompleteString));
		}
	}
	/// <summary>
	/// Example: 42 gives "42%".
	/// </summary>
	public string UploadPercentCompleteString => this.UploadPercentComplete.ToString() + "%";
	public Dictionary<string, LocalHashInfo>? LocalHashes { get => this.localFileHashesValue; set { this.localFileHashesValue = value; NotifyPropertyChanged(); } }
	public List<ServerHashInfo>? ServerHashes { get => this.serverHashesValue; set { this.serverHashesValue = value; NotifyPropertyChanged(); } }

	public bool LoadingHashData
	{
		get => this.loadingHashDataValue;
		set
		{
			this.loadingHashDataValue = value;
			NotifyPropertyChanged();
			// These computed texts depend on the loading flag, so bindings must be told to re-read
			// them.
			NotifyPropertyChanged(nameof(this.UploadedColumnText));
			NotifyPropertyChanged(nameof(this.LocalModifiedColumnText));
			NotifyPropertyChanged(nameof(this.SynchronizedColumnText));
			NotifyPropertyChanged(nameof(this.ShowDebugButton));
		}
	}
	/// <summary>
	/// SharedDataOtherSourceRecords must be assigned before this is read, because Any() throws on a
	/// null list.
	/// </summary>
	public Visibility LinkedDbIconVisibility => this.SharedDataOtherSourceRecords.Any() ? Visibility.Visible : Visibility.Collapsed;
	public string LinkedDbIconTooltipText
	{
		get
		{
			if(this.BaseSamePathRecord is not null)
				return this.SharedDataOtherSourceRecords.Any() == false ? "" : $"The following configurations share data:{Environment.NewLine}{this.GetDescription() + Environment.NewLine + string.Join(Environment.NewLine, this.SharedDataOtherSourceRecords.Select(r => r.GetDescription() + (r.BaseSamePathRecord == r ? " *" : string.Empty)))}{Environment.NewLine}{Environment.NewLine}Uploading any of these configurations will sync data for all.";
			return "Processing...";
		}
	}

	public DataGridItemsSourceRecord? BaseSamePathRecord
	{
		// Falls back to this record when no base is set, so a record that shares no path with
		// another is its own base and the getter never returns null.
		get => this.baseSamePathRecord ?? this;
		set { this.baseSamePathRecord = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(LinkedDbIconTooltipText)); }
	}

	public bool IsUploading { get => this.isUploading; set { this.isUploading = value; NotifyPropertyChanged(); } }

	/// <summary> List of file paths relative from NetPath that need uploaded for this FileGroup </summary>
	public List<string>? FilesNeedingUploaded
	{
		get => this.filesNeedingUploadedValue;
		set
		{
			this.filesNeedingUploadedValue = value;
			NotifyPropertyChanged();
			NotifyPropertyChanged(nameof(HasFilesNeedingUploaded));
			NotifyPropertyChanged(nameof(SynchronizedColumnText));
		}
	}

	public long FilesNeedingUploadedSizeInBytes
	{
		get => this.filesNeedingUploadedSizeInBytes;
		set
		{
			this.filesNeedingUploadedSizeInBytes = value;
			NotifyPropertyChanged();
		}
	}

	/// <summary>
	/// A null list counts as having no files to upload.
	/// </summary>
	public bool HasFilesNeedingUploaded => this.FilesNeedingUploaded?.Any() ?? false;

	internal User User { get; set; }
	public LightningConfigurationData? LightningConfigurationData
	{
		get => this.lightningConfigurationDataValue;
		set { this.lightningConfigurationDataValue = value;NotifyPropertyChanged(); NotifyPropertyChanged(nameof(ShowDebugButton)); }
	}
	internal string CompanyId { get; set; }
	internal string CompanyName { get; set; }

	/// <summary>
	/// This only evaluates when ContentItem holds a "Path" value, because Path.GetFullPath rejects
	/// null.
	/// </summary>
	public string InternalPathTooltipText => $"Path: {Path.GetFullPath(GetPath())}";

	public bool ShowDebugButton => (this.LightningConfigurationData?.DebugMode ?? false) && this.LoadingHashData == false;

	public DataGridItemsSourceRecord(UploadCommand uploadCommand)
    {
		this.UploadCommand = uploadCommand;
	}
	#endregion

	#region methods
	public string GetPath()
	{
		// A missing "Path" key leaves pathObject null, so this returns null.
		this.ContentItem.Values.TryGetValue("Path", out object? pathObject);

		return pathObject is null ? null : pathObject.ToString();
	}

	/// <summary>
	/// Example: "Config 1 - F50 - Factory Access File Group 1".
	/// </summary>
	public string GetDescription() => this.FabricationRegistryFolderName + " - " + this.Name;

	public string GetFileGroupName()
	{
		string escaped = HttpUtility.UrlEncode(GetDescription().Replace(" ", string.Empty));
		// Drops every percent escape that UrlEncode produced, plus '+', '&', '=', '/', '?', ':',
		// '.', '\' and '*', so any character that needed encoding is removed rather than kept
		// encoded. Example: "Config 1 - F50 - A/B" loses its spaces, then "/" becomes "%2f" and is
		// stripped, giving "Config1-F50-AB".
		string strippedDescription = new Regex("(?:%[0-9a-fA-F]{2}|\\+|&|=|\\/|\\?|:|\\.|\\\\|\\*)").Replace(escaped, string.Empty);
		// invalid path characters will never get encoded by HttpUtility.UrlEncode, so check that we don't have any
		Path.GetInvalidPathChars().ToList().ForEach(invalidPathChar => strippedDescription = strippedDescription.Replace(invalidPathChar.ToString(), string.Empty));

		return strippedDescription;
	}

	// caller member name causes the name of the method that called this method to be mapped to parameter propertyName
	private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
	{
		// An empty name is skipped, because bindings would treat it as every property having
		// changed.
		if(this.PropertyChanged is not null && String.IsNullOrEmpty(propertyName) == false)
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}
	#endregion

	/* Database values that are set after the degregation check is done or if the file group already exists */
	public int LocaleId { get; set; }

	/// <summary> The value from the server that will hold the unique file group ID when the file group exists on the server.
	/// The Id previously was preset locally, but this was moved to the server when it was determined that data could have
	/// potentially been overwritten if local Ids were not being generated on the server.
	/// </summary>
	public int? ServerAssignedFileGroupId { get; set; }

	/// <summary> The value from the server that will hold the BaseFileGroupId when the configuration is shared data only and the base one already exists on the server </summary>
	public int? ServerAssignedBaseFileGroupId { get; set; }

	/// <summary> True to only update the map file info on the server without checking any other file's hashes </summary>
	public bool ForceUploadMapIniOnly { get; set; }
	public string? MissingFilesString { get => this.missingFilesString; set { this.missingFilesString = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(WarningIconVisibility)); } }
	public Visibility WarningIconVisibility => String.IsNullOrWhiteSpace(this.MissingFilesString) ? Visibility.Collapsed : Visibility.Visible;
}
