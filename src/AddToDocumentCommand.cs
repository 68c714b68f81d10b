using System.Collections.Generic;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Adds the objects of the layers the user ticks to the document, each layer in its mapped
    /// Revit category.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AddToDocumentCommand : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            Document document = uiDocument.Document;
            AddToDocumentDialog addToDocumentDialog = new AddToDocumentDialog();
            WindowInteropHelper helper = new WindowInteropHelper(addToDocumentDialog);
            helper.Owner = uiDocument.Application.MainWindowHandle;
            addToDocumentDialog.SetRenderGraphs(ZenteVelExternalApp.GetRenderGraphs(document), RegistryUtil.Instance.ShowEmptyLayers);
            bool? result = addToDocumentDialog.ShowDialog();
            if (result != true)
                return Result.Cancelled;

            foreach (KeyValuePair<IRenderGraph, List<RenderGraphNodeTreeItem>> pair in addToDocumentDialog.GetSelectedTreeItems())
            {
                foreach (RenderGraphNodeTreeItem treeItem in pair.Value)
                {
                    ZenteVelExternalApp.AddLayerGeometryToDocument(document, pair.Key, (PrfBuildingElementNode)treeItem.RenderGraphNode, treeItem.RevitCategory);
                }
            }
            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            UIDocument uiDocument = applicationData.ActiveUIDocument;
            return uiDocument != null && ZenteVelExternalApp.HasCoordinationModelSet(uiDocument.Document);
        }
    }
}
