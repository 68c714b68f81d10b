using Autodesk.Revit.UI;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Restores the active document's models from its bounding boxes, in Revit's API context.
    /// </summary>
    internal class LoadCoordinationModelsEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication application)
        {
            UIDocument uiDocument = application.ActiveUIDocument;
            if (uiDocument == null)
                return;
            ZenteVelExternalApp.RestoreCoordinationModelSet(uiDocument);
        }

        public string GetName()
        {
            return "ZenteVel Load Coordination Models";
        }
    }
}
