/*
 * Holds the app's display name and the current user's roaming application data folder path.
 */
using System;

namespace Lightning.WPF
{
    internal class Constants
    {
        public const string AppName = "VALRELIO Lightning";
        public static string AppDataFolderPath { get => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
    }
}
