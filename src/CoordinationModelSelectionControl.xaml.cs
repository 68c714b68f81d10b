/*
 * Lets the user build a list of coordination model files in a grid, choose a positioning for newly
 * added files, and remove the selected entry. Entries live in m_CoordinationModelWrapperList,
 * which the grid shows once the CoordinationModelSet setter binds it. Adding and removing then go
 * through that list, so its change events refresh the grid. Reading CoordinationModelSet rebuilds
 * a fresh set from the wrapped models. InitialDirectory carries the last browsed folder in and
 * out, so the host can store it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace ZenteVel.RevitPlugin
{
    public partial class CoordinationModelSelectionControl : UserControl
    {
        private string m_InitialDirectory;
        /// <summary>
        /// The same instance is reused for the control's lifetime, because the CoordinationModelSet
        /// setter clears and refills it rather than replacing it.
        /// </summary>
        private CoordinationModelWrapperList m_CoordinationModelWrapperList = new CoordinationModelWrapperList();

        public CoordinationModelSelectionControl()
        {
            InitializeComponent();

            // Adds one combo entry per enum value, in enumeration order, and leaves i at the last
            // index. With three values the loop adds three entries and i ends at 2, so the last
            // entry is selected by default.
            int i = -1;
            foreach (PositioningEnum val in Enum.GetValues(typeof(PositioningEnum)).Cast<PositioningEnum>())
            {
                String description = val.GetDescription();
                positionComboBox.Items.Add(description);
                i++;
            }

            positionComboBox.SelectedIndex = i;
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
        /// Maps the combo index straight to the enum value. This holds only while the enum values
        /// run 0, 1, 2 and so on, in the same order the constructor added their descriptions.
        /// </summary>
        public PositioningEnum Positioning
        {
            get
            {
                return (PositioningEnum)positionComboBox.SelectedIndex;
            }
            set
            {
                positionComboBox.SelectedIndex = (int)value;
            }
        }

        public CoordinationModelSet CoordinationModelSet
        {
            get
            {
                // Builds a new set on every read from the models each wrapper holds, so it
                // reflects positioning changes made through the wrappers.
                CoordinationModelSet coordinationModelSet = new CoordinationModelSet();
                foreach (CoordinationModelWrapper coordinationModelWrapper in m_CoordinationModelWrapperList)
                {
                    coordinationModelSet.AddCoordinationModel(coordinationModelWrapper.CoordinationModel);
                }
                return coordinationModelSet;
            }
            set
            {
                m_CoordinationModelWrapperList.Clear();
                foreach (CoordinationModel coordinationModel in value)
                {
                    // The loaded state is looked up once per file here and stored in the wrapper;
                    // this code does not refresh it later.
                    LoadedEnum loaded = ZenteVelExternalApp.IsLoaded(coordinationModel.FilePath);
                    CoordinationModelWrapper coordinationModelWrapper = new CoordinationModelWrapper(coordinationModel, loaded);
                    m_CoordinationModelWrapperList.Add(coordinationModelWrapper);
                }
                // Assigning the same list instance keeps the grid bound, and the Reset and Add
                // events raised by Clear and Add drive the refresh.
                m_dataGrid.ItemsSource = m_CoordinationModelWrapperList;
            }
        }

        private void setGLTFFilter(OpenFileDialog dialog)
        {
            dialog.Filter = "GL Transmission Format (.gltf,.glb)|*.gltf;*.glb";
            dialog.Title = "Add GL Transmission Format File";
        }

        private void setPVGFilter(OpenFileDialog dialog)
        {
            dialog.Filter = "ZenteVel Vector Graphics Format (.pvg)|*.pvg;";
            dialog.Title = "Add ZenteVel Vector Graphics Format File";
        }

        private void setPRFFilter(OpenFileDialog dialog)
        {
            dialog.Filter = "ZenteVel Revit Plugin Format (.prf,.pxf)|*.prf;*.pxf;";
            dialog.Title = "Add ZenteVel Revit Plugin Format File";
        }

        private void OnAddModelButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "ZenteVel Revit Plugin Format|*.prf;*.pxf;";
            dialog.Title = "Add ZenteVel File";

            // Only the path root is tested for existence. A remembered folder on a present drive
            // is therefore passed on even if that folder itself no longer exists.
            if ((m_InitialDirectory != null) && Directory.Exists(Path.GetPathRoot(m_InitialDirectory)))
            {
                dialog.InitialDirectory = m_InitialDirectory;
            }

            var result = dialog.ShowDialog();
            if (result == true)
            {
                String filePath = dialog.FileName;

                // The type is chosen by substring tests on the lowercased extension. For example,
                // "C:\m\A.PXF" gives ".pxf", which matches the second branch and yields Prf.
                // Anything not matching pvg, prf or pxf falls through to GlTF.
                String extension = Path.GetExtension(filePath).ToLowerInvariant();
                FileTypeEnum fileType = FileTypeEnum.Pvg;
                if (extension.Contains("pvg"))
                {
                    fileType = FileTypeEnum.Pvg;
                }
                else if (extension.Contains("prf") || extension.Contains("pxf"))
                {
                    fileType = FileTypeEnum.Prf;
                }
                else
                {
                    fileType = FileTypeEnum.GlTF;
                }

                // Uses an exact path match, so a file already in the list is not added twice, but
                // it still gets the current positioning below.
                CoordinationModelWrapper coordinationModelWrapper = m_CoordinationModelWrapperList.GetModel(filePath);
                if (coordinationModelWrapper == null)
                {
                    CoordinationModel coordinationModel = new CoordinationModel(filePath, fileType);
                    LoadedEnum loaded = ZenteVelExternalApp.IsLoaded(filePath);
                    coordinationModelWrapper = new CoordinationModelWrapper(coordinationModel, loaded);
                    m_CoordinationModelWrapperList.Add(coordinationModelWrapper);
                }

                // The wrapper's setter raises PropertyChanged, so the grid row updates for both
                // new and existing entries.
                coordinationModelWrapper.Positioning = Positioning;

                // Remembered as the start folder for the next pick and read back by the host
                // dialog when it saves settings.
                m_InitialDirectory = Path.GetDirectoryName(filePath);
            }
        }

        private void OnRemoveModelButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the click then does nothing.
            CoordinationModelWrapper coordinationModelWrapper = m_dataGrid.SelectedItem as CoordinationModelWrapper;
            if (coordinationModelWrapper != null)
            {
                m_CoordinationModelWrapperList.Remove(coordinationModelWrapper);
            }
        }

        private void OnDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CoordinationModelWrapper coordinationModelWrapper = m_dataGrid.SelectedItem as CoordinationModelWrapper;
            // With no wrapper selected, the remove group is disabled and the name box is emptied,
            // so the remove action cannot run without a target.
            if (coordinationModelWrapper == null)
            {
                removeGroupBox.IsEnabled = false;
                selectedItemTextBox.Text = "";
            }
            else
            {
                removeGroupBox.IsEnabled = true;
                selectedItemTextBox.Text = coordinationModelWrapper.ModelName;
            }
        }
    }
}
