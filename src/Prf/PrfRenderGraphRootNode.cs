/*
 * Top node of a hierarchy, created with no parent, holding a file version string.
 */
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin.Prf
{
    internal class PrfRenderGraphRootNode : PrfHierarchyElementNode
    {
        string m_FileVersion;

        /// <summary>
        /// A null parent makes this node the root.
        /// </summary>
        internal PrfRenderGraphRootNode(string id, RevitPluginSerialisation revitPluginSerialisation, string fileVersion)
            : base(null, id, revitPluginSerialisation)
        {
            // Store the file version
            m_FileVersion = fileVersion;
        }
       
        internal string FileVersion
        {
            get { return m_FileVersion; }
        }

        /// <summary>
        /// Raises the visibility event directly rather than passing it upward.
        /// </summary>
        protected override void PropergateNodeVisibilityChange(NodeVisibilityChangedEventArgs args)
        {
            OnNodeVisibilityChanged(args);
        }
    }
}
