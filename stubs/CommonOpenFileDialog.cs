// Stand-in for the folder picker of WindowsAPICodePack (Microsoft.WindowsAPICodePack.Dialogs),
// which no package registry here serves. It keeps only the members that DataSet.xaml.cs calls
// and hands the work on to .NET Framework's own FolderBrowserDialog.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        private readonly string title;

        public CommonOpenFileDialog(string title)
        {
            this.title = title;
        }

        public bool IsFolderPicker { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = title })
            {
                if (dialog.ShowDialog() != DialogResult.OK || dialog.SelectedPath == "")
                {
                    return CommonFileDialogResult.Cancel;
                }
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
