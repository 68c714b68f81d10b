/*
 * Collects the settings for turning an element into a family: a family name, a family template
 * file, a reference level, and two options for category choice and element replacement. The
 * template path and both options start from the values saved through RegistryUtil and are written
 * back only when OK succeeds. The caller supplies the existing family names, the levels and a
 * default template folder through setters. The name box is kept distinct from the existing names
 * when those setters run, when the user leaves the box and when OK is pressed. OK is enabled only
 * while the template path points at an existing file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using System.IO;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Interaction logic for ConvertToFamilyDialog.xaml
    /// </summary>
    public partial class ConvertToFamilyDialog : Window
    {
        /// <summary>
        /// Placeholder listed first among the levels; choosing it makes SelectedLevel return null.
        /// </summary>
        private const string NONE = "<none>";
        /// <summary>
        /// Folder the file browser opens in when the current template path gives no usable folder.
        /// </summary>
        private string m_DefaultFamilyTemplatePath;
        private ICollection<string> m_AllFamilyNames;
        /// <summary>
        /// The levels last passed to Levels; SelectedLevel looks the chosen name up in this
        /// sequence.
        /// </summary>
        public IOrderedEnumerable<Level> m_Levels;
        public ConvertToFamilyDialog()
        {
            InitializeComponent();

            familyTemplateTextBox.IsReadOnly = true;
            string familyTemplateFile = RegistryUtil.Instance.FamilyTemplateFile;
            // A saved path whose file no longer exists is not shown, which leaves OK disabled
            // until a template is picked.
            if (File.Exists(familyTemplateFile))
            {
                familyTemplateTextBox.Text = familyTemplateFile;
            }
            useDirectShapeCategoryRadioButton.IsChecked = RegistryUtil.Instance.UseDirectShapeCategory;
            replaceElementCheckBox.IsChecked = RegistryUtil.Instance.ReplaceElement;
            updateOkButtonState();
        }

        public string Description
        {
            set
            {
                descriptionLabel.Content = value;
            }
        }

        public string RevitCategory
        {
            set
            {
                categoryLabel.Content = value;
            }
        }

        public string DefaultFamilyTemplatePath
        {
            set
            {
                m_DefaultFamilyTemplatePath = value;
            }
        }

        public ICollection<string> AllFamilyNames
        {
            set
            {
                m_AllFamilyNames = value;

                // Re-applies uniqueness to the name already in the box, so a name set before the
                // existing names arrived is still adjusted.
                familyNameTextBox.Text = getUniqueFamilyName(familyNameTextBox.Text, m_AllFamilyNames);
            }
        }

        public IOrderedEnumerable<Level> Levels
        {
            set
            {
                m_Levels = value;
                comboReferenceLevel.Items.Clear();
                comboReferenceLevel.Items.Add(NONE);

                // Only names go into the combo box, so SelectedLevel must map the chosen name back
                // to a Level.
                foreach (Level level in value)
                {
                    comboReferenceLevel.Items.Add(level.Name);
                }

                comboReferenceLevel.SelectedItem = NONE;
            }
        }

        public Level SelectedLevel
        {
            get
            {
                // Reads SelectedItem, so Levels has to be set first; when several levels share a
                // name, the first one in m_Levels is returned.
                string name = comboReferenceLevel.SelectedItem.ToString();
                if (name == NONE)
                {
                    return null;
                }

                Level selectedLevel = null;
                foreach (Level level in m_Levels)
                {
                    if ((name.Equals(level.Name)))
                    {
                        selectedLevel = level;
                        break;
                    }
                }
                return selectedLevel;
            }
        }

        public string FamilyName
        {
            set
            {
                // If AllFamilyNames has not been set yet, the value is used unchanged.
                familyNameTextBox.Text = getUniqueFamilyName(value, m_AllFamilyNames);
            }

            get
            {
                return familyNameTextBox.Text;
            }
        }


        public string FamilyTemplateFile
        {
            get
            {
                return familyTemplateTextBox.Text;
            }
        }

        public bool UseDirectShapeCategory
        {
            get
            {
                return useDirectShapeCategoryRadioButton.IsChecked.Value;
            }
        }

        public bool ReplaceElement
        {
            get
            {
                return replaceElementCheckBox.IsChecked.Value;
            }
        }

        /// <summary>
        /// Appends " (1)", " (2)" and so on until the name is not in the collection; with "Wall"
        /// and "Wall (1)" taken, "Wall" becomes "Wall (2)". A null name or collection is returned
        /// as is.
        /// </summary>
        private string getUniqueFamilyName(string familyName, ICollection<string> allFamilyNames)
        {
            if (allFamilyNames == null || familyName == null)
            {
                return familyName;
            }

            string uniqueFamilyName = familyName;
            int index = 0;
            while (allFamilyNames.Contains(uniqueFamilyName))
            {
                uniqueFamilyName = familyName + " (" + (++index) + ")";
            }

            return uniqueFamilyName;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // When the name had to be changed, the dialog stays open so the user sees the new name
            // and presses OK again.
            if (!validateFamilyName())
            {
                return;
            }

            // Settings are saved only after validation passes, so a cancelled dialog leaves the
            // stored values untouched.
            RegistryUtil.Instance.FamilyTemplateFile = FamilyTemplateFile;
            RegistryUtil.Instance.UseDirectShapeCategory = UseDirectShapeCategory;
            RegistryUtil.Instance.ReplaceElement = ReplaceElement;
            DialogResult = true;
            this.Close();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            browse(false);
        }

        private void BrowseDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            browse(true);
        }

        private void browse(bool browseDefaults)
        {
            var openFileDlog = new OpenFileDialog();
            openFileDlog.Filter = "Familty Template File|*.rft;";
            openFileDlog.Title = "Select Family Template File";

            string currentFile = FamilyTemplateFile;
            string currentFolder = null;
            // Falls back to the default folder when there is no current path, when its folder does
            // not exist, or when working out the folder throws; otherwise the browser opens on the
            // current folder with the current file preselected.
            if (currentFile != null)
            {
                try
                {
                    currentFolder = Path.GetDirectoryName(currentFile);
                    if (!Directory.Exists(currentFolder))
                    {
                        browseDefaults = true;
                    }
                }
                catch
                {
                    browseDefaults = true;
                }
            }
            else
            {
                browseDefaults = true;
            }

            if (browseDefaults)
            {
                openFileDlog.InitialDirectory = m_DefaultFamilyTemplatePath;
            }
            else
            {
                openFileDlog.InitialDirectory = currentFolder;
                openFileDlog.FileName = Path.GetFileName(currentFile);
            }

            bool? result = openFileDlog.ShowDialog();
            if (result == true)
            {
                string familyTemplateFile = openFileDlog.FileName;
                familyTemplateTextBox.Text = familyTemplateFile;
            }
            // Runs whether or not a file was picked.
            updateOkButtonState();
        }

        private void updateOkButtonState()
        {
            bool enableOk = (familyTemplateTextBox.Text != null && File.Exists(familyTemplateTextBox.Text));
            okButton.IsEnabled = enableOk;
        }

        private bool validateFamilyName()
        {
            string fname = familyNameTextBox.Text;
            string uniqueFname = getUniqueFamilyName(fname, m_AllFamilyNames);
            // When the typed name is taken, the box is rewritten with the unique form, a message
            // is shown and false is returned.
            bool ok = (uniqueFname == fname);
            if (!ok)
            {
                MessageBox.Show("Family Name already exists, renaming to " + uniqueFname);
                familyNameTextBox.Text = uniqueFname;
            }
            return ok;
        }

        private void FamilyNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Renames right away on leaving the box, so a taken name is corrected before OK is
            // pressed.
            validateFamilyName();
        }
    }
}
