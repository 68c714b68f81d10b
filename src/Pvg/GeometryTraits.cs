using System;

namespace ZenteVel.RevitPlugin.Pvg
{
    /// <summary>
    /// The kind of geometry a bucket or set holds. Equal traits are one key in a bucket collection.
    /// </summary>
    internal class GeometryTraits : IEquatable<GeometryTraits>
    {
        private RenderGraphGeometryTypeEnum m_GeometryType;

        internal GeometryTraits(RenderGraphGeometryTypeEnum geometryType)
        {
            m_GeometryType = geometryType;
        }

        internal bool containsSurfaces()
        {
            return (m_GeometryType & (RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Surfaces | RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Textured_Surfaces)) != 0;
        }

        public bool Equals(GeometryTraits other)
        {
            return other != null && other.m_GeometryType == m_GeometryType;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GeometryTraits);
        }

        public override int GetHashCode()
        {
            return m_GeometryType.GetHashCode();
        }
    }
}
