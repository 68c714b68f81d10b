using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace ZenteVel.RevitPlugin.Pvg
{
    /// <summary>
    /// Render graph for one PVG file. The node tree comes from the scene; the surface bucket's indexed
    /// vertices are laid out in index order into blocks of SPLIT_SIZE vertices, so the nodes'
    /// geometry ranges, counted in indices, address them directly.
    /// </summary>
    internal class PvgRenderGraph : RenderGraph
    {
        private const int VECTOR_SIZE = 12;
        private const int INDEX_SIZE = 4;

        private List<IVertexBufferBlock> m_VertexBufferBlocks = new List<IVertexBufferBlock>();
        private RenderGraphSerialisation.SerialisationErrorEnum m_SerialisationError;

        /// <summary>
        /// A file that fails to read keeps what was read; SerialisationError tells why.
        /// </summary>
        internal PvgRenderGraph(string filePath) : base(filePath)
        {
            PvgRenderGraphNode root = new PvgRenderGraphNode(null, m_VertexBufferBlocks);
            root.NodeVisibilityChanged += new NodeVisibityChangedEventHandler(NotifyNodeVisibilityChanged);
            SceneRoot = root;

            RenderGraphSerialisation renderGraphSerialisation = new RenderGraphSerialisation();
            if (renderGraphSerialisation.loadScene(this))
            {
                GeometryBucketCollection geometryBucketCollection = new GeometryBucketCollection();
                if (renderGraphSerialisation.loadGeometryBucketCollection(filePath, geometryBucketCollection))
                {
                    loadVertexBufferBlocks(geometryBucketCollection.GetSurfaceGeometry());
                }
            }
            m_SerialisationError = renderGraphSerialisation.SerialisationError;
        }

        internal List<IVertexBufferBlock> VertexBufferBlocks
        {
            get { return m_VertexBufferBlocks; }
        }

        internal RenderGraphSerialisation.SerialisationErrorEnum SerialisationError
        {
            get { return m_SerialisationError; }
        }

        private static XYZ readVector(byte[] data, uint index)
        {
            int offset = (int)index * VECTOR_SIZE;
            return new XYZ(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data, offset + 4), BitConverter.ToSingle(data, offset + 8));
        }

        private static XYZ minimum(XYZ a, XYZ b)
        {
            return new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        }

        private static XYZ maximum(XYZ a, XYZ b)
        {
            return new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }

        private void loadVertexBufferBlocks(GeometryBucket geometryBucket)
        {
            if (geometryBucket == null)
                return;

            long indexCount = geometryBucket.VertexIndices.Length / INDEX_SIZE;
            // Normals are used only when the bucket gives one for every index.
            bool hasNormals = geometryBucket.NormalIndices != null && geometryBucket.NormalIndices.Length == geometryBucket.VertexIndices.Length;
            for (long blockStart = 0; blockStart < indexCount; blockStart += VertexBufferBlock.SPLIT_SIZE)
            {
                long count = Math.Min(VertexBufferBlock.SPLIT_SIZE, indexCount - blockStart);
                XYZ[] positions = new XYZ[count];
                XYZ[] normals = new XYZ[count];
                XYZ minimumPoint = null, maximumPoint = null;
                for (long i = 0; i < count; i++)
                {
                    int indexOffset = (int)(blockStart + i) * INDEX_SIZE;
                    // Positions are in metres, like the scene offset.
                    XYZ position = readVector(geometryBucket.Vertices, BitConverter.ToUInt32(geometryBucket.VertexIndices, indexOffset)) * ZenteVelDirectContext3DServer.METRES_TO_FEET;
                    positions[i] = position;
                    if (hasNormals)
                        normals[i] = readVector(geometryBucket.Normals, BitConverter.ToUInt32(geometryBucket.NormalIndices, indexOffset));
                    minimumPoint = minimumPoint == null ? position : minimum(minimumPoint, position);
                    maximumPoint = maximumPoint == null ? position : maximum(maximumPoint, position);
                }

                // Full blocks share one index buffer; the shorter final block gets its own.
                IndexBufferProvider indexBufferProvider = count == VertexBufferBlock.SPLIT_SIZE ? SharedIndexBufferProvider.Instance : new SingleIndexBufferProvider(count);
                Outline outline = new Outline(minimumPoint, maximumPoint);
                VertexBufferBlock vertexBlock;
                if (hasNormals)
                {
                    VertexBufferBlockPositionNormal positionNormalBlock = new VertexBufferBlockPositionNormal(count, outline, indexBufferProvider);
                    VertexStreamPositionNormal stream = positionNormalBlock.OpenBuffer();
                    for (long i = 0; i < count; i++)
                        stream.AddVertex(new VertexPositionNormal(positions[i], normals[i]));
                    vertexBlock = positionNormalBlock;
                }
                else
                {
                    VertexBufferBlockPosition positionBlock = new VertexBufferBlockPosition(count, outline, indexBufferProvider);
                    VertexStreamPosition stream = positionBlock.OpenBuffer();
                    for (long i = 0; i < count; i++)
                        stream.AddVertex(new VertexPosition(positions[i]));
                    vertexBlock = positionBlock;
                }
                vertexBlock.CloseBuffer();
                vertexBlock.FinalizeBuffer();
                m_VertexBufferBlocks.Add(vertexBlock);
            }
        }

        protected override Outline CalculateAccumulatedOutLine()
        {
            XYZ minimumPoint = new XYZ(), maximumPoint = new XYZ();
            for (int i = 0; i < m_VertexBufferBlocks.Count; i++)
            {
                Outline outline = m_VertexBufferBlocks[i].Outline;
                minimumPoint = i == 0 ? outline.MinimumPoint : minimum(minimumPoint, outline.MinimumPoint);
                maximumPoint = i == 0 ? outline.MaximumPoint : maximum(maximumPoint, outline.MaximumPoint);
            }
            return new Outline(minimumPoint, maximumPoint);
        }

        public override void Dispose()
        {
            foreach (IVertexBufferBlock vertexBufferBlock in m_VertexBufferBlocks)
            {
                vertexBufferBlock.Dispose();
            }
            m_VertexBufferBlocks.Clear();
        }
    }
}
