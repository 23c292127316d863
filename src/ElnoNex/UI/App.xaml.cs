using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElnoNex.UI
{
    /// <summary>
    /// The WPF program (App.xaml opens WindowMain.xaml): its windows take the program's icon from here.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Icon of the program's windows (UIWindow); set when the program starts.
        /// </summary>
        public static ImageSource appicon_;

        /// <summary>
        /// Set before base.OnStartup, so windows made at startup find the icon ready.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            appicon_ = new BitmapImage(new Uri("/ImagesAndIcons/icon32x32_App.png", UriKind.Relative));
            base.OnStartup(e);
        }
    }
}
