using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Writes the selected coordination model's transform to a CSV file.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportTransformCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            DirectShape boundingBox = ResetTransformCommand.GetSelectedBoundingBoxes(uiDocument)[0];
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Comma Separated Values (.csv)|*.csv;";
            saveFileDialog.Title = "Export Transform";
            saveFileDialog.FileName = boundingBox.Name + ".csv";
            bool? result = saveFileDialog.ShowDialog();
            if (result != true)
                return Result.Cancelled;

            ZenteVelExternalApp.ExportBoundingBoxTransform(uiDocument.Document, boundingBox, saveFileDialog.FileName);
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return applicationData.ActiveUIDocument != null && ResetTransformCommand.GetSelectedBoundingBoxes(applicationData.ActiveUIDocument).Count > 0;
        }
    }
}
