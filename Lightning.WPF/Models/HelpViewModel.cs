/*
 * Supplies the help panel with the running assembly's version and a label naming the active
 * company.
 */
using System.Reflection;

namespace Lightning.WPF.Models
{
    using System;

    public class HelpViewModel
    {
        public string Version { get; private set; }
        public string ActiveCompanyLabelText { get; private set; }

        public HelpViewModel(string activeCompanyName)
        {
            // Falls back to "Unknown Version" when the name or version is null.
            Version = Assembly.GetExecutingAssembly().GetName()?.Version?.ToString() ?? "Unknown Version";
            // A null or empty name gives an empty label.
            ActiveCompanyLabelText = !string.IsNullOrEmpty(activeCompanyName) ? "Active Company: " + activeCompanyName : "";
        }
    }
}
