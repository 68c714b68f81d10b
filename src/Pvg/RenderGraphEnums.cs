/*
 * Defines the enums that classify render-graph node kinds and geometry kinds.
 */
namespace ZenteVel.RevitPlugin.Pvg
{ 
        public enum NodeTypeEnum
        {
            GroupNode,
            GeometryNode,
            RootNode,
            PointCloud,
            Legacy_Renderable_Root
        }

        enum RenderGraphGeometryTypeEnum
        {
            /// <summary>
            /// Each nonzero value below is a distinct single bit (1, 2, 4, 8, 16), so kinds can be
            /// OR-combined.
            /// </summary>
            RenderGraphGeometryType_Unknown = 0,
            RenderGraphGeometryType_Lines = 1,
            RenderGraphGeometryType_Surfaces = 2,
            RenderGraphGeometryType_Points = 4,
            RenderGraphGeometryType_Text = 8,
            RenderGraphGeometryType_Textured_Surfaces = 16
        };
    
}
