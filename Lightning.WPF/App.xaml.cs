using System.Windows;

namespace Lightning.WPF
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
