/*
 * Exposes three application settings for editing and keeps them in step with the settings manager
 * service. The constructor loads the current values. Saving writes the three values back onto a
 * freshly read settings object, restoring defaults saves a new default model and reloads it, and
 * RequestReset restarts the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using Lightning.Settings.Models;
using Lightning.WPF.Interfaces;

namespace Lightning.WPF.Models;

public class SettingsViewModel : INotifyPropertyChanged
{
	private string? openAPIServerURLValue;
    private string? openAPIAppKeyValue;
    private bool debugModeValue;

    private readonly ISettingsManagerService settingsManagerService;

	public event PropertyChangedEventHandler? PropertyChanged;

	public string? OpenAPIServerURL
	{
		get => openAPIServerURLValue;
		set
		{
			openAPIServerURLValue = value;
			NotifyPropertyChanged(nameof(OpenAPIServerURL));
		}
	}

	public string? OpenAPIAppKey
	{
		get => openAPIAppKeyValue;
		set
		{
			openAPIAppKeyValue = value;
			NotifyPropertyChanged(nameof(OpenAPIAppKey));
		}
	}

	public bool DebugMode
	{
		get => debugModeValue;
		set
		{
			debugModeValue = value;
			NotifyPropertyChanged(nameof(DebugMode));
		}
	}

	/// <summary>
	/// The properties are filled immediately, so the view model is never shown with unloaded
	/// values.
	/// </summary>
	public SettingsViewModel(ISettingsManagerService settingsManagerService)
	{
		this.settingsManagerService = settingsManagerService;
		UpdateViewModelProperties();
	}

	public void UpdateViewModelProperties()
	{
		var settings = settingsManagerService.GetSettings();

		OpenAPIServerURL = settings.OpenAPIServerURL;
		OpenAPIAppKey = settings.OpenAPIAppKey;
		DebugMode = settings.DebugMode;
	}

	/// <summary>
	/// Reads the stored settings first and changes only these three fields, so any other values in
	/// the stored model are kept.
	/// </summary>
	internal void SaveSettings()
	{
		var settings = settingsManagerService.GetSettings();

		settings.OpenAPIServerURL = OpenAPIServerURL;
		settings.OpenAPIAppKey = OpenAPIAppKey;
		settings.DebugMode = DebugMode;

		SaveSettings(settings);
	}

	/// <summary>
	/// Reloading after the save makes the bound fields show whatever the service now returns for
	/// the defaults.
	/// </summary>
	internal void RestoreDefaultSettings()
	{
		var freshSettings = new LightningSettingsDataModel();

        SaveSettings(freshSettings);
		UpdateViewModelProperties();
	}

	private LightningSettingsDataModel GetSettings()
	{
		return settingsManagerService.GetSettings();
	}

	private void SaveSettings(LightningSettingsDataModel settings)
	{
		settingsManagerService.SaveSettings(settings);
	}

	/// <summary>
	/// Starts a new copy of the current executable and then shuts this one down. If ProcessPath is
	/// null, the throw lands in the catch block, which shows a message and still shuts down.
	/// </summary>
	public void RequestReset()
	{
		MessageBox.Show("The application will now restart. If it fails to restart, please manually restart.");

		try
		{
			Process.Start(Environment.ProcessPath ?? throw new ArgumentNullException(nameof(Environment.ProcessPath)));
			Application.Current.Shutdown();
		}
		catch
		{
			MessageBox.Show("Could not restart. The program will now exit. Please manually restart.");
			Application.Current.Shutdown();
		}
	}
	
	/// <summary>
	/// A null or empty name, or no subscribers, raises nothing.
	/// </summary>
	private void NotifyPropertyChanged([CallerMemberName] string? propertyName = "")
	{
		if(PropertyChanged != null && !String.IsNullOrEmpty(propertyName))
		{
			PropertyChanged(this, new(propertyName));
		}
	}
}
