/*
 * Reads a binary scene file into a PrfRenderGraph. The constructor parses, in order, a header, a
 * top-level block tag, an XML hierarchy, optional property sets, the scene bounds and an index
 * table, then hides empty leaf nodes. Each binary block starts with a Unicode name and a version
 * number, and that version must not exceed what the reader supports. The index table maps node
 * GUIDs to vertex counts and the byte offsets of geometry records. It stays in memory so later
 * calls can reopen the file, seek to a node's record and load its vertex buffers, object count or
 * Revit tessellated surfaces on demand. Format failures in the initial parse are recorded in
 * SerialisationError rather than thrown, while building surfaces throws exceptions that name the
 * layer and the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using System.IO;
using System.Text;

namespace ZenteVel.RevitPlugin.Prf
{
    /// <summary>
    /// One instance serves each loaded render graph. Hierarchy nodes are constructed with a
    /// reference to it, and through that reference their geometry requests reach the stored index
    /// table and file path.
    /// </summary>
    internal class RevitPluginSerialisation
    {
        /// <summary>
        /// Outcome of the parse. SError_NoError stays set only while no step has failed.
        /// FileVersion means the header's file version is newer than PRF_SOFTWARE_VERSION.
        /// FormatVersion means a block name did not match or a block's version was higher than the
        /// reader accepts.
        /// </summary>
        public enum SerialisationErrorEnum
        {
            SError_FileCorrupt = 0,
            SError_FileVersion,
            SError_FormatVersion,
            SError_NoError
        }

        private enum RevitPluginExportUnits
        {
            Meters = 0,
            Millimetres,
            Inches,
            Feet
        }

        /// <summary>
        /// Byte sizes used to bound and step through raw arrays. A position or a normal entry is
        /// three 4-byte floats, which is 12 bytes, so a position+normal vertex takes 24 bytes.
        /// </summary>
        private const long FLOAT_SIZE = 4;
        private const long UINT_SIZE = 4;
        private const long VERTEX_SIZE_IN_FLOATS = 3;
        private const long GUID_SIZE = 16;

        /// <summary>
        /// Newest file version this reader accepts, also stamped on the render graph.
        /// checkFileVersions compares only major and minor: files from 1.0 to 1.2, or with major 0,
        /// pass, while 1.3 or 2.0 fail.
        /// </summary>
        private const string PRF_SOFTWARE_VERSION = "1.2";

        /// <summary>
        /// Names expected, as length-prefixed UTF-16 strings, at the start of each binary block. A
        /// mismatch stops the parse with SError_FormatVersion.
        /// </summary>
        private const string strSerialiseHeader = "hdr";
        private const string strRevitPluginSerialisation = "prf";
        private const string strSerialiseHierarchy = "hierarchy";
        private const string strSerialisePropertySets = "propertysets";
        private const string strSerialiseScene = "scene";
        private const string strSerialiseIndexTable = "index_table";
        private const string strSerialiseGeometries = "geometries";
        private const string strSerialiseGeometry = "geometry";
        private const string strSerialiseVertices = "vertices";
        private const string strSerialiseCounts = "counts";
        private const string strSerialiseGuids = "guids";

        /// <summary>
        /// Element and attribute names used in the hierarchy XML. Matching is case-sensitive, and a
        /// Visible attribute counts as visible only when it is exactly "True".
        /// </summary>
        private const string strHierarchy = "Hierarchy";
        private const string strHierarchyElement = "HierarchyElement";
        private const string strBuildingElements = "BuildingElements";
        private const string strBuildingElement = "BuildingElement";
        private const string strNameAttribute = "Name";
        private const string strIdAttribute = "Id";
        private const string strColourAttribute = "Colour";
        private const string strElementAttribute = "Element";
        private const string strTypeAttribute = "Type";
        private const string strCompositionAttribute = "Composition";
        private const string strVisibleAttribute = "Visible";

        /// <summary>
        /// Index-table record for one node. A negative GeometryPosition marks a node with no
        /// geometry record. ObjectCount is null when the table was written at version 0, and
        /// getObjectCount fills it in lazily.
        /// </summary>
        private class TableEntry
        {
            private ulong m_VertexCount;
            private ulong? m_ObjectCount;
            private long m_GeometryPosition = -1;

            public TableEntry(ulong vertexCount, ulong? objectCount, long geometryPosition)
            {
                m_VertexCount = vertexCount;
                m_ObjectCount = objectCount;
                m_GeometryPosition = geometryPosition;
            }

            public ulong VertexCount
            {
                get { return m_VertexCount; }
            }

            public ulong? ObjectCount
            {
                get { return m_ObjectCount; }
                set { m_ObjectCount = value; }
            }

            public long GeometryPosition
            {
                get { return m_GeometryPosition; }
            }
        }

        /// <summary>
        /// Saved by loadScene so that each later geometry call can reopen the file with its own
        /// reader, opened read-only with FileShare.ReadWrite.
        /// </summary>
        private string m_FilePath;
        /// <summary>
        /// Assigned only after the whole index table has been read. While it is null, every lookup
        /// method returns its empty result: 0, null or false.
        /// </summary>
        private Dictionary<Guid, TableEntry> m_IndexTable;
        private SerialisationErrorEnum m_SerialisationError = SerialisationErrorEnum.SError_NoError;

        /// <summary>
        /// Parses the whole file at once. The boolean result of loadScene is not kept, so callers
        /// read SerialisationError. Exceptions from opening the file, such as a missing path, are
        /// not caught and leave the constructor.
        /// </summary>
        internal RevitPluginSerialisation(PrfRenderGraph renderGraph)
        {
            renderGraph.SoftwareVersion = PRF_SOFTWARE_VERSION;
            this.loadScene(renderGraph);
        }

        public SerialisationErrorEnum SerialisationError
        {
            get { return m_SerialisationError; }
        }

        private bool loadScene(PrfRenderGraph renderGraph)
        {
            bool bResult = false;
            m_FilePath = renderGraph.FilePath;
            // The reader is disposed when the initial parse ends. Geometry is not loaded at this
            // point, only the offsets that locate it.
            using (var reader = new BinaryReader(File.Open(renderGraph.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                bResult = this.serialise(reader, renderGraph);
            }
            return bResult;
        }

        /// <summary>
        /// Returns 0 when no table is loaded, when the node's Id has no entry and when the entry is
        /// null, as well as for a genuinely empty node.
        /// </summary>
        public ulong getVertexCount(PrfRenderGraphNode renderGraphNode)
        {
            if (m_IndexTable == null)
            {
                return 0;
            }
            TableEntry tableEntry = null;
            if (m_IndexTable.TryGetValue(renderGraphNode.Id, out tableEntry) == false || tableEntry == null)
            {
                return 0;
            }
            return tableEntry.VertexCount;
        }

        /// <summary>
        /// Returns the number of entries in the node's counts array. Version-0 tables do not store
        /// it, so the first request parses the geometry record up to its counts header and caches
        /// the value on the entry, and later calls skip the file read. Returns null for an unknown
        /// node, a node without geometry, or a failed read.
        /// </summary>
        public ulong? getObjectCount(PrfRenderGraphNode renderGraphNode)
        {
            if (m_IndexTable == null)
            {
                return null;
            }
            TableEntry tableEntry = null;
            if (m_IndexTable.TryGetValue(renderGraphNode.Id, out tableEntry) == false || tableEntry == null)
            {
                return null;
            }
            ulong? count = tableEntry.ObjectCount;
            if (count.HasValue == false && tableEntry.GeometryPosition >= 0)
            {
                using (var reader = new BinaryReader(File.Open(m_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    reader.BaseStream.Position = tableEntry.GeometryPosition;
                    this.updateObjectCount(reader, tableEntry);
                }
            }
            return tableEntry.ObjectCount;
        }

        /// <summary>
        /// Loads one node's vertex buffers and geometry range by reopening the file at the stored
        /// offset. Returns false for a missing table, an unknown GUID, a node without geometry, or
        /// a failed read. Failures thrown during the read set SError_FileCorrupt.
        /// </summary>
        public bool loadGeometry(PrfRenderGraphNode renderGraphNode)
        {
            if (m_IndexTable == null)
            {
                return false;
            }
            TableEntry tableEntry = null;
            if (m_IndexTable.TryGetValue(renderGraphNode.Id, out tableEntry) == false)
            {
                return false;
            }
            if (tableEntry.GeometryPosition < 0)
            {
                return false;
            }

            bool result = false;
            using (var reader = new BinaryReader(File.Open(m_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Position = tableEntry.GeometryPosition;
                var vertexCount = tableEntry.VertexCount;
                result = this.serialiseGeometry(reader, renderGraphNode, vertexCount);
            }
            return result;
        }

        /// <summary>
        /// Like loadGeometry, an entry with a negative geometry position has no surfaces, and null
        /// is returned.
        /// </summary>
        public IList<RevitSurface> getRevitSurfaces(PrfRenderGraphNode renderGraphNode, RevitMaterial material, Transform transform)
        {
            if (m_IndexTable == null)
            {
                return null;
            }
            TableEntry tableEntry = null;
            if (m_IndexTable.TryGetValue(renderGraphNode.Id, out tableEntry) == false || tableEntry.GeometryPosition < 0)
            {
                return null;
            }

            IList<RevitSurface> listRevitSurfaces = null;
            // The private overload can throw with the layer name and file path in the message. The
            // using block still closes the file before the exception leaves.
            using (var reader = new BinaryReader(File.Open(m_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Position = tableEntry.GeometryPosition;
                listRevitSurfaces = this.getRevitSurfaces(reader, renderGraphNode, material, transform);
            }
            return listRevitSurfaces;
        }

        /// <summary>
        /// Splits a dotted version such as "1.2" into [1, 2]. A non-numeric segment makes
        /// UInt32.Parse throw, and serialiseHeader turns that into SError_FileCorrupt.
        /// </summary>
        private void extractFileVersionNumbers(string strFileVersion, List<UInt32> fileVersions)
        {
            string[] sVersionArray = strFileVersion.Split('.');
            foreach (var strFileVersionSegment in sVersionArray)
            {
                fileVersions.Add(UInt32.Parse(strFileVersionSegment));
            }
        }

        private void extractFileVersionNumbers(string strCurrentFileVersion, string strLoadedFileVersion, List<UInt32> currentFileVersions, List<UInt32> loadedFileVersions)
        {
            this.extractFileVersionNumbers(strCurrentFileVersion, currentFileVersions);
            this.extractFileVersionNumbers(strLoadedFileVersion, loadedFileVersions);
        }

        /// <summary>
        /// Accepts the loaded version when its major is lower than the current one, or equal with a
        /// minor no higher. Example: current 1.2 and loaded 1.1 have equal majors and 2 &gt;= 1, so
        /// the result is true; loaded 1.5 gives false. When the majors are equal, a single-segment
        /// version can throw.
        /// </summary>
        private bool checkFileVersions(string strCurrentFileVersion, string strLoadedFileVersion)
        {
            List<UInt32> currentFileVersions = new List<UInt32>();
            List<UInt32> loadedFileVersions = new List<UInt32>();
            this.extractFileVersionNumbers(strCurrentFileVersion, strLoadedFileVersion, currentFileVersions, loadedFileVersions);

            if (currentFileVersions[0] > loadedFileVersions[0])
            {
                return true;
            }
            if (currentFileVersions[0] == loadedFileVersions[0] && currentFileVersions[1] >= loadedFileVersions[1])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Number of bytes between the current position and the end of the stream, clamped at zero.
        /// Used to reject counts that could not fit in the file.
        /// </summary>
        private static long remainingBytes(BinaryReader reader)
        {
            return Math.Max(0, reader.BaseStream.Length - reader.BaseStream.Position);
        }

        /// <summary>
        /// Reads count elements of elementSize bytes as one array, after checking the count is
        /// non-negative, fits in the remaining bytes and fits an int-sized read. The division is
        /// tested first, so the product in the last test is computed only for counts too small to
        /// overflow. Example: 10 elements of 12 bytes need at least 120 bytes left, otherwise
        /// EndOfStreamException is thrown.
        /// </summary>
        private static byte[] readArray(BinaryReader reader, long count, long elementSize)
        {
            if (count < 0 || count > remainingBytes(reader) / elementSize || count * elementSize > int.MaxValue)
            {
                throw new EndOfStreamException();
            }
            return reader.ReadBytes((int)(count * elementSize));
        }

        /// <summary>
        /// Strings are stored as a signed 32-bit byte length followed by UTF-16 little-endian
        /// bytes, so a length of 10 yields five characters. A negative or oversized length throws
        /// EndOfStreamException from readArray.
        /// </summary>
        private String readUnicodeString(BinaryReader reader)
        {
            int sizeInBytes = reader.ReadInt32();
            byte[] bString = readArray(reader, sizeInBytes, 1);
            return Encoding.Unicode.GetString(bString);
        }

        /// <summary>
        /// Checks a block header. On entry the ref holds the newest version the caller understands.
        /// The block's name must match exactly and its version must not exceed that value. On
        /// success the ref is overwritten with the file's version so the caller can branch on it.
        /// Example: the hierarchy reader passes 1, and a version-0 block returns true with the ref
        /// set to 0.
        /// </summary>
        private bool serialiseObjectNameAndVersion(BinaryReader reader, String strFunctionSerialiseName, ref uint nFunctionSerialiseVersion)
        {
            String strObjectName = this.readUnicodeString(reader);
            if (strObjectName != strFunctionSerialiseName)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FormatVersion;
                return false;
            }
            uint nObjectSerialiseVersion = reader.ReadUInt32();
            if (nObjectSerialiseVersion > nFunctionSerialiseVersion)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FormatVersion;
                return false;
            }
            nFunctionSerialiseVersion = nObjectSerialiseVersion;
            return true;
        }

        /// <summary>
        /// Accepts only a version-0 header. The file version and the second version string are
        /// stored on the render graph before the version check runs, so they are set even when the
        /// check fails.
        /// </summary>
        private bool serialiseHeader(BinaryReader reader, PrfRenderGraph renderGraph)
        {
            bool serialisedOK = false;

            try
            {
                uint serialiseVersion = 0;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseHeader, ref serialiseVersion) == false)
                {
                    return false;
                }

                var strFileVersion = this.readUnicodeString(reader);
                renderGraph.FileVersion = strFileVersion;
                var strPfVersion = this.readUnicodeString(reader);
                renderGraph.ZenteVelVersion = strPfVersion;

                if (checkFileVersions(PRF_SOFTWARE_VERSION, strFileVersion) == false)
                {
                    m_SerialisationError = SerialisationErrorEnum.SError_FileVersion;
                    return false;
                }

                serialisedOK = true;
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return serialisedOK;
        }

        /// <summary>
        /// Expects exactly four comma-separated invariant-culture numbers and scales the first
        /// three, as fractions of full intensity, to red, green and blue. A wrong part count or an
        /// unparsable channel returns null, and null is then assigned as the surface colour.
        /// </summary>
        private Autodesk.Revit.DB.Color getColorFromXMLString(String strColor)
        {
            String[] bytes = strColor.Split(',');
            if (bytes.Length != 4)
            {
                return null;
            }

            double r;
            bool parsingok = Double.TryParse(bytes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
            if (parsingok == false)
            {
                return null;
            }
            double g;
            parsingok = Double.TryParse(bytes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g);
            if (parsingok == false)
            {
                return null;
            }
            double b;
            parsingok = Double.TryParse(bytes[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
            if (parsingok == false)
            {
                return null;
            }

            // The casts truncate: "0.5,1,0,1" gives (127, 255, 0), not 128 for red.
            byte R = (byte)(r * 255);
            byte G = (byte)(g * 255);
            byte B = (byte)(b * 255);

            return new Autodesk.Revit.DB.Color(R, G, B);
        }

        /// <summary>
        /// Adds a node for each BuildingElement whose Visible attribute is exactly "True"; other
        /// elements are skipped, not added as hidden nodes. Id, Element and Name attributes are
        /// required, and a missing one throws NullReferenceException, which serialiseHierarchy
        /// reports as a corrupt file.
        /// </summary>
        private void buildBuildingElements(XElement buildingElements, PrfHierarchyElementNode hierarchyElementNode)
        {
            if (buildingElements == null)
            {
                return;
            }
            IEnumerable<XElement> niter = buildingElements.Elements(strBuildingElement);
            foreach (var buildingElement in niter)
            {
                var isVisible = buildingElement.Attribute(strVisibleAttribute);
                if (isVisible == null || isVisible.Value != "True")
                {
                    continue;
                }
                var id = buildingElement.Attribute(strIdAttribute);
                PrfBuildingElementNode buildingElementNode = new PrfBuildingElementNode(hierarchyElementNode, id.Value, this);

                var element = buildingElement.Attribute(strElementAttribute);
                buildingElementNode.Element.Name = element.Value;

                // The Type value holds "type::instance". For example, "Wall::Basic" sets Type to
                // "Wall" and TypeInstance to "Basic". Without "::" the whole value goes to Type,
                // and anything after a second "::" is dropped.
                var typeAttribute = buildingElement.Attribute(strTypeAttribute);
                if (typeAttribute != null && typeAttribute.Value != null)
                {
                    var separators = new string[] { "::" };
                    var words = typeAttribute.Value.Split(separators, StringSplitOptions.None);
                    buildingElementNode.Type.Name = words[0];
                    if (words.Length > 1)
                    {
                        buildingElementNode.TypeInstance.Name = words[1];
                    }
                }

                // Every node created here starts hidden, whatever the Visible attribute that
                // admitted it.
                buildingElementNode.IsVisible = false;
                var name = buildingElement.Attribute(strNameAttribute);
                buildingElementNode.Name = name.Value;

                var color = buildingElement.Attribute(strColourAttribute);
                if (color != null)
                {
                    buildingElementNode.SurfaceColor = getColorFromXMLString(color.Value);
                }
                hierarchyElementNode.Children.Add(buildingElementNode);
            }
        }

        /// <summary>
        /// Fills a hierarchy node from its XML element and recurses depth-first. Building elements
        /// are attached only when this element is visible, but child HierarchyElements are always
        /// visited, so a hidden parent can still have visible descendants. Building element nodes
        /// come before child hierarchy nodes in Children.
        /// </summary>
        private void buildHierarchyElements(XElement hierarchyElement, PrfHierarchyElementNode hierarchyElementNode)
        {
            var visible = hierarchyElement.Attribute(strVisibleAttribute);
            bool isVisible = visible != null && visible.Value == "True";

            var name = hierarchyElement.Attribute(strNameAttribute);
            hierarchyElementNode.Name = name.Value;
            var element = hierarchyElement.Attribute(strElementAttribute);
            hierarchyElementNode.SpatialElement.Name = element.Value;

            var relationAttr = hierarchyElement.Attribute(strCompositionAttribute);
            if (relationAttr != null)
            {
                hierarchyElementNode.Composition.Name = relationAttr.Value;
            }

            if (isVisible == true)
            {
                XElement buildingElements = hierarchyElement.Element(strBuildingElements);
                buildBuildingElements(buildingElements, hierarchyElementNode);
            }

            IEnumerable<XElement> niter = hierarchyElement.Elements(strHierarchyElement);
            foreach (var elem in niter)
            {
                var id = elem.Attribute(strIdAttribute);
                // The child is added to Children before the recursion, so the tree order matches
                // the XML order.
                PrfHierarchyElementNode childHierarchyElementNode = new PrfHierarchyElementNode(hierarchyElementNode, id.Value, this);
                hierarchyElementNode.Children.Add(childHierarchyElementNode);
                buildHierarchyElements(elem, childHierarchyElementNode);
            }
        }

        /// <summary>
        /// Reads the hierarchy block, accepting versions 0 and 1, as one XML string. The first
        /// HierarchyElement under the Hierarchy root becomes the scene root; any sibling
        /// HierarchyElements are ignored.
        /// </summary>
        private bool serialiseHierarchy(BinaryReader reader, PrfRenderGraph renderGraph)
        {
            uint serialiseVersion = 1;
            if (this.serialiseObjectNameAndVersion(reader, strSerialiseHierarchy, ref serialiseVersion) == false)
            {
                return false;
            }

            var hierarchyXml = this.readUnicodeString(reader);

            // Version 0 hierarchy strings may carry rogue characters after a terminating null; they are cut off before parsing.

            if (serialiseVersion == 0)
            {
                var index = hierarchyXml.IndexOf('\0');

                if (index >= 0)
                {
                    hierarchyXml = hierarchyXml.Remove(index);
                }
            }

            try
            {
                XDocument hierarchyDocument = XDocument.Parse(hierarchyXml);
                XElement root = hierarchyDocument.Element(strHierarchy);
                if (root == null)
                {
                    m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                    return false;
                }

                XElement hierarchyElement = root.Element(strHierarchyElement);
                if (hierarchyElement == null)
                {
                    m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                    return false;
                }

                var idAttribute = hierarchyElement.Attribute(strIdAttribute);
                // The root is subscribed to the render graph's visibility handler and assigned as
                // SceneRoot before its subtree is built. If building then throws, SceneRoot keeps
                // the partly built tree while SError_FileCorrupt is reported.
                var prfRenderGraphNode = new PrfRenderGraphRootNode(idAttribute.Value, this, renderGraph.FileVersion);
                prfRenderGraphNode.NodeVisibilityChanged += new NodeVisibityChangedEventHandler(renderGraph.NotifyNodeVisibilityChanged);
                renderGraph.SceneRoot = prfRenderGraphNode;
                this.buildHierarchyElements(hierarchyElement, prfRenderGraphNode);
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A property-set block is present only when the top-level block is version 1 or later. Its
        /// XML string is read so that the stream moves past it, but it is not parsed.
        /// </summary>
        private bool serialisePropertySets(BinaryReader reader, PrfRenderGraph renderGraph)
        {
            uint serialiseVersion = 0;
            if (this.serialiseObjectNameAndVersion(reader, strSerialisePropertySets, ref serialiseVersion) == false)
            {
                return false;
            }
            var propertyXml = this.readUnicodeString(reader);
            return true;
        }

        /// <summary>
        /// Reads, in order, a 64-bit format value, the scene centre, and the min and max corners,
        /// all as doubles. The centre becomes SceneOffset and both bounds are stored relative to
        /// it: centre (10, 0, 0) and min (8, -1, 0) give LowerBounds (-2, -1, 0). Read errors here
        /// are caught by serialise.
        /// </summary>
        private bool serialiseSceneInfo(BinaryReader reader, PrfRenderGraph renderGraph)
        {
            uint serialiseVersion = 0;
            if (this.serialiseObjectNameAndVersion(reader, strSerialiseScene, ref serialiseVersion) == false)
            {
                return false;
            }
            var vertexFormatBits = reader.ReadUInt64();

            double x = reader.ReadDouble();
            double y = reader.ReadDouble();
            double z = reader.ReadDouble();
            var sceneCentre = new XYZ(x, y, z);
            renderGraph.SceneOffset = sceneCentre;

            double minX = reader.ReadDouble();
            double minY = reader.ReadDouble();
            double minZ = reader.ReadDouble();
            var minCoord = new XYZ(minX - x, minY - y, minZ - z);
            renderGraph.LowerBounds = minCoord;

            double maxX = reader.ReadDouble();
            double maxY = reader.ReadDouble();
            double maxZ = reader.ReadDouble();
            var maxCoord = new XYZ(maxX - x, maxY - y, maxZ - z);
            renderGraph.UpperBounds = maxCoord;
            return true;
        }

        /// <summary>
        /// Reads an entry count, then for each entry a GUID string, a vertex count, an object count
        /// (only from version 1) and a signed file offset. A duplicate GUID overwrites the earlier
        /// entry. The table is built locally and published only after every entry has been read, so
        /// a failure leaves m_IndexTable null.
        /// </summary>
        private bool serialiseIndexTable(BinaryReader reader, PrfRenderGraph renderGraph)
        {
            uint serialiseVersion = 1;
            if (this.serialiseObjectNameAndVersion(reader, strSerialiseIndexTable, ref serialiseVersion) == false)
            {
                return false;
            }

            Dictionary<Guid, TableEntry> indexTable = new Dictionary<Guid, TableEntry>();

            try
            {
                ulong entryCount = reader.ReadUInt64();
                for (ulong entryIndex = 0; entryIndex < entryCount; entryIndex++)
                {
                    var strKey = this.readUnicodeString(reader);
                    Guid key = Guid.Parse(strKey);
                    var vertexCount = reader.ReadUInt64();
                    ulong? objectCount = null;
                    if (serialiseVersion > 0)
                    {
                        objectCount = reader.ReadUInt64();
                    }
                    long geometryPosition = reader.ReadInt64();
                    indexTable[key] = new TableEntry(vertexCount, objectCount, geometryPosition);
                }
                m_IndexTable = indexTable;
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the blocks in file order. Each step sets the error before returning false, and the
        /// first failure stops the rest. The top-level block accepts versions 0 and 1, and
        /// maximumVersion then holds the file's value, which decides whether a property-set block
        /// follows the hierarchy.
        /// </summary>
        private bool serialise(BinaryReader reader, PrfRenderGraph renderGraph)
        {
            bool serialisedOK = false;

            try
            {
                bool headerSerialised = this.serialiseHeader(reader, renderGraph);
                if (headerSerialised == false)
                {
                    return false;
                }

                uint maximumVersion = 1;
                bool revitPluginSerialised = this.serialiseObjectNameAndVersion(reader, strRevitPluginSerialisation, ref maximumVersion);
                if (revitPluginSerialised == false)
                {
                    return false;
                }

                serialisedOK = this.serialiseHierarchy(reader, renderGraph);
                if (serialisedOK == false)
                {
                    return serialisedOK;
                }

                if (maximumVersion > 0)
                {
                    serialisedOK = this.serialisePropertySets(reader, renderGraph);
                    if (serialisedOK == false)
                    {
                        return serialisedOK;
                    }
                }

                serialisedOK = this.serialiseSceneInfo(reader, renderGraph);
                if (serialisedOK == false)
                {
                    return serialisedOK;
                }

                if (revitPluginSerialised == true)
                {
                    serialisedOK = this.serialiseIndexTable(reader, renderGraph);
                    if (serialisedOK == false)
                    {
                        return serialisedOK;
                    }
                }

                // Runs last, once the whole tree and the index table exist.
                this.intialiseVisibility(renderGraph.SceneRoot);
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return serialisedOK;
        }

        /// <summary>
        /// Depth-first, hides each leaf whose VertexCount is 0. Nodes with children keep their
        /// visibility, even when all of their leaves end up hidden.
        /// </summary>
        private void intialiseVisibility(RenderGraphNode node)
        {
            if (node.VertexCount == 0 && node.Children.Count == 0)
            {
                node.IsVisible = false;
            }

            foreach (var childNode in node.Children)
            {
                this.intialiseVisibility(childNode);
            }
        }

        /// <summary>
        /// Position+normal path. The stored count is halved before it is compared with the
        /// index-table vertex count, and the remaining bytes must hold 24 bytes per vertex.
        /// Vertices are then cut into blocks of SPLIT_SIZE: a count of 2*SPLIT_SIZE+10 gives two
        /// full blocks and a last block of 10.
        /// </summary>
        private bool serialiseVerticesPN(BinaryReader reader, PrfRenderGraphNode renderGraphNode, ulong vertexCount)
        {
            var count = reader.ReadUInt64() / 2;
            if (count != vertexCount)
            {
                return false;
            }
            if (count > (ulong)(remainingBytes(reader) / (FLOAT_SIZE * VERTEX_SIZE_IN_FLOATS * 2)))
            {
                return false;
            }

            long recordCount = (long)count / VertexBufferBlock.SPLIT_SIZE;  // array element count / 65535
            long remaining = (long)count % VertexBufferBlock.SPLIT_SIZE;

            if (remaining > 0)
            {
                recordCount++;
            }

            var blocks = new List<IVertexBufferBlock>();

            for (int i = 0; i < recordCount; i++)
            {
                // Only the last block can be short, and only when the count is not a multiple of
                // SPLIT_SIZE; an exact multiple gives full blocks only.
                long vcount = (remaining > 0 && i == recordCount - 1) ? remaining : VertexBufferBlock.SPLIT_SIZE;
                long sizeInBytes = vcount * FLOAT_SIZE * VERTEX_SIZE_IN_FLOATS * 2;   // Position & Normal
                byte[] byteArray = reader.ReadBytes((int)sizeInBytes);

                VertexBufferBlockPositionNormal vertexBlock;

                // Full-size blocks all use the one shared index buffer provider, while a short
                // block gets its own provider sized to its vertex count.
                if (vcount == VertexBufferBlock.SPLIT_SIZE)
                {
                    vertexBlock = new VertexBufferBlockPositionNormal(vcount, null, SharedIndexBufferProvider.Instance);
                }
                else
                {
                    vertexBlock = new VertexBufferBlockPositionNormal(vcount, null, new SingleIndexBufferProvider(vcount));
                }

                vertexBlock.WriteRawVertices(byteArray);
                vertexBlock.FinalizeBuffer();
                // Blocks are appended in file order, so block i holds the vertices starting at
                // i*SPLIT_SIZE.
                blocks.Add(vertexBlock);
            }
            // The node's block list is replaced, not extended, and only after every block has been
            // built.
            renderGraphNode.VertexBufferBlocks = blocks;
            return true;
        }

        /// <summary>
        /// Position-only path: the stored count is the vertex count itself, each vertex is 12
        /// bytes, and the blocks are split as in the position+normal path.
        /// </summary>
        private bool serialiseVerticesP(BinaryReader reader, PrfRenderGraphNode renderGraphNode, ulong vertexCount)
        {
            var count = reader.ReadUInt64();
            if (count != vertexCount)
            {
                return false;
            }
            if (count > (ulong)(remainingBytes(reader) / (FLOAT_SIZE * VERTEX_SIZE_IN_FLOATS)))
            {
                return false;
            }

            long recordCount = (long)count / VertexBufferBlock.SPLIT_SIZE;  // array element count / 65535
            long remaining = (long)count % VertexBufferBlock.SPLIT_SIZE;

            if (remaining > 0)
            {
                recordCount++;
            }

            var blocks = new List<IVertexBufferBlock>();
            for (int i = 0; i < recordCount; i++)
            {
                long vcount = remaining > 0 && i == recordCount - 1 ? remaining : VertexBufferBlock.SPLIT_SIZE;
                long sizeInBytes = vcount * FLOAT_SIZE * VERTEX_SIZE_IN_FLOATS;
                byte[] byteArray = reader.ReadBytes((int)sizeInBytes);

                VertexBufferBlockPosition vertexBlock;

                if (vcount == VertexBufferBlock.SPLIT_SIZE)
                {
                    vertexBlock = new VertexBufferBlockPosition(vcount, null, SharedIndexBufferProvider.Instance);
                }
                else
                {
                    vertexBlock = new VertexBufferBlockPosition(vcount, null, new SingleIndexBufferProvider(vcount));
                }

                vertexBlock.WriteRawVertices(byteArray);
                vertexBlock.FinalizeBuffer();
                blocks.Add(vertexBlock);
            }
            renderGraphNode.VertexBufferBlocks = blocks;
            return true;
        }

        /// <summary>
        /// Dispatches on the 32-bit format read after the vertices header. Only Position and
        /// Position|Normal are handled; any other format returns false without setting an error.
        /// </summary>
        private bool serialiseVertices(BinaryReader reader, PrfRenderGraphNode renderGraphNode, ulong vertexCount)
        {
            uint serialiseVersion = 0;
            if (this.serialiseObjectNameAndVersion(reader, strSerialiseVertices, ref serialiseVersion) == false)
            {
                return false;
            }

            VertexFormatBits formatBits = (VertexFormatBits)reader.ReadUInt32();
            if (formatBits == VertexFormatBits.Position)
            {
                return this.serialiseVerticesP(reader, renderGraphNode, vertexCount);
            }
            else if (formatBits == (VertexFormatBits.Position | VertexFormatBits.Normal))
            {
                return this.serialiseVerticesPN(reader, renderGraphNode, vertexCount);
            }
            return false;
        }

        /// <summary>
        /// Turns a counts array into consecutive ranges, each starting at the running sum of the
        /// earlier counts: counts [3, 6, 3] give geometries (0, 3), (3, 6) and (9, 3). Ranges are
        /// appended to Geometry, not replacing its contents.
        /// </summary>
        private bool serialiseCounts(BinaryReader reader, PrfRenderGraphNode renderGraphNode)
        {
            uint serialiseVersion = 0;
            if (this.serialiseObjectNameAndVersion(reader, strSerialiseCounts, ref serialiseVersion) == false)
            {
                return false;
            }

            long countsSize = (long)reader.ReadUInt64();

            long startIndex = 0;
            for (long i = 0; i < countsSize; i++)
            {
                long count = reader.ReadUInt32();
                renderGraphNode.Geometry.Add(new RenderGraphGeometry(startIndex, count));
                startIndex += count;
            }

            return true;
        }

        /// <summary>
        /// Reads only as much of a geometry record as it needs to learn the counts length. It
        /// checks the geometry and vertices headers, seeks past the vertex data at 12 bytes per
        /// stored entry, then stores the counts length on the entry. The stream must already be at
        /// the record's offset.
        /// </summary>
        private bool updateObjectCount(BinaryReader reader, TableEntry tableEntry)
        {
            try
            {
                uint serialiseVersion = 1;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseGeometry, ref serialiseVersion) == false)
                {
                    return false;
                }

                serialiseVersion = 0;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseVertices, ref serialiseVersion) == false)
                {
                    return false;
                }
                VertexFormatBits formatBits = (VertexFormatBits)reader.ReadUInt32();
                ulong count = reader.ReadUInt64();
                long sizeInBytes = (long)count * VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE;
                reader.BaseStream.Position += sizeInBytes;

                serialiseVersion = 0;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseCounts, ref serialiseVersion) == false)
                {
                    return false;
                }
                var countsSize = reader.ReadUInt64();
                tableEntry.ObjectCount = countsSize;
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the geometry header (version 0 or 1) and the vertex buffers for one node, then
        /// appends one range covering all of its vertices. Thrown errors set SError_FileCorrupt; a
        /// vertex-count mismatch returns false without changing the error.
        /// </summary>
        private bool serialiseGeometry(BinaryReader reader, PrfRenderGraphNode renderGraphNode, ulong vertexCount)
        {
            bool serialisedOK = false;

            try
            {
                uint serialiseVersion = 1;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseGeometry, ref serialiseVersion) == false)
                {
                    return false;
                }

                serialisedOK = this.serialiseVertices(reader, renderGraphNode, vertexCount);
                if (serialisedOK == false)
                {
                    return serialisedOK;
                }

                // The "counts" element is not read here; a single geometry covering all vertices is added instead.

                renderGraphNode.Geometry.Add(new RenderGraphGeometry(0, (long)vertexCount));
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return serialisedOK;
        }

        /// <summary>
        /// Builds one Revit surface per counts entry. The record is first read whole into byte
        /// arrays, each read bounded by readArray, and any failure there is rethrown with the layer
        /// name and file path. Vertices are then taken three at a time as triangles, transformed
        /// and added as faces of a connected face set. All entries share one running offset into
        /// the vertex data.
        /// </summary>
        private IList<RevitSurface> getRevitSurfaces(BinaryReader reader, PrfRenderGraphNode renderGraphNode, RevitMaterial material, Transform transform)
        {
            string name = renderGraphNode.Name;
            IList<RevitSurface> revitSurfaces = new List<RevitSurface>();

            VertexFormatBits formatBits = VertexFormatBits.PositionNormal;
            long countsSize = 0;
            byte[] countsData = null;
            byte[] guidsData = null;
            byte[] verticesData = null;
            try
            {
                uint version = 1;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseGeometry, ref version) == false)
                {
                    throw new Exception("Invalid geometry");
                }
                uint verticesVersion = 0;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseVertices, ref verticesVersion) == false)
                {
                    throw new Exception("Invalid vertices array");
                }
                formatBits = (VertexFormatBits)reader.ReadUInt32();
                long vertexSize = (long)reader.ReadUInt64();
                verticesData = readArray(reader, vertexSize, VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE);

                uint countVersion = 0;
                if (this.serialiseObjectNameAndVersion(reader, strSerialiseCounts, ref countVersion) == false)
                {
                    throw new Exception("Invalid counts array");
                }
                countsSize = (long)reader.ReadUInt64();
                countsData = readArray(reader, countsSize, UINT_SIZE);

                // Only a version-1 geometry record carries one GUID per element, and it must hold
                // at least as many GUIDs as there are counts entries. For version 0, guidsData
                // stays null and each surface gets a fresh random GUID.
                if (version == 1)
                {
                    uint guidsVersion = 0;
                    if (this.serialiseObjectNameAndVersion(reader, strSerialiseGuids, ref guidsVersion) == false)
                    {
                        throw new Exception("Invalid guids array");
                    }
                    long countOfGuids = (long)reader.ReadUInt64();
                    guidsData = readArray(reader, countOfGuids, GUID_SIZE);
                    if (countOfGuids < countsSize)
                    {
                        throw new Exception("Invalid guids array");
                    }
                }
                else
                {
                    guidsData = null;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to read geometry for layer \"" + name + "\". The PRF file " + m_FilePath + " may be corrupt or damaged.", e);
            }

            var facePoints = new List<XYZ>(3);
            bool includeNormals = formatBits == VertexFormatBits.PositionNormal;
            // Bytes per vertex: 24 with normals, otherwise 12. Example with positions only and
            // counts [6, 3]: element 0 reads two triangles, 72 bytes, so element 1 starts at byte
            // 72; with normals it would start at byte 144.
            long vertexStride = includeNormals ? 2 * VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE : VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE;

            long verticesIndex = 0;
            for (long i = 0; i < countsSize; i++)
            {
                try
                {
                    // A new builder for each element makes each counts entry a separate surface.
                    TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
                    builder.OpenConnectedFaceSet(true);

                    long countIndex = i * UINT_SIZE;
                    long countSize = BitConverter.ToUInt32(countsData, (int)countIndex);

                    Guid guid;
                    if (guidsData != null)
                    {
                        byte[] guidData = new byte[GUID_SIZE];
                        long guidDataIndex = i * GUID_SIZE;
                        Buffer.BlockCopy(guidsData, (int)guidDataIndex, guidData, 0, (int)GUID_SIZE);
                        guid = new Guid(guidData);
                    }
                    else
                    {
                        guid = Guid.NewGuid();
                    }

                    // Each pass reads one triangle of three vertices, so a count of 6 yields two
                    // faces.
                    for (int j = 0; j < countSize; j += 3)
                    {
                        // The whole triangle is checked against the array before any of its
                        // vertices is read. This exception is not the Revit type caught below, so
                        // it leaves the method unchanged.
                        if (verticesIndex + 3 * vertexStride > verticesData.Length)
                        {
                            throw new Exception("Failed to read geometry for layer \"" + name + "\". The PRF file " + m_FilePath + " may be corrupt or damaged.");
                        }
                        double verx1 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        double very1 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        double verz1 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        if (includeNormals == true)
                        {
                            verticesIndex += VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE; // skip normals
                        }

                        double verx2 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        double very2 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        double verz2 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        if (includeNormals == true)
                        {
                            verticesIndex += VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE; // skip normals
                        }

                        double verx3 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        double very3 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        double verz3 = BitConverter.ToSingle(verticesData, (int)verticesIndex);
                        verticesIndex += FLOAT_SIZE;
                        if (includeNormals == true)
                        {
                            verticesIndex += VERTEX_SIZE_IN_FLOATS * FLOAT_SIZE; // skip normals
                        }

                        XYZ p1 = new XYZ(verx1, very1, verz1);
                        XYZ p2 = new XYZ(verx2, very2, verz2);
                        XYZ p3 = new XYZ(verx3, very3, verz3);

                        // File floats are widened to doubles, then mapped through the caller's
                        // transform; every face uses the caller's material.
                        p1 = transform.OfPoint(p1);
                        p2 = transform.OfPoint(p2);
                        p3 = transform.OfPoint(p3);

                        facePoints.Clear();
                        facePoints.Add(p1);
                        facePoints.Add(p2);
                        facePoints.Add(p3);

                        builder.AddFace(new TessellatedFace(facePoints, material.MaterialId));
                    }
                    builder.CloseConnectedFaceSet();

                    builder.Build();
                    TessellatedShapeBuilderResult tessellatedResult = builder.GetBuildResult();

                    // An element whose build yields no objects is skipped, so the result can hold
                    // fewer surfaces than there are counts entries.
                    if (tessellatedResult.AreObjectsAvailable)
                    {
                        var shapes = tessellatedResult.GetGeometricalObjects();

                        var revitSurface = new RevitSurface(guid, shapes);
                        revitSurfaces.Add(revitSurface);
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    // Only Revit's InvalidOperationException is caught per element. It is rethrown
                    // with the layer name and the element index, and the too-many-faces case gets
                    // a longer message.
                    string message = "Failed to generate Revit geometry for layer \"" + name + "\", element " + i.ToString() + ".";
                    if (ex.Message.StartsWith("The geometric object contains too many faces to import"))
                    {
                        message += " The element within the layer has exceeded the maximum size permitted by this Revit version. This element will need to be split into smaller segments using the Split Surfaces Tool in ZenteVel Desktop Software.";
                    }
                    throw new Exception(message, ex);
                }
            }

            // Surfaces are in counts order, each tagged with its element GUID.
            return revitSurfaces;
        }
    }
}
