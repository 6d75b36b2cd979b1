/*
 * Shows the help screen, bound to a view model built from the active company name.
 */
using Lightning.WPF.Models;
using System.Windows.Controls;

namespace Lightning.WPF.Views
{
    public partial class HelpPanel : UserControl
    {
        public HelpPanel(string activeCompanyName)
        {
            InitializeComponent();
            DataContext = new HelpViewModel(activeCompanyName);
        }
    }
}
