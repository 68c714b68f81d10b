/*
 * Holds a scene graph read from a file by a path, with version strings and bounding corners stored
 * as plain fields. The constructor gives the graph to a RevitPluginSerialisation and keeps its
 * error code. The outline comes from the stored corners, not from the nodes. Dispose hands off to
 * each top-level child, whose own Dispose goes down the tree.
 */
using System;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin.Prf
{
    internal class PrfRenderGraph : RenderGraph
    {
        // Member variables
        RevitPluginSerialisation.SerialisationErrorEnum m_SerialisationError;
        /// <summary>
        /// Each version string reads "unknown" until its setter is called.
        /// </summary>
        string m_ZenteVelVersion = "unknown";
        string m_PrfFileVersion = "unknown";
        string m_SoftwareVersion = "unknown";

        /// <summary>
        /// Both corners start at the origin, so the outline is a single point until the bounds are
        /// set.
        /// </summary>
        Autodesk.Revit.DB.XYZ m_LowerBounds = new Autodesk.Revit.DB.XYZ();
        Autodesk.Revit.DB.XYZ m_UpperBounds = new Autodesk.Revit.DB.XYZ();

        // Construction
        internal PrfRenderGraph(string filePath) : base(filePath)
        {
            // The base constructor has already run, so the serialiser receives an initialised
            // graph.
            RevitPluginSerialisation revitPluginSerialisation = new RevitPluginSerialisation(this);
            m_SerialisationError = revitPluginSerialisation.SerialisationError;
        }

        // Access
        internal RevitPluginSerialisation.SerialisationErrorEnum SerialisationError
        { get { return m_SerialisationError; } }

        internal string ZenteVelVersion
        {
            get { return m_ZenteVelVersion; }
            set { m_ZenteVelVersion = value; }
        }
        
        internal string FileVersion
        {
            get { return m_PrfFileVersion; }
            set { m_PrfFileVersion = value; }
        }

        internal string SoftwareVersion
        {
            get { return m_SoftwareVersion; }
            set { m_SoftwareVersion = value; }
        }

        public XYZ LowerBounds
        {
            get { return m_LowerBounds; }
            set {m_LowerBounds = value;}
        }

        public XYZ UpperBounds
        {
            get { return m_UpperBounds; }
            set {m_UpperBounds= value;}
        }


        protected override Outline CalculateAccumulatedOutLine()
        {
            return new Outline(m_LowerBounds, m_UpperBounds);
        }


        public override void Dispose()
        {


            // Only the direct children of SceneRoot are disposed here. The cast throws
            // InvalidCastException if a child does not implement IDisposable.
            foreach (RenderGraphNode node in SceneRoot.Children)
            {
                ((IDisposable)node).Dispose();

            }

         }

    }
}
