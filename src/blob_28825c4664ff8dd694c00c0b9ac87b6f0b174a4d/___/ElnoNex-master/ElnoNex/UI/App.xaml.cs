using System.Windows;
using System.Windows.Media;

namespace ElnoNex.UI
{
    /// <summary>
    /// The WPF program: its windows take the program's icon from here.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Icon of the program's windows (UIWindow); set when the program starts.
        /// </summary>
        public static ImageSource appicon_;
    }
}
