// A small working replacement for the file and folder dialogs of Ookii.Dialogs.Wpf, which no
// package registry here serves: each hands on to the dialog that WPF itself has.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog
    {
        public string Filter { get; set; } = "";
        public string DefaultExt { get; set; } = "";
        public bool AddExtension { get; set; } = true;
        public string FileName { get; set; } = "";

        public bool? ShowDialog(Window owner)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Filter,
                DefaultExt = DefaultExt,
                AddExtension = AddExtension,
                FileName = FileName,
            };
            bool? result = dialog.ShowDialog(owner);
            FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog(Window owner)
        {
            Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog
            {
                FolderName = SelectedPath,
            };
            bool? result = dialog.ShowDialog(owner);
            SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
