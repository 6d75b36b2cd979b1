/*
 * Contract for loading and saving the Lightning settings data model.
 */
using Lightning.Settings.Models;

namespace Lightning.WPF.Interfaces;

public interface ISettingsManagerService
{
    LightningSettingsDataModel GetSettings();
    void SaveSettings(LightningSettingsDataModel settings);
}
