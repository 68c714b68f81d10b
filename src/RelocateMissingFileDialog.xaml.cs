/*
 * Asks the user to point at a replacement for a missing file. The missing path is shown for
 * reference, a file picker fills the relocated path, and the RelocatedFile setter enables OK when
 * that path exists on disk. InitialDirectory seeds the picker's start folder. The caller reads
 * RelocatedFile back after a true DialogResult.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

namespace ZenteVel.RevitPlugin
{
    public partial class RelocateMissingFileDialog : Window
    {
        private String m_InitialDirectory;

        public RelocateMissingFileDialog()
        {
            InitializeComponent();
        }

        public String InitialDirectory
        {
            get
            {
                return m_InitialDirectory;
            }
            set
            {
                m_InitialDirectory = value;
            }
        }

        /// <summary>
        /// Write-only; setting it just fills the text box.
        /// </summary>
        public String MissingFile
        {
            set
            {
                missingFileTextBox.Text = value;
            }
        }

        public String RelocatedFile
        {
            get
            {
                return relocatedFileTextBox.Text;
            }
            set
            {
                relocatedFileTextBox.Text = value;

                // OK is enabled only when the path exists, and this setter never disables it
                // again, so a later nonexistent path leaves OK as it was.
                FileInfo fileInfo = new FileInfo(value);
                if (fileInfo.Exists)
                {
                    okButton.IsEnabled = true;
                }
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void browseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "ZenteVel Revit Plugin Format|*.prf;*.pxf;";
            dialog.Title = "Relocate File";

            if (m_InitialDirectory != null)
            {
                // Path errors from DirectoryInfo are swallowed, so the picker still opens, just
                // without a start folder.
                try
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(m_InitialDirectory);
                    if (directoryInfo.Exists)
                    {
                        dialog.InitialDirectory = m_InitialDirectory;
                    }
                }
                catch (Exception)
                {

                }
            }
            var result = dialog.ShowDialog();
            if (result == true)
            {
                // Assigned through the setter, so its existence check can enable OK.
                RelocatedFile = dialog.FileName;
            }
        }
    }
}
