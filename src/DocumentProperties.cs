using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
    /// <summary>
    /// How a server places its model in one document.
    /// </summary>
    internal class DocumentProperties
    {
        private PositioningEnum m_Positioning;
        private XYZ m_LowerBound;
        private XYZ m_UpperBound;
        // GetFullTransform multiplies by it, so it starts as the identity.
        private Transform m_UserTransform = Transform.Identity;

        internal PositioningEnum Positioning
        {
            get { return m_Positioning; }
            set { m_Positioning = value; }
        }

        internal XYZ LowerBound
        {
            get { return m_LowerBound; }
            set { m_LowerBound = value; }
        }

        internal XYZ UpperBound
        {
            get { return m_UpperBound; }
            set { m_UpperBound = value; }
        }

        internal Transform UserTransform
        {
            get { return m_UserTransform; }
            set { m_UserTransform = value; }
        }
    }
}
