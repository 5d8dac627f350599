/*
 * Collects the mosaic settings, runs PhotoMosaic.Convert in the background and shows the result.
 * convert_Click makes a fresh PhotoMosaic, starts convertPhoto without awaiting it, and awaits
 * calcProgress. calcProgress polls the shared object's process flag and progress count and passes
 * them to the progress bar. convertPhoto validates the inputs, derives the split count, block
 * count and repeat limit, logs the settings, awaits Convert, and then loads the saved file into
 * the image control. Radio button, slider and text box handlers keep asp, the displayed output
 * size and repeatCount current between runs, and two buttons open the data set windows as modal
 * dialogs.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Media;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;

namespace MosaicPhotoGraph
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Replaced on every convert click. convertPhoto and calcProgress use the same instance,
        /// and the catch blocks read its message.
        /// </summary>
        public Blending.PhotoMosaic mosaic;
		/// <summary>
		/// repeatCount goes to Convert. It is bun * bun when repeats are allowed, or else the number
		/// typed in Chouhuku.
		/// </summary>
		private int repeatCount, bun, blockCount, height, width;
        /// <summary>
        /// True after radioButton (3:4, taller than wide) is checked and false after radioButton2
        /// (4:3). It is passed to Convert and picks the size formula; it starts false.
        /// </summary>
        private bool asp;
        /// <summary>
        /// Saved mosaic path that canvas_Click uses to open its folder and the file.
        /// </summary>
        private string resultPath;

        public MainWindow()
        {
            InitializeComponent();

            // File.Exists returns false for a directory, so CreateDirectory runs on every start;
            // it leaves an existing folder untouched.
            if (!File.Exists("./DataSet"))
            {
                Directory.CreateDirectory("./DataSet");
            }

            // The repeat-limit box starts disabled, and only choosing the limited-repeat option
            // enables it.
            Chouhuku.IsEnabled = false;
            // Fills the data set list with the bare folder names under ./DataSet, which
            // convertPhoto joins back onto ./DataSet/.
            string[] files = Directory.GetDirectories("./DataSet");

            string[] str = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                str[i] = Path.GetFileName(files[i]);
            }

            comboBox.ItemsSource = str;

            textBlock.Text += "===============Welcome==============\n" + "Log Block : \n\n\n";

            textBlock.Text += 

            "Mosaic Photo Graph をご利用いただきありがとうございます。" +
            "このアプリケーションはモザイクアートを作成するためのソフトです。\n\n" +
            "-----------チュートリアル----------\n\n"; 

            textBlock.Text +=

            "まず変換する画像と保存先を選択してください。" +
            "次に画像データセットを選択してください。\n" +
            "画像データセットとはあらかじめモザイクにしたい無数に並べる画像の元になるひとつひとつの画像を" +
            "専用にデータ化して保存したものです。\n";

            textBlock.Text +=

            "\nAdd Data Set : では画像データセットを作成します。\n";

            textBlock.Text +=

            "指定したフォルダ以下を自動検索しモザイクにするためのデータを作成します。\n" +
            "データセットの画像はたくさん用意したほうがより元画像に近くなりますが、" +
            "その分時間もかかります。\n";

            textBlock.Text +=

            "\nDelete Data Set : ではデータセットの削除を行います。\n";

            textBlock.Text +=

            "\nアスペクト比 : 縦長か横長にするか指定して下さい。\n";

            textBlock.Text +=

            "\n画像サイズ : 画像のサイズを指定して下さい。\n";

            textBlock.Text +=

            "\n重複 : 一度使った画像を画像を使ってもよいか、だめなら何度まで使ってよいか。" +
            "ここでデータセットの数より重複してもよい数が少ないとすべてをモザイクで埋めることができません。\n";

            textBlock.Text +=

            "\n分割数 : 何分割のモザイクにするか指定して下さい。\n";

            textBlock.Text +=

            "\nアルファブレンディング : チェックを入れると、" +
            "完成したモザイクアートにうっすら元画像を合成します。\n";

            textBlock.Text +=

            "\n形状比較 : チェックを入れると形状も比較してより厳密なモザイクアートができますが、" +
            "倍以上の時間がかかります。\n" +
            "\nConvert : 変換を開始します。\n\n";

            textBlock.Text += "--------------------------------\n" +
                "それでは始めてみましょう！！\n\n\n\n\n\n";
        }

        /// <summary>
        /// Same setup as the default constructor, but it writes the given text to the log instead
        /// of the tutorial.
        /// </summary>
        public MainWindow(string str)
        {
            InitializeComponent();

            if (!File.Exists("./DataSet"))
            {
                Directory.CreateDirectory("./DataSet");
            }

            Chouhuku.IsEnabled = false;
            string[] files = Directory.GetDirectories("./DataSet");

            string[] models = new string[files.Length];
            for(int i=0; i<files.Length; i++)
            {
                models[i] = Path.GetFileName(files[i]);
            }

            comboBox.ItemsSource = models;
            textBlock.Text += str;
        }

        private async void convert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlock.Text += "\n|------------------------------Start--------------------------------|\n\n";

                Stopwatch sw = new Stopwatch();
                sw.Start();
                convert.IsEnabled = false;
                // Each run gets a new PhotoMosaic, and calcProgress reads this same instance while
                // Convert runs.
                mosaic = new Blending.PhotoMosaic();
                // Not awaited. It runs synchronously until it awaits Convert or returns on bad
                // input, and its own catch handles Convert failures, so this try does not see
                // them.
                convertPhoto();

                IProgress<int> progress = new Progress<int>(changeProgress);
                // The stopwatch stops when the progress loop ends, which follows process turning
                // false, not when convertPhoto finishes loading the image.
                await Task.Run(() => { calcProgress(progress); });
                sw.Stop();
                textBlock.Text += "\n処理時間 : " + sw.Elapsed;
                textBlock.Text += "\n|_______________________________End_____________________________|\n\n\n";
                GC.Collect();
                // On the early returns for invalid input in convertPhoto, this is the path that
                // re-enables the button.
                convert.IsEnabled = true;
            }
            catch (Exception)
            {
                MessageBox.Show(mosaic.message);
                textBlock.Text += mosaic.message;
                textBlock.Text += "\n|_______________________________End_____________________________|\n\n\n\n\n";
            }
        }
        
		private async void convertPhoto()
		{
            try
            {
                // Inputs are read on the UI thread before the background call.
                string sourcePath = source.Text;
                string userSetPath = Path.GetFullPath("./DataSet/" + comboBox.Text);
                string dstPath = dst.Text;

                // These strings are the boxes' placeholder text, so an untouched box counts as
                // missing input.
                if (sourcePath == "画像を指定して下さい" || dstPath == "保存先を指定してください")
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("データの入力が不十分です。");
                    App.window.textBlock.Text += "Exception : データの入力が不十分です。";
                    progressBar.Value = 0;
                    return;
                }

                // One of the two repeat options must be chosen, and the limited option
                // (radioButton_Copy6) also needs a value in Chouhuku.
                if ((radioButton_Copy6.IsChecked == false && radioButton_Copy5.IsChecked == false) ||
                    radioButton_Copy6.IsChecked == true && Chouhuku.Text == "")
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("データの入力が不十分です。");
                    textBlock.Text += "Exception : データの入力が不十分です。";
                    progressBar.Value = 0;
                    return;
                }

                // bun is the split count from the size radio buttons, and 0 means none was chosen.
                bun = radioCheck();
                if (bun == 0)
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("データの入力が不十分です。");
                    textBlock.Text += "Exception : データの入力が不十分です。";
                    progressBar.Value = 0;
                    return;
                }

                // With repeats allowed, the limit is bun * bun; for example, bun 50 gives 2500.
                if(radioButton_Copy5.IsChecked == true)
                {
                    repeatCount = bun * bun;
                }
                
                // blockCount sets the bar maximum and is the final value calcProgress reports. For
                // 3:4 it is bun * bun, so bun 30 gives 900.
                if(radioButton.IsChecked == true)
                {
                    blockCount = bun * bun;

                    progressBar.Maximum = blockCount;
                }
                else if (radioButton2.IsChecked == true)
                {
                    // bun * 4 / 3 truncates: bun 50 gives 200 / 3 = 66, so 50 * 66 = 3300 blocks,
                    // and bun 30 gives 30 * 40 = 1200.
                    blockCount = bun * (bun * 4 / 3);

                    progressBar.Maximum = blockCount;
                }
                else
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("データの入力が不十分です。");
                    textBlock.Text += "Exception :データの入力が不十分です。";
                    progressBar.Value = 0;
                    return;
                }

                // comboBox.Text is empty when no data set is chosen, which would point userSetPath
                // at ./DataSet itself.
                if(comboBox.Text == "")
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("データの入力が不十分です。");
                    textBlock.Text += "Exception :データの入力が不十分です。";
                    progressBar.Value = 0;
                    return;
                }

                bool touka = false;
                bool shape = false;
                if(Touka.IsChecked == true)
                {
                    touka = true;
                }

                if (Shape.IsChecked == true)
                {
                    shape = true;
                }

                // Convert.ToInt32 rounds half to even, but the size label truncates with (int), so
                // at fractional slider values the two can differ by one.
                int dstSize = Convert.ToInt32(slider.Value);

                textBlock.Text += "\n変換を開始しました。\n\n";
                textBlock.Text += "Source Path = " + sourcePath + "\n";
                textBlock.Text += "Dst Path = " + dstPath + "\n\n";

                if (asp == true)
                {
                    textBlock.Text += "アスペクト比 :  3:4\n";
                }
                else
                {
                    textBlock.Text += "アスペクト比 :  4:3\n";
                }

                textBlock.Text += "画像サイズ : " + size_txt.Text + "\n";

                if (radioButton_Copy5.IsChecked == true)
                {
                    textBlock.Text += "重複 : 許可\n";
                }
                else
                {
                    textBlock.Text += "重複 : " + repeatCount + "回まで\n";
                }
                textBlock.Text += "分割数 : " + bun + "\n";
                if(touka)
                {
                    textBlock.Text += "アルファブレンディング : あり\n";
                }
                else
                {
                    textBlock.Text += "アルファブレンディング : なし\n";
                }

                if(shape)
                {
                    textBlock.Text += "形状比較 : あり\n\n";
                }
                else
                {
                    textBlock.Text += "形状比較 : なし\n\n";
                }

                // Convert runs on a pool thread while calcProgress watches process and progress.
                // Any exception it throws surfaces at this await and reaches the catch, which logs
                // mosaic.message.
                await Task.Run(() => { mosaic.Convert(sourcePath, userSetPath,dstPath, bun, repeatCount,
                    dstSize,asp, touka, shape); });

                textBlock.Text += "\n\n" + mosaic.message;

                // The whole file is read into memory, and WriteableBitmap copies the decoded
                // pixels, so the stream can be closed before the image is shown.
                MemoryStream ms = new MemoryStream(File.ReadAllBytes(dstPath));
                WriteableBitmap bmp = new WriteableBitmap(BitmapFrame.Create(ms));
                ms.Close();
                GC.Collect();

                image.Source = bmp;
                // resultPath is set only after a successful run, and canvas_Click does nothing until
                // then.
                resultPath = dstPath;

                SystemSounds.Beep.Play();
                MessageBox.Show(mosaic.message);
                progressBar.Value = 0;
            }
            catch (Exception)
            {
                textBlock.Text += "\n\n" + mosaic.message;
                SystemSounds.Beep.Play();
                MessageBox.Show("例外が発生しました。詳しくはLogをご覧ください。");
                textBlock.Text += "\n|___________________________End_________________________|\n\n\n\n\n";
                // Only the failure path re-enables convert here; after success, convert_Click does
                // it once the progress loop ends.
                convert.IsEnabled = true;
            }
        }
        /// <summary>
        /// Checks the split-count buttons in order and maps them to 30, 50, 80, 100 or 150. It
        /// returns 0 when none is checked, which convertPhoto rejects.
        /// </summary>
        private int radioCheck ()
        {
            if(radioButton_Copy.IsChecked == true)
            {
                return 30;
            }
            else if(radioButton_Copy1.IsChecked == true)
            {
                return 50;
            }
            else if (radioButton_Copy2.IsChecked == true)
            {
                return 80;
            }
            else if (radioButton_Copy3.IsChecked == true)
            {
                return 100;
            }
            else if (radioButton_Copy4.IsChecked == true)
            {
                return 150;
            }
            else
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Runs on a pool thread. It sleeps 800 ms first and then reports mosaic.progress every 50
        /// ms while process is true; if process is false after the sleep, only blockCount is
        /// reported.
        /// </summary>
        private void calcProgress(IProgress<int> prog)
		{
            Thread.Sleep(800);
			while (mosaic.process)
			{
				prog.Report(mosaic.progress);
				Thread.Sleep(50);
			}
			// Ends with blockCount so the bar reads full even if the last polled progress fell
			// short.
			prog.Report(blockCount);
		}

		/// <summary>
		/// Invoked through Progress&lt;int&gt; on the UI thread, so it may set the bar directly.
		/// </summary>
		private void changeProgress(int val)
		{
			progressBar.Value = val;
		}

        private void Chouhuku_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box is accepted silently, which also ends the extra TextChanged call caused
            // when the handler clears the box itself.
            if (Chouhuku.Text == "")
            {
                return;
            }

            // TryParse writes repeatCount even when it fails. Non-numbers, values under 1 and over
            // 1000000 empty the box and reset repeatCount to 0, and convertPhoto then refuses the
            // empty box.
            if (!int.TryParse(Chouhuku.Text, out repeatCount) || repeatCount > 1000000 || repeatCount < 1)
            {
                textBlock.Text += "数値が大きすぎるか、数値以外が入力されています。\n";
                Chouhuku.Text = "";
                repeatCount = 0;
            }
        }

        /// <summary>
        /// Enables the limit box, and values typed there go straight into repeatCount through
        /// Chouhuku_TextChanged.
        /// </summary>
        private void radioButton_Copy6_Checked(object sender, RoutedEventArgs e)
        {
            Chouhuku.IsEnabled = true;
        }

        private void radioButton_Copy5_Checked(object sender, RoutedEventArgs e)
        {
            Chouhuku.IsEnabled = false;
            // Clearing the box leaves repeatCount unchanged, and convertPhoto then overwrites it with
            // bun * bun.
            Chouhuku.Text = "";
        }

        /// <summary>
        /// Portrait size as height × width: at slider 50 it shows 4800 * 50 / 100 = 2400 × 1800.
        /// The slider value is truncated to int before the multiply.
        /// </summary>
        private void radioButton_Checked(object sender, RoutedEventArgs e)
        {
            asp = true;
            height = 4800 * (int)slider.Value / 100;
            width = 3600 * (int)slider.Value / 100;
            // The null check covers calls made before size_txt exists.
            if (size_txt != null)
            {
                size_txt.Text = height.ToString() + " × " + width.ToString();
            }
        }

        /// <summary>
        /// Landscape size as height × width: at slider 100 it shows 3600 × 4800, and at slider 50
        /// it shows 1800 × 2400.
        /// </summary>
        private void radioButton2_Checked(object sender, RoutedEventArgs e)
        {
            asp = false;
            height = 3600 * (int)slider.Value / 100;
            width = 4800 * (int)slider.Value / 100;
            if (size_txt != null)
            {
                size_txt.Text = height.ToString() + " × " + width.ToString();
            }

        }

        /// <summary>
        /// ShowDialog blocks until the data set window closes, and that window refreshes this
        /// window's list.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            DataSet dataSet = new DataSet();
            dataSet.Owner = this;
            dataSet.ShowDialog();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Delete delete = new Delete();
            delete.Owner = this;
            delete.ShowDialog();
        }

        /// <summary>
        /// Only an OK result copies the path, and the filter offers jpg, png, bmp and gif files.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Title = "ファイルを開く";
            ofd.Filter = "画像ファイル|*.jpg;*.png;*.bmp;*.gif";
            if (ofd.ShowDialog() == true)
            {
                source.Text = ofd.FileName;
            }
        }

        /// <summary>
        /// The chosen file name goes into dst, which convertPhoto passes to Convert and then reads
        /// back to display the result.
        /// </summary>
        private void button2_Copy_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog ofd = new SaveFileDialog();

            ofd.Title = "ファイルを開く";
            ofd.Filter = "画像ファイル|*.jpg;*.png;*.bmp;*.gif";
            if (ofd.ShowDialog() == true)
            {
                dst.Text = ofd.FileName;
            }
        }

        /// <summary>
        /// Opens Explorer on the result's folder, then starts the result file itself.
        /// </summary>
        private void canvas_Click(object sender, RoutedEventArgs e)
        {
            if (resultPath != null)
            {
                Process.Start("EXPLORER.EXE", Path.GetDirectoryName(resultPath));
                Process.Start(resultPath);
            }
        }

        /// <summary>
        /// Recomputes the shown size for the current orientation. asp stays false until radioButton
        /// is checked, so before any choice the 3600 × 4800 landscape base is used.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (asp == true)
            {
                height = 4800 * (int)slider.Value / 100;
                width = 3600 * (int)slider.Value / 100;
                if (size_txt != null)
                {
                    size_txt.Text = height.ToString() + " × " + width.ToString();
                }
            }
            else
            {
                asp = false;
                height = 3600 * (int)slider.Value / 100;
                width = 4800 * (int)slider.Value / 100;
                if (size_txt != null)
                {
                    size_txt.Text = height.ToString() + " × " + width.ToString();
                }

            }
            
        }
    }
}
