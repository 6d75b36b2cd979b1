using System.Windows;

namespace Lightning.WPF.Views
{
    /// <summary>
    /// Lists the source files packed into one archive.
    /// </summary>
    public partial class IncludedFilesWindow : Window
    {
        public IncludedFilesWindow(string name, List<string> files)
        {
            InitializeComponent();
            Title = name;
            FilesList.ItemsSource = files;
        }
    }
}
