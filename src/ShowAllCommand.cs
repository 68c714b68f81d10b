using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZenteVel.RevitPlugin
{
    [Transaction(TransactionMode.Manual)]
    public class ShowAllCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ZenteVelExternalApp.ShowAll(commandData.Application.ActiveUIDocument.Document);
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDocument = applicationData.ActiveUIDocument;
            return uiDocument != null && ZenteVelExternalApp.HasCoordinationModelSet(uiDocument.Document);
        }
    }
}
