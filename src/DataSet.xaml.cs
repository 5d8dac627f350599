/*
 * Builds a named data set folder under ./DataSet from the JPG and PNG images found below a chosen
 * folder, and shows progress while it works. The click handler checks both text boxes against
 * their placeholder text, counts the images to size the progress bar, creates the folder, starts
 * convert without awaiting it, and then awaits calcProgress on a pool thread. convert runs
 * PhotoMosaic.CreateDataSet in the background and cancels the token when it ends, which lets
 * calcProgress stop waiting. On success it refreshes the main window's data set list, and on
 * failure it logs the message instead. The main window stays disabled until convert ends or this
 * window closes.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MosaicPhotoGraph
{
    /// <summary>
    /// DataSet.xaml の相互作用ロジック
    /// </summary>
    public partial class DataSet : Window
    {
        /// <summary>
        /// Shared across threads: calcProgress reads its process flag and progress counter while
        /// CreateDataSet runs on a pool thread.
        /// </summary>
        private Blending.PhotoMosaic mosaic;
        /// <summary>
        /// Count of .jpg plus .png files under the source folder. It sets the progress bar maximum
        /// and is the last value calcProgress reports.
        /// </summary>
        private int fileCount;
        private string dstPath;
        private string sourcePath;
        /// <summary>
        /// Created in convert before CreateDataSet starts, and cancelled when it ends or throws, so
        /// calcProgress cannot wait forever for process to turn true.
        /// </summary>
        private CancellationTokenSource cancel;

        public DataSet()
        {
            InitializeComponent();
            mosaic = new Blending.PhotoMosaic();
        }

        /// <summary>
        /// Runs on a pool thread. It waits for mosaic.process to turn true, or for convert to cancel
        /// once CreateDataSet has ended, reports mosaic.progress every 50 ms while process stays
        /// true, and then reports fileCount so the bar ends full.
        /// </summary>
        private void calcProgress(IProgress<int> prog)
        {
            while (!mosaic.process && !cancel.IsCancellationRequested) Thread.Sleep(500);

            while (mosaic.process)
            {
                prog.Report(mosaic.progress);
                Thread.Sleep(50);
            }
            prog.Report(fileCount);
        }

        /// <summary>
        /// Runs on the UI thread because the Progress&lt;int&gt; that calls it was created there,
        /// so it may set the bar directly.
        /// </summary>
        private void changeProgress(int val)
        {
            progressBar.Value = val;
        }

        private async void button_Click(object sender, RoutedEventArgs e)
        {
            App.window.IsEnabled = false;
            button.IsEnabled = false;
            button_Copy1.IsEnabled = false;
            // The compared strings are the boxes' placeholder text, so an untouched box counts as
            // missing input.
            if(source.Text == "検索するフォルダを指定して下さい" || name.Text == "データセットにつける名前を入力してください")
            {
                SystemSounds.Beep.Play();
                MessageBox.Show("データの入力が不十分です。");
                App.window.textBlock.Text += "Exception : データの入力が不十分です。";
                button.IsEnabled = true;
                button_Copy1.IsEnabled = true;
                return;
            }

            // If either search throws, the exception is dropped and fileCount keeps what it held,
            // which may be only the .jpg count.
            try
            {
                fileCount = Directory.GetFiles(source.Text, "*.jpg", SearchOption.AllDirectories).Length;
                fileCount += Directory.GetFiles(source.Text, "*.png", SearchOption.AllDirectories).Length;
            }
            catch (Exception) { }
            progressBar.Maximum = fileCount;

            // CreateDirectory leaves an existing folder as it is, so reusing a name keeps that
            // folder.
            Directory.CreateDirectory(Path.GetFullPath("./DataSet/" + name.Text));
            sourcePath = source.Text;
            dstPath = Path.GetFullPath("./DataSet/" + name.Text);
            // convert is not awaited. It assigns cancel before its first await, so cancel exists
            // by the time calcProgress reads it.
            convert();

            // Progress<int> captures the UI context here, so reports sent from the pool thread run
            // changeProgress on the UI thread.
            IProgress<int> progress = new Progress<int>(changeProgress);
            await Task.Run(() => { calcProgress(progress); });
        }

        private async void convert()
        {
            try
            {
                cancel = new CancellationTokenSource();
                // CreateDataSet runs on a pool thread, and any exception it throws comes back
                // through this await into the catch below.
                await Task.Run(() => { mosaic.CreateDataSet(sourcePath, dstPath); });
                // Cancelling lets calcProgress leave its first wait loop even if it never saw
                // process turn true.
                cancel.Cancel();

                // Rebuilds the main window's list from the folder names under ./DataSet, which now
                // include the new set.
                string[] files = Directory.GetDirectories("./DataSet");

                string[] str = new string[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    str[i] = Path.GetFileName(files[i]);
                }

                App.window.comboBox.ItemsSource = str;
                SystemSounds.Beep.Play();
                MessageBox.Show("成功しました!");
                progressBar.Value = 0;
                App.window.IsEnabled = true;
                button.IsEnabled = true;
                button_Copy1.IsEnabled = true;
            }
            catch (Exception)
            {
                cancel.Cancel();
                // On failure, the message PhotoMosaic left is appended to the main log, and the
                // list is not refreshed.
                App.window.textBlock.Text += "\n" + mosaic.message;
                App.window.IsEnabled = true;
                button.IsEnabled = true;
                button_Copy1.IsEnabled = true;
            }
        }
        
        private void button_Copy1_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog("フォルダ選択");
            dialog.IsFolderPicker = true;
            // Only an OK result changes the source box, so cancelling the dialog keeps the
            // previous text.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                source.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Runs on any close, even during a run, to refresh the main list and re-enable the main
        /// window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            string[] files = Directory.GetDirectories("./DataSet");

            string[] str = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                str[i] = Path.GetFileName(files[i]);
            }

            App.window.comboBox.ItemsSource = str;
            App.window.IsEnabled = true;
        }
    }
}
