using System;
using System.Data;
using System.IO;
using System.Reflection;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// The IFC to Revit category mapping. The defaults ship in the assembly; the user's table is kept
    /// as CSV in the product's app-data folder and read back over the defaults.
    /// </summary>
    internal class CategoryManager
    {
        private const string DEFAULT_MAPPING_RESOURCE = "ZenteVel.RevitPlugin.Resources.CategoryMapping.csv";
        private const string MAPPING_FILE_NAME = "CategoryMapping.csv";
        private const string GENERIC_MODELS = "Generic Models";

        private static readonly Lazy<CategoryManager> lazy =
            new Lazy<CategoryManager>(() => new CategoryManager());

        public static CategoryManager Instance
        {
            get { return lazy.Value; }
        }

        private DataTable m_DefaultDataTable;
        private DataTable m_DataTable;

        private CategoryManager()
        {
            m_DefaultDataTable = new DataTable("CategoryMapping");
            foreach (string column in new[] { "IFC Element", "IFC Type", "Instance", "Revit Category" })
            {
                m_DefaultDataTable.Columns.Add(column, typeof(string));
            }
            new DataTableSerialisation(Assembly.GetExecutingAssembly().GetManifestResourceStream(DEFAULT_MAPPING_RESOURCE)).Load(m_DefaultDataTable);

            m_DataTable = m_DefaultDataTable.Copy();
            string mappingFilePath = getMappingFilePath();
            if (File.Exists(mappingFilePath))
            {
                new DataTableSerialisation(File.OpenRead(mappingFilePath)).Update(m_DataTable);
            }
        }

        /// <summary>
        /// A copy, so edits reach the mapping only through SetDataTable.
        /// </summary>
        internal DataTable DataTable
        {
            get { return m_DataTable.Copy(); }
        }

        internal DataTable DefaultDataTable
        {
            get { return m_DefaultDataTable.Copy(); }
        }

        internal void SetDataTable(DataTable dataTable)
        {
            m_DataTable = dataTable.Copy();
            new DataTableSerialisation(new FileStream(getMappingFilePath(), FileMode.Create)).Save(m_DataTable);
        }

        /// <summary>
        /// The most specific row wins: element, type and instance; then element and type with no
        /// instance; then element alone. Without one, the layer is a Generic Model.
        /// </summary>
        internal string GetMapping(string element, string type, string instance)
        {
            return findCategory(element, type, instance) ?? findCategory(element, type, "") ?? findCategory(element, "", "") ?? GENERIC_MODELS;
        }

        private string findCategory(string element, string type, string instance)
        {
            foreach (DataRow row in m_DataTable.Rows)
            {
                if (row["IFC Element"].ToString() == (element ?? "") && row["IFC Type"].ToString() == (type ?? "") && row["Instance"].ToString() == (instance ?? ""))
                    return row["Revit Category"].ToString();
            }
            return null;
        }

        private static string getMappingFilePath()
        {
            return Path.Combine(AppDataUtil.Instance.GetOrCreateProductAppDataDirectory(), MAPPING_FILE_NAME);
        }
    }
}
