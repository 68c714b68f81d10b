using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// The DirectContext3D servers draw only when a view is redrawn, so this redraws the open views.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RefreshViewCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            commandData.Application.ActiveUIDocument.UpdateAllOpenViews();
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return applicationData.ActiveUIDocument != null;
        }
    }
}
