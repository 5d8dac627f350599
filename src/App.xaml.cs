/*
 * Creates and shows the main window at startup and keeps it where other windows reach it as
 * App.window.
 */
using System.Windows;

namespace MosaicPhotoGraph
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public static MainWindow window;

        public App()
        {
            window = new MainWindow();
            window.Show();
        }
    }
}
