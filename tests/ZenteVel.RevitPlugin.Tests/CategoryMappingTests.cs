/*
 * Checks the CategoryManager singleton, which maps an IFC element, with two optional narrower
 * keys, to a Revit category. It also checks the serialisers that store that table or update it
 * from a saved table or a Revit IFC mapping file. The tests change the shared singleton, so
 * Dispose puts the default table back after each one.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZenteVel.RevitPlugin.Tests
{
    public class CategoryMappingTests : IDisposable
    {
        public void Dispose() => CategoryManager.Instance.SetDataTable(CategoryManager.Instance.DefaultDataTable);

        /// <summary>
        /// Finds the first row whose "IFC Element" equals the name and returns its "Revit
        /// Category"; it throws if there is no such row.
        /// </summary>
        private static string category(DataTable dataTable, string element) => dataTable.Rows.Cast<DataRow>().First(row => (string)row["IFC Element"] == element)["Revit Category"].ToString();

        [Fact]
        public void GetMapping_TakesTheMostSpecificRow_ElseGenericModels()
        {
            DataTable dataTable = CategoryManager.Instance.DataTable;
            // The first value is the IFC element and the last the Revit category; the middle two
            // are matched against GetMapping's second and third arguments.
            dataTable.Rows.Add("Wall", "WallType", "Basic 200", "Curtain Panels");
            dataTable.Rows.Add("Wall", "WallType", "", "Columns");
            CategoryManager.Instance.SetDataTable(dataTable);

            // An exact match on all three keys wins over the row with an empty third key; "Basic
            // 300" only matches that looser row and gives Columns.
            Assert.Equal("Curtain Panels", CategoryManager.Instance.GetMapping("Wall", "WallType", "Basic 200"));
            Assert.Equal("Columns", CategoryManager.Instance.GetMapping("Wall", "WallType", "Basic 300"));
            Assert.Equal("Walls", CategoryManager.Instance.GetMapping("Wall", null, null));
            // An element with no row gives Generic Models, whatever the other keys are.
            Assert.Equal("Generic Models", CategoryManager.Instance.GetMapping("Proxy", "WallType", "Basic 200"));
        }

        [Fact]
        public void StoredMapping_IsWhatAFreshReadGivesBack()
        {
            DataTable dataTable = CategoryManager.Instance.DataTable;
            dataTable.Rows[0]["Revit Category"] = "Mass";
            CategoryManager.Instance.SetDataTable(dataTable);

            // The constructor is not public, so a second instance is made by reflection to prove
            // the change was stored and is read back.
            CategoryManager fresh = (CategoryManager)Activator.CreateInstance(typeof(CategoryManager), true);

            Assert.Equal("Mass", fresh.DataTable.Rows[0]["Revit Category"]);
            Assert.Equal(category(fresh.DefaultDataTable, "Wall"), category(fresh.DataTable, "Wall"));
        }

        [Fact]
        public void SaveThenUpdate_SetsListedRowsAndKeepsTheOthers()
        {
            DataTable dataTable = CategoryManager.Instance.DefaultDataTable;
            DataTable saved = dataTable.Copy();
            // The saved table adds a row, changes Door and drops the Wall row entirely.
            saved.Rows.Add("Wall, curved", "", "", "Mass");
            saved.Rows.Cast<DataRow>().First(row => (string)row["IFC Element"] == "Door")["Revit Category"] = "Windows";
            saved.Rows.Remove(saved.Rows.Cast<DataRow>().First(row => (string)row["IFC Element"] == "Wall"));
            dataTable.Rows.Add("Wall, curved", "", "", "Walls");
            dataTable.Rows.Cast<DataRow>().First(row => (string)row["IFC Element"] == "Wall")["Revit Category"] = "Columns";
            MemoryStream stream = new MemoryStream();

            new DataTableSerialisation(stream).Save(saved);
            new DataTableSerialisation(new MemoryStream(stream.ToArray())).Update(dataTable);

            // Door and the added row take the saved values; Wall keeps Columns because the saved
            // table has no Wall row to overwrite it with.
            Assert.Equal(("Windows", "Mass", "Columns"), (category(dataTable, "Door"), category(dataTable, "Wall, curved"), category(dataTable, "Wall")));
        }

        [Fact]
        public void IfcMapping_UpdatesMatchingRows_SkipsCommentsAndCategoriesNotOffered()
        {
            DataTable dataTable = CategoryManager.Instance.DefaultDataTable;
            // Tab-separated lines hold category, an empty field, IFC class and an optional type;
            // "Beam" appears without the Ifc prefix.
            string file = "# Revit IFC class mapping\n#Doors\t\tIfcWindow\t\nFloors\t\tIfcRoof\t\nColumns\t\tBeam\tBEAM\nFurniture\t\tIfcDoor\t\nWidgets\t\tIfcWall\t\n";

            new RevitIFCMappingSerialisation(new MemoryStream(Encoding.UTF8.GetBytes(file))).Update(dataTable);

            // The commented "#Doors" line leaves Window at Windows, and Widgets is not an offered
            // category, so Wall keeps Walls.
            Assert.Equal(("Floors", "Columns", "Furniture", "Windows", "Walls"), (category(dataTable, "Roof"), category(dataTable, "Beam"), category(dataTable, "Door"), category(dataTable, "Window"), category(dataTable, "Wall")));
        }
    }
}
