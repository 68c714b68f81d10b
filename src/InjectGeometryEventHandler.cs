using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Adds a layer's objects to a document as DirectShapes in the layer's Revit category, directly
    /// or as a queued job that runs when its external event does.
    /// </summary>
    internal class InjectGeometryEventHandler : IExternalEventHandler
    {
        private List<(Document Document, PrfBuildingElementNode BuildingElementNode, string RevitCategory, Transform Transform)> m_Jobs = new List<(Document, PrfBuildingElementNode, string, Transform)>();

        internal void AddJobToQueue(Document document, PrfBuildingElementNode buildingElementNode, string revitCategory, Transform transform)
        {
            m_Jobs.Add((document, buildingElementNode, revitCategory, transform));
        }

        /// <summary>
        /// One DirectShape per object of the layer, all in one transaction, so a layer that fails to
        /// read or build adds nothing.
        /// </summary>
        internal void AddLayerGeometryToDocument(Document document, PrfBuildingElementNode buildingElementNode, string revitCategory, Transform transform)
        {
            BuiltInCategory builtInCategory;
            if (!BuiltInCategoryMapper.Instance.TryGetBuiltInCategory(revitCategory, out builtInCategory))
                builtInCategory = BuiltInCategory.OST_GenericModel;
            ElementId categoryId = document.Settings.Categories.get_Item(builtInCategory).Id;

            using (Transaction transaction = new Transaction(document, "AddLayerGeometryToDocument"))
            {
                transaction.Start();
                try
                {
                    IList<RevitSurface> revitSurfaces = buildingElementNode.GetRevitSurfaces(new RevitMaterial(ElementId.InvalidElementId), transform);
                    if (revitSurfaces != null)
                    {
                        foreach (RevitSurface revitSurface in revitSurfaces)
                        {
                            DirectShape directShape = DirectShape.CreateElement(document, categoryId);
                            directShape.SetShape(revitSurface.Geometries);
                            directShape.Name = buildingElementNode.Name;
                            directShape.ApplicationId = AssemblyUtil.Instance.Product;
                            directShape.ApplicationDataId = revitSurface.Guid.ToString();
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    transaction.RollBack();
                    TaskDialog.Show("Failed to add layer to document", e.Message);
                }
            }
        }

        public void Execute(UIApplication application)
        {
            var jobs = m_Jobs;
            m_Jobs = new List<(Document, PrfBuildingElementNode, string, Transform)>();
            foreach (var job in jobs)
            {
                AddLayerGeometryToDocument(job.Document, job.BuildingElementNode, job.RevitCategory, job.Transform);
            }
        }

        public string GetName()
        {
            return "ZenteVel Inject Geometry";
        }
    }
}
