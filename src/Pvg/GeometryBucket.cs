/*
 * Groups the raw byte arrays of one batch of geometry (vertices, normals and their two index
 * arrays) with a traits key, a scene offset and a texture set, and collects such buckets in a
 * dictionary keyed by traits. The collection keeps the scene offset of the last bucket added and
 * can look up the first bucket whose traits contain surfaces.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin.Pvg;

internal class GeometryBucket
{
    private GeometryTraits m_GeometryTraits;
    private XYZ m_SceneOffset;
    private byte[] m_RawVertices;
    private byte[] m_RawNormals;
    private byte[] m_RawVertexIndices;
    private byte[] m_RawNormalIndices;
    private GlobalTextureSet m_GlobalTextureSet;

    public GeometryBucket()
    {
    }

    internal GeometryTraits Traits
    {
        get { return m_GeometryTraits; }
        set { m_GeometryTraits = value; }
    }

    internal XYZ SceneOffset
    {
        get { return m_SceneOffset; }
        set { m_SceneOffset = value; }
    }

    internal byte[] Vertices
    {
        get { return m_RawVertices; }
        set { m_RawVertices = value; }
    }

    internal byte[] Normals
    {
        get { return m_RawNormals; }
        set { m_RawNormals = value; }
    }

    internal byte[] VertexIndices
    {
        get { return m_RawVertexIndices; }
        set { m_RawVertexIndices = value; }
    }

    internal byte[] NormalIndices
    {
        get { return m_RawNormalIndices; }
        set { m_RawNormalIndices = value; }
    }

    internal GlobalTextureSet GlobalTextureSet
    {
        get { return m_GlobalTextureSet; }
        set { m_GlobalTextureSet = value; }
    }
}

internal class GeometryBucketCollection
{
    /// <summary>
    /// Keyed by the bucket's own Traits, so Dictionary.Add throws ArgumentException if two buckets
    /// with equal traits are added.
    /// </summary>
    private Dictionary<GeometryTraits, GeometryBucket> m_GeometryBuckets = new Dictionary<GeometryTraits, GeometryBucket>();
    /// <summary>
    /// Stays a zero vector until the first bucket is added.
    /// </summary>
    private XYZ m_SceneOffset = new XYZ();

    internal GeometryBucketCollection()
    {
    }

    internal XYZ SceneOffset
    {
        get { return m_SceneOffset; }
    }

    internal void AddGeometryBucket(GeometryBucket geometryBucket)
    {
        // Each added bucket overwrites the offset, so the collection reports the offset of
        // whichever bucket was added last.
        m_SceneOffset = geometryBucket.SceneOffset;
        m_GeometryBuckets.Add(geometryBucket.Traits, geometryBucket);
    }

    /// <summary>
    /// Returns the first bucket, in dictionary enumeration order, whose traits report
    /// containsSurfaces, or null if none does or the collection is empty.
    /// </summary>
    internal GeometryBucket GetSurfaceGeometry()
    {
        foreach (KeyValuePair<GeometryTraits, GeometryBucket> pair in m_GeometryBuckets)
        {
            if (pair.Key.containsSurfaces())
                return pair.Value;
        }

        return null;
    }
}
