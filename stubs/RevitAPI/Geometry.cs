// Stand-in for the Revit API (RevitAPI.dll): geometry values. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero => new XYZ();
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);

        public bool IsAlmostEqualTo(XYZ other, double tolerance) => Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance && Math.Abs(Z - other.Z) <= tolerance;

        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    public class Transform
    {
        public Transform(Transform source)
        {
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
            Origin = source.Origin;
        }

        private Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public static Transform Identity => new Transform(new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1), XYZ.Zero);

        public static Transform CreateTranslation(XYZ offset) => new Transform(new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1), offset);

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        public XYZ OfPoint(XYZ p) => OfVector(p) + Origin;

        /// <summary>
        /// The right operand is applied first.
        /// </summary>
        public Transform Multiply(Transform right) => new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public bool AlmostEqual(Transform other) => BasisX.IsAlmostEqualTo(other.BasisX) && BasisY.IsAlmostEqualTo(other.BasisY) && BasisZ.IsAlmostEqualTo(other.BasisZ) && Origin.IsAlmostEqualTo(other.Origin);
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        /// <summary>
        /// Widens the outline to take in the point.
        /// </summary>
        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Options
    {
    }

    public abstract class GeometryObject
    {
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> m_Objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            m_Objects = new List<GeometryObject>(objects);
        }

        public IEnumerator<GeometryObject> GetEnumerator() => m_Objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => m_Objects.GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        internal GeometryInstance(Transform transform)
        {
            Transform = transform;
        }

        public Transform Transform { get; }
    }

    public class Line : GeometryObject
    {
        private Line(XYZ start)
        {
            Origin = start;
        }

        /// <summary>
        /// The end point is dropped in this stub, so only the start survives as Origin; Revit's
        /// CreateBound keeps both ends and throws when they lie closer together than its
        /// short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start);

        public XYZ Origin { get; }
    }

    /// <summary>
    /// The triangles a tessellated shape was built from, three vertices each.
    /// </summary>
    public class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> vertices)
        {
            Vertices = vertices;
        }

        public IList<XYZ> Vertices { get; }
        /// <summary>
        /// Vertices here holds three entries per triangle, repeats included, so Count / 3 is the
        /// triangle count; a Revit Mesh shares vertices between triangles and reads them through
        /// its triangles instead.
        /// </summary>
        public int NumTriangles => Vertices.Count / 3;
    }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            Vertices = new List<XYZ>(outerLoopVertices);
            MaterialId = materialId;
        }

        internal IList<XYZ> Vertices { get; }
        public ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly IList<GeometryObject> m_Objects;

        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects)
        {
            m_Objects = objects;
        }

        public bool AreObjectsAvailable => m_Objects.Count > 0;

        public IList<GeometryObject> GetGeometricalObjects() => m_Objects;
    }

    public class TessellatedShapeBuilder
    {
        private List<XYZ> m_Vertices;
        private readonly List<XYZ> m_Built = new List<XYZ>();
        private TessellatedShapeBuilderResult m_Result;

        /// <summary>
        /// isSolid is ignored in this stub; Revit uses it to decide whether the face set must close
        /// into a solid.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            m_Vertices = new List<XYZ>();
        }

        /// <summary>
        /// Faces are kept as triangle fans, so a triangle stays as it is.
        /// </summary>
        public void AddFace(TessellatedFace face)
        {
            if (m_Vertices == null)
                throw new Exceptions.InvalidOperationException("No face set is open.");
            // A face with n vertices becomes n - 2 fan triangles around vertex 0, e.g. a quad
            // gives (0,1,2) and (0,2,3); the material id is dropped.
            for (int i = 1; i + 1 < face.Vertices.Count; i++)
            {
                m_Vertices.Add(face.Vertices[0]);
                m_Vertices.Add(face.Vertices[i]);
                m_Vertices.Add(face.Vertices[i + 1]);
            }
        }

        public void CloseConnectedFaceSet()
        {
            m_Built.AddRange(m_Vertices);
            m_Vertices = null;
        }

        /// <summary>
        /// Build always yields at most one Mesh holding every closed face set, while Revit may
        /// return solids or meshes according to the builder's target and fallback settings.
        /// </summary>
        public void Build()
        {
            List<GeometryObject> objects = new List<GeometryObject>();
            if (m_Built.Count > 0)
                objects.Add(new Mesh(new List<XYZ>(m_Built)));
            m_Result = new TessellatedShapeBuilderResult(objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult() => m_Result;
    }
}
