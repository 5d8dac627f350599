/*
 * Lets the user pick a data set folder under ./DataSet and delete it with everything inside. The
 * list is filled from the folder names when the window opens and refilled after each deletion,
 * both here and in the main window's combo box.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System.IO;
using System.Windows;

namespace MosaicPhotoGraph
{
    /// <summary>
    /// Delete.xaml の相互作用ロジック
    /// </summary>
    public partial class Delete : Window
    {
        public Delete()
        {
            InitializeComponent();

            string[] files = Directory.GetDirectories("./DataSet");

            string[] str = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                str[i] = Path.GetFileName(files[i]);
            }

            comboBox.ItemsSource = str;
        }
        

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the click does nothing.
            if (comboBox.Text == "")
            {
                return;
            }

            Directory.Delete(Path.GetFullPath("./DataSet/" + comboBox.Text), true);
            string[] files = Directory.GetDirectories("./DataSet");

            string[] str = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                str[i] = Path.GetFileName(files[i]);
            }

            // One array feeds both combo boxes, so they show the same entries.
            comboBox.ItemsSource = str;
            App.window.comboBox.ItemsSource = str;
        }
    }
}
