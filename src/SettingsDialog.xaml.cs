/*
 * Modal window for editing a category mapping table in a DataGrid, plus a checkbox for showing
 * empty layers. The caller assigns DataTable, which marks three columns read only and binds the
 * grid to the table's default view. The grid then builds its columns through the
 * AutoGeneratingColumn handler, which greys out read-only columns and turns the Revit Category
 * column into a combo box. The export, load, IFC load and reset buttons all change or read that
 * same table, so the grid keeps showing it without being rebound. OK sets DialogResult to true so
 * the caller can read the edited table.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace ZenteVel.RevitPlugin;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// The table being edited; the grid is bound to its DefaultView, so cell edits are written
    /// straight back into it.
    /// </summary>
    private DataTable m_DataTable;
    /// <summary>
    /// Source rows copied back in by the reset button.
    /// </summary>
    private DataTable m_DefaultDataTable;

    public SettingsDialog()
    {
        InitializeComponent();

        // The set of rows is fixed by the table; users can only edit cells.
        categoryMappingDataGrid.CanUserAddRows = false;
        categoryMappingDataGrid.CanUserDeleteRows = false;
        categoryMappingDataGrid.AutoGeneratingColumn += CategoryMappingDataGrid_AutoGeneratingColumn;
    }

    public DataTable DataTable
    {
        set { SetCategoryMapping(value); }
        get { return m_DataTable; }
    }

    public DataTable DefaultDataTable
    {
        set { m_DefaultDataTable = value; }
    }

    public bool ShowEmptyLayers
    {
        set { checkBoxShowEmptyLayers.IsChecked = value; }
        // Reading Value needs IsChecked to be true or false, not null.
        get { return checkBoxShowEmptyLayers.IsChecked.Value; }
    }

    public Document Document { get; internal set; }

    /// <summary>
    /// The table must have columns named IFC Element, IFC Type and Instance; the lookups below fail
    /// on any that are missing.
    /// </summary>
    private void SetCategoryMapping(DataTable dataTable)
    {
        m_DataTable = dataTable;

        // Make the first three columns read only
        m_DataTable.Columns["IFC Element"].ReadOnly = true;
        m_DataTable.Columns["IFC Type"].ReadOnly = true;
        m_DataTable.Columns["Instance"].ReadOnly = true;

        // Binding makes the grid generate its columns, so ReadOnly must already be set here for
        // the generated columns to report IsReadOnly in the handler.
        categoryMappingDataGrid.ItemsSource = dataTable.DefaultView;
    }

    private void CategoryMappingDataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // The grid marks a column read only when its DataColumn is read only, so the three locked
        // columns get a light grey background (238, 238, 238) with black text.
        if (e.Column.IsReadOnly)
        {
            // Apply style to read only columns
            e.Column.CellStyle = new Style(typeof(DataGridCell));
            e.Column.CellStyle.Setters.Add(new Setter(BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(238, 238, 238))));
            e.Column.CellStyle.Setters.Add(new Setter(ForegroundProperty,
                new SolidColorBrush(Color.FromRgb(0, 0, 0))));
        }

        if (e.PropertyName == "IFC Element")
        {
            e.Column.MinWidth = 180;
            return;
        }

        if (e.PropertyName == "IFC Type")
        {
            e.Column.MinWidth = 210;
            return;
        }

        if (e.PropertyName == "Instance")
        {
            e.Column.MinWidth = 260;
            return;
        }

        // Values are picked from BuiltInCategoryMapper's category list, and the chosen value is
        // written back to the row's Revit Category field.
        if (e.PropertyName == "Revit Category")
        {
            // Replace the default auto-generated column with a combo box column listing the Revit category names
            DataGridComboBoxColumn categoryNameColumn = new DataGridComboBoxColumn();
            categoryNameColumn.Header = "Revit Category";
            categoryNameColumn.ItemsSource = BuiltInCategoryMapper.Instance.RevitCategories;
            categoryNameColumn.SelectedValueBinding = new System.Windows.Data.Binding("Revit Category");
            categoryNameColumn.MinWidth = 175;
            e.Column = categoryNameColumn;
            return;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Lets the code that opened the dialog with ShowDialog know the user confirmed.
        DialogResult = true;
        Close();
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing has been bound yet, so there is nothing to export.
        if (null == m_DataTable)
            return;

        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.Filter = "Comma Separated Values (.csv)|*.csv;";
        saveFileDialog.Title = "Export Category Mappings";
        saveFileDialog.FileName = "zenteVelToRevitCategoryMappings.csv";
        // ShowDialog returns a nullable bool; only an explicit true continues.
        bool? result = saveFileDialog.ShowDialog();
        if (result == true)
        {
            string filename = saveFileDialog.FileName;
            FileStream stream;
            try
            {
                // Create truncates an existing file. An open failure is reported and nothing is
                // written.
                stream = new FileStream(filename, FileMode.Create);
            }
            catch (System.Exception exception)
            {
                MessageBox.Show(exception.Message, "Export Category Mappings");
                stream = null;
            }

            if (stream != null)
            {
                DataTableSerialisation serialisation = new DataTableSerialisation(stream);
                serialisation.Save(m_DataTable);
            }
        }
    }

    private void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "Comma Separated Values (.csv)|*.csv;";
        openFileDialog.Title = "Load Category Mappings";
        bool? result = openFileDialog.ShowDialog();
        if (result == true)
        {
            string filename = openFileDialog.FileName;
            FileStream stream;
            try
            {
                // FileShare.ReadWrite allows opening a file that another process still has open
                // for writing.
                stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (System.Exception)
            {
                // A file that cannot be opened is skipped without a message, unlike export.
                stream = null;
            }

            if (stream != null)
            {
                DataTableSerialisation serialisation = new DataTableSerialisation(stream);
                // The existing table is updated rather than replaced, so the grid stays bound to
                // the same view.
                serialisation.Update(m_DataTable);
            }
        }
    }

    private void LoadIfcButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "Text File (.txt)|*.txt;";
        openFileDialog.Title = "Load Revit IFC Class Mapping File";
        bool? result = openFileDialog.ShowDialog();
        if (result == true)
        {
            string filename = openFileDialog.FileName;
            FileStream stream;
            try
            {
                stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (System.Exception)
            {
                stream = null;
            }

            if (stream != null)
            {
                RevitIFCMappingSerialisation serialisation = new RevitIFCMappingSerialisation(stream);
                // Same as the CSV load, except the source is a Revit IFC class mapping text file.
                serialisation.Update(m_DataTable);
            }
        }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Clear removes rows but keeps the columns and their ReadOnly flags; Merge then copies in
        // the default rows.
        m_DataTable.Clear();
        m_DataTable.Merge(m_DefaultDataTable);
    }

    private void helpButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the Document that the creator of the dialog assigned.
        ZenteVelExternalApp.ShowSettingsHelp(Document);
    }
}
