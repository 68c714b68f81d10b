using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// Stores the layer visibility of each queued render graph in the active document's bounding
    /// boxes, which needs a transaction and so runs as an external event.
    /// </summary>
    internal class PersistNodeVisibilityEventHandler : IExternalEventHandler
    {
        private List<IRenderGraph> m_RenderGraphs = new List<IRenderGraph>();

        /// <summary>
        /// Returns false when the graph is already queued, so the caller raises the event once.
        /// </summary>
        internal bool AddJobToQueue(IRenderGraph renderGraph)
        {
            if (m_RenderGraphs.Contains(renderGraph))
                return false;
            m_RenderGraphs.Add(renderGraph);
            return true;
        }

        public void Execute(UIApplication application)
        {
            UIDocument uiDocument = application.ActiveUIDocument;
            if (uiDocument != null)
            {
                foreach (IRenderGraph renderGraph in m_RenderGraphs)
                {
                    ZenteVelExternalApp.PersistNodeVisibility(uiDocument.Document, renderGraph);
                }
            }
            m_RenderGraphs.Clear();
        }

        public string GetName()
        {
            return "ZenteVel Persist Node Visibility";
        }
    }
}
