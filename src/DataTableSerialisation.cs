using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Reads and writes a category mapping table as CSV: a header of column names, then one line a
    /// row. Each call closes the stream.
    /// </summary>
    internal class DataTableSerialisation
    {
        private const string REVIT_CATEGORY_COLUMN = "Revit Category";

        private Stream m_Stream;

        internal DataTableSerialisation(Stream stream)
        {
            m_Stream = stream;
        }

        internal void Save(DataTable dataTable)
        {
            using (StreamWriter writer = new StreamWriter(m_Stream))
            {
                List<string> names = new List<string>();
                foreach (DataColumn column in dataTable.Columns)
                {
                    names.Add(column.ColumnName);
                }
                writer.WriteLine(formatLine(names));
                foreach (DataRow row in dataTable.Rows)
                {
                    List<string> values = new List<string>();
                    foreach (object value in row.ItemArray)
                    {
                        values.Add(value.ToString());
                    }
                    writer.WriteLine(formatLine(values));
                }
            }
        }

        /// <summary>
        /// Adds a row for each line of the file.
        /// </summary>
        internal void Load(DataTable dataTable)
        {
            foreach (string[] fields in readLines())
            {
                dataTable.Rows.Add(fields);
            }
        }

        /// <summary>
        /// Sets the Revit Category of the rows whose first three columns match a line of the file.
        /// Rows the file doesn't list keep their category.
        /// </summary>
        internal void Update(DataTable dataTable)
        {
            foreach (string[] fields in readLines())
            {
                if (fields.Length < 4)
                    continue;
                foreach (DataRow row in dataTable.Rows)
                {
                    if (row[0].ToString() == fields[0] && row[1].ToString() == fields[1] && row[2].ToString() == fields[2])
                    {
                        row[REVIT_CATEGORY_COLUMN] = fields[3];
                    }
                }
            }
        }

        /// <summary>
        /// The lines after the header, split into fields; empty lines are skipped.
        /// </summary>
        private List<string[]> readLines()
        {
            List<string[]> lines = new List<string[]>();
            using (StreamReader reader = new StreamReader(m_Stream))
            {
                reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 0)
                        lines.Add(parseLine(line));
                }
            }
            return lines;
        }

        /// <summary>
        /// A field holding a comma or a quote is quoted, with its quotes doubled.
        /// </summary>
        private static string formatLine(IEnumerable<string> fields)
        {
            List<string> formatted = new List<string>();
            foreach (string field in fields)
            {
                formatted.Add(field.Contains(",") || field.Contains("\"") ? "\"" + field.Replace("\"", "\"\"") + "\"" : field);
            }
            return string.Join(",", formatted);
        }

        private static string[] parseLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                        field.Append(line[++i]);
                    else if (c == '"')
                        quoted = false;
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(c);
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
