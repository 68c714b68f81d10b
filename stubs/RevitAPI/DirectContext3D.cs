// Stand-in for the Revit API (RevitAPI.dll): the external service registry and DirectContext3D. Buffers
// hold real memory; DrawContext records what is flushed instead of drawing it. Only the members the
// plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId DirectContext3DService = new ExternalServiceId(new Guid("D5F31E3B-3B0B-4E8C-9D3C-2B0B7E1F9B3A"));
        }
    }

    public interface IExternalServer
    {
        string GetDescription();
        string GetName();
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetVendorId();
    }

    public class MultiServerService
    {
        private readonly Dictionary<Guid, IExternalServer> m_Servers = new Dictionary<Guid, IExternalServer>();
        private List<Guid> m_ActiveServerIds = new List<Guid>();

        internal MultiServerService() { }

        public void AddServer(IExternalServer server)
        {
            m_Servers.Add(server.GetServerId(), server);
        }

        public void RemoveServer(Guid serverId)
        {
            if (!m_Servers.Remove(serverId))
                throw new Exceptions.ArgumentException("The server is not registered.");
            m_ActiveServerIds.Remove(serverId);
        }

        public IExternalServer GetServer(Guid serverId) => m_Servers.TryGetValue(serverId, out IExternalServer server) ? server : null;

        public IList<Guid> GetActiveServerIds() => new List<Guid>(m_ActiveServerIds);

        public void SetActiveServers(IList<Guid> serverIds)
        {
            foreach (Guid id in serverIds)
            {
                if (!m_Servers.ContainsKey(id))
                    throw new Exceptions.ArgumentException("The server is not registered.");
            }
            m_ActiveServerIds = new List<Guid>(serverIds);
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly MultiServerService s_DirectContext3DService = new MultiServerService();

        public static MultiServerService GetService(ExternalServiceId serviceId) => serviceId == ExternalServices.BuiltInExternalServices.DirectContext3DService ? s_DirectContext3DService : null;
    }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : IExternalServer
    {
        bool CanExecute(View dBView);
        string GetApplicationId();
        Outline GetBoundingBox(View dBView);
        string GetSourceId();
        void RenderScene(View dBView, DisplayStyle displayStyle);
        bool UseInTransparentPass(View dBView);
        bool UsesHandles();
    }

    [Flags]
    public enum VertexFormatBits
    {
        Position = 1,
        Normal = 2,
        PositionNormal = 3,
        Colored = 4,
        PositionColored = 5,
        PositionNormalColored = 7
    }

    public enum PrimitiveType
    {
        TriangleList,
        LineList,
        PointList
    }

    public class VertexFormat
    {
        public VertexFormat(VertexFormatBits bits)
        {
            Bits = bits;
        }

        internal VertexFormatBits Bits { get; }
    }

    public class EffectInstance
    {
        public EffectInstance(VertexFormatBits bits) { }

        public void SetColor(Color color) { }
        public void SetAmbientColor(Color color) { }
        public void SetDiffuseColor(Color color) { }
        public void SetEmissiveColor(Color color) { }
    }

    public class VertexPosition
    {
        public VertexPosition(XYZ position)
        {
            Position = position;
        }

        internal XYZ Position { get; }
        public static int GetSizeInFloats() => 3;
    }

    public class VertexPositionNormal
    {
        public VertexPositionNormal(XYZ position, XYZ normal)
        {
            Position = position;
            Normal = normal;
        }

        internal XYZ Position { get; }
        internal XYZ Normal { get; }
        public static int GetSizeInFloats() => 6;
    }

    public class VertexPositionColored
    {
        public static int GetSizeInFloats() => 4;
    }

    public class VertexPositionNormalColored
    {
        public static int GetSizeInFloats() => 7;
    }

    public class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2)
        {
            Indices = new[] { index0, index1, index2 };
        }

        internal int[] Indices { get; }
        public static int GetSizeInShortInts() => 3;
    }

    public class IndexLine
    {
        public static int GetSizeInShortInts() => 2;
    }

    public class IndexPoint
    {
        public static int GetSizeInShortInts() => 1;
    }

    /// <summary>
    /// Unmanaged memory of a fixed number of elements, written only while mapped.
    /// </summary>
    public abstract class GraphicsBuffer : IDisposable
    {
        private readonly int m_ElementSize;
        private IntPtr m_Memory;
        private int m_MappedElements = -1;

        protected GraphicsBuffer(int elementCount, int elementSize)
        {
            ElementCount = elementCount;
            m_ElementSize = elementSize;
            m_Memory = Marshal.AllocHGlobal(Math.Max(1, elementCount * elementSize));
        }

        internal int ElementCount { get; }

        public void Map(int size)
        {
            if (size > ElementCount)
                throw new Exceptions.ArgumentException("The mapped size exceeds the buffer.");
            m_MappedElements = size;
        }

        public void Unmap()
        {
            m_MappedElements = -1;
        }

        public IntPtr GetMappedHandle()
        {
            if (m_MappedElements < 0)
                throw new Exceptions.InvalidOperationException("The buffer is not mapped.");
            return m_Memory;
        }

        internal IntPtr Memory => m_Memory;

        internal void CheckWrite(int element)
        {
            if (m_MappedElements < 0 || element >= m_MappedElements)
                throw new Exceptions.InvalidOperationException("Write outside the mapped buffer.");
        }

        public void Dispose()
        {
            if (m_Memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_Memory);
                m_Memory = IntPtr.Zero;
            }
        }
    }

    public class VertexBuffer : GraphicsBuffer
    {
        public VertexBuffer(int sizeInFloats) : base(sizeInFloats, sizeof(float)) { }

        public VertexStreamPosition GetVertexStreamPosition() => new VertexStreamPosition(this);
        public VertexStreamPositionNormal GetVertexStreamPositionNormal() => new VertexStreamPositionNormal(this);

        internal float ReadFloat(int index)
        {
            if (index < 0 || index >= ElementCount)
                throw new Exceptions.ArgumentException("Read outside the vertex buffer.");
            return BitConverter.Int32BitsToSingle(Marshal.ReadInt32(Memory, index * sizeof(float)));
        }

        internal void WriteFloats(ref int position, params double[] values)
        {
            foreach (double value in values)
            {
                CheckWrite(position);
                Marshal.WriteInt32(Memory, position * sizeof(float), BitConverter.SingleToInt32Bits((float)value));
                position++;
            }
        }
    }

    public class IndexBuffer : GraphicsBuffer
    {
        public IndexBuffer(int sizeInShortInts) : base(sizeInShortInts, sizeof(short)) { }

        public IndexStreamTriangle GetIndexStreamTriangle() => new IndexStreamTriangle(this);

        internal int ReadIndex(int index)
        {
            if (index < 0 || index >= ElementCount)
                throw new Exceptions.ArgumentException("Read outside the index buffer.");
            return (ushort)Marshal.ReadInt16(Memory, index * sizeof(short));
        }

        internal void WriteIndex(int position, int value)
        {
            CheckWrite(position);
            Marshal.WriteInt16(Memory, position * sizeof(short), (short)(ushort)value);
        }
    }

    public class VertexStreamPosition
    {
        private readonly VertexBuffer m_Buffer;
        private int m_Position;

        internal VertexStreamPosition(VertexBuffer buffer)
        {
            m_Buffer = buffer;
        }

        public void AddVertex(VertexPosition vertex) => m_Buffer.WriteFloats(ref m_Position, vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
    }

    public class VertexStreamPositionNormal
    {
        private readonly VertexBuffer m_Buffer;
        private int m_Position;

        internal VertexStreamPositionNormal(VertexBuffer buffer)
        {
            m_Buffer = buffer;
        }

        public void AddVertex(VertexPositionNormal vertex) => m_Buffer.WriteFloats(ref m_Position, vertex.Position.X, vertex.Position.Y, vertex.Position.Z, vertex.Normal.X, vertex.Normal.Y, vertex.Normal.Z);
    }

    public class IndexStreamTriangle
    {
        private readonly IndexBuffer m_Buffer;
        private int m_Position;

        internal IndexStreamTriangle(IndexBuffer buffer)
        {
            m_Buffer = buffer;
        }

        public void AddTriangle(IndexTriangle triangle)
        {
            foreach (int index in triangle.Indices)
                m_Buffer.WriteIndex(m_Position++, index);
        }
    }

    /// <summary>
    /// One FlushBuffer call as the host received it: the world transform in force and the triangles'
    /// vertex positions (three a triangle) read from the buffers through the index buffer.
    /// </summary>
    public class DrawnBuffer
    {
        internal DrawnBuffer(Transform worldTransform, IList<XYZ> vertices)
        {
            WorldTransform = worldTransform;
            Vertices = vertices;
        }

        public Transform WorldTransform { get; }
        public IList<XYZ> Vertices { get; }
    }

    public static class DrawContext
    {
        private static Transform s_WorldTransform = Transform.Identity;
        private static List<DrawnBuffer> s_Drawn = new List<DrawnBuffer>();

        public static void SetWorldTransform(Transform transform)
        {
            s_WorldTransform = transform;
        }

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount, VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            if (primitiveType != PrimitiveType.TriangleList)
                throw new Exceptions.ArgumentException("Only triangle lists are drawn by this stand-in.");
            int stride = (vertexFormat.Bits & VertexFormatBits.Normal) != 0 ? 6 : 3;
            List<XYZ> vertices = new List<XYZ>();
            for (int i = start; i < start + 3 * primitiveCount; i++)
            {
                if (i >= indexCount)
                    throw new Exceptions.ArgumentException("The primitives run past the index count.");
                int vertex = indexBuffer.ReadIndex(i);
                if (vertex >= vertexCount)
                    throw new Exceptions.ArgumentException("An index runs past the vertex count.");
                vertices.Add(new XYZ(vertexBuffer.ReadFloat(vertex * stride), vertexBuffer.ReadFloat(vertex * stride + 1), vertexBuffer.ReadFloat(vertex * stride + 2)));
            }
            s_Drawn.Add(new DrawnBuffer(s_WorldTransform, vertices));
        }

        /// <summary>
        /// The host's draw of one view: resets the world transform, lets the server render, and
        /// returns what it flushed.
        /// </summary>
        public static IList<DrawnBuffer> Draw(IDirectContext3DServer server, View view, DisplayStyle displayStyle)
        {
            s_WorldTransform = Transform.Identity;
            s_Drawn = new List<DrawnBuffer>();
            if (server.CanExecute(view))
                server.RenderScene(view, displayStyle);
            return s_Drawn;
        }
    }
}
