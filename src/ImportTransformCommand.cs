using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Applies a transform read from a CSV file to the selected coordination model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportTransformCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            DirectShape boundingBox = ResetTransformCommand.GetSelectedBoundingBoxes(uiDocument)[0];
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Comma Separated Values (.csv)|*.csv;";
            openFileDialog.Title = "Import Transform";
            bool? result = openFileDialog.ShowDialog();
            if (result != true)
                return Result.Cancelled;

            return ImportTransform(uiDocument.Document, boundingBox, openFileDialog.FileName);
        }

        /// <summary>
        /// A malformed file is reported to the user and leaves the model where it was.
        /// </summary>
        internal static Result ImportTransform(Document document, DirectShape boundingBox, string fileName)
        {
            try
            {
                ZenteVelExternalApp.ImportBoundingBoxTransform(document, boundingBox, fileName);
            }
            catch (FileFormatException e)
            {
                TaskDialog.Show("Import Transform", e.Message);
                return Result.Failed;
            }
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return applicationData.ActiveUIDocument != null && ResetTransformCommand.GetSelectedBoundingBoxes(applicationData.ActiveUIDocument).Count > 0;
        }
    }
}
