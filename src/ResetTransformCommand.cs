using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Puts each selected coordination model back where it was imported.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ResetTransformCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            foreach (DirectShape boundingBox in GetSelectedBoundingBoxes(uiDocument))
            {
                ZenteVelExternalApp.ResetBoundingBoxTransform(uiDocument.Document, boundingBox);
            }
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return applicationData.ActiveUIDocument != null && GetSelectedBoundingBoxes(applicationData.ActiveUIDocument).Count > 0;
        }

        /// <summary>
        /// The ZenteVel bounding boxes among the selected elements, in selection order.
        /// </summary>
        internal static List<DirectShape> GetSelectedBoundingBoxes(UIDocument uiDocument)
        {
            List<DirectShape> boundingBoxes = new List<DirectShape>();
            foreach (ElementId id in uiDocument.Selection.GetElementIds())
            {
                DirectShape directShape = uiDocument.Document.GetElement(id) as DirectShape;
                if (ZenteVelExternalApp.IsZenteVelBoundingBox(directShape))
                    boundingBoxes.Add(directShape);
            }
            return boundingBoxes;
        }
    }
}
