using System.Data;
using System.IO;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Reads Revit's IFC class mapping text file: tab-separated category, subcategory, IFC class
    /// name and IFC type, with comment lines starting with #. The stream is closed after reading.
    /// </summary>
    internal class RevitIFCMappingSerialisation
    {
        private const string IFC_PREFIX = "Ifc";

        private Stream m_Stream;

        internal RevitIFCMappingSerialisation(Stream stream)
        {
            m_Stream = stream;
        }

        /// <summary>
        /// A row takes the file's category when its IFC Element is the file's IFC class, with or
        /// without the Ifc prefix, and the category is one the plug-in offers.
        /// </summary>
        internal void Update(DataTable dataTable)
        {
            using (StreamReader reader = new StreamReader(m_Stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("#"))
                        continue;
                    string[] fields = line.Split('\t');
                    if (fields.Length < 3)
                        continue;
                    string revitCategory = fields[0].Trim();
                    string ifcClass = fields[2].Trim();
                    if (!BuiltInCategoryMapper.Instance.RevitCategories.Contains(revitCategory))
                        continue;
                    string ifcElement = ifcClass.StartsWith(IFC_PREFIX) ? ifcClass.Substring(IFC_PREFIX.Length) : ifcClass;
                    foreach (DataRow row in dataTable.Rows)
                    {
                        string rowElement = row["IFC Element"].ToString();
                        if (rowElement == ifcClass || rowElement == ifcElement)
                            row["Revit Category"] = revitCategory;
                    }
                }
            }
        }
    }
}
