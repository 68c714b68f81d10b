/*
 * Reads a tagged binary scene file, either into a PvgRenderGraph with its node tree or into a
 * GeometryBucketCollection holding bulk vertex and index arrays. Each public load method opens the
 * file, stores its reader in m_BinaryReader and starts a chain of private readers. Each of these
 * readers consumes one section that opens with a name tag and a version. Reading is strictly
 * sequential, so every reader must consume all bytes of its section even when it discards the
 * values. A failure returns false up the chain and leaves its cause in SerialisationError, while
 * IndicesCount totals the triangle counts read on the scene path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin.Pvg
{
    class RenderGraphSerialisation
    {
        #region String constants

        /// <summary>
        /// Version of this reader, compared by checkFileVersions against the file version taken
        /// from the header metadata; only the first two dot-separated numbers take part.
        /// </summary>
        static string PVG_SOFTWARE_VERSION = "1.3";

        /// <summary>
        /// Section tags. Each section in the file opens with its tag, read as a length-prefixed
        /// UTF-8 string, then a UInt32 version; serialiseObjectNameAndVersion rejects the section
        /// unless the tag matches exactly.
        /// </summary>
        private const string strRenderGraphSerialisation = "rgs";
        private const string strSerialiseHeader = "hdr";
        private const string strSerialiseRenderGraph = "rg";
        private const string strSerialiseRenderGraphGroupNode = "rggrp";
        private const string strSerialiseRenderGraphGeometryNode = "rggn";
        private const string strSerialiseRenderGraphNode = "rgn";
        private const string strSerialiseRenderingPreferences = "rpr";
        private const string strSerialiseMetaDataTable = "mdt";
        private const string strSerialiseGeometryModel = "gm";
        private const string strSerialiseGeometryCollection = "gc";
        private const string strSerialiseGeometrySet = "gs";
        private const string strSerialiseGeometryMetaData = "gmd";
        private const string strSerialiseGeometryBucketCollection = "gbc";
        private const string strSerialiseGeometryBucket = "gb";
        private const string strSerialiseGeometryBucketData = "gbd";
        private const string strSerialiseTextureSet = "ts";
        #endregion

        #region Deserialising properties

        /// <summary>
        /// Shared by every private read method; set by a load method before the chain starts and
        /// disposed when that load method returns, so the read methods only work inside a load
        /// call.
        /// </summary>
        private BinaryReader m_BinaryReader;

        /// <summary>
        /// Sum of triangleCount over every geometry range read since serialiseRenderGraph reset it
        /// to zero, including ranges that serialiseGeometrySet later drops. The bucket-only load
        /// neither resets nor changes it.
        /// </summary>
        private ulong m_IndicesCount;

        #endregion
        /// <summary>
        /// Cause of the most recent failure. SError_FileMissing comes from the load methods,
        /// SError_FileCorrupt from any exception caught while reading, SError_ProductVersion from
        /// the header version check and SError_FormatVersion from a tag or version mismatch.
        /// </summary>
        public enum SerialisationErrorEnum
        {
            SError_FileMissing,
            SError_FileCorrupt,
            SError_ProductVersion,
            SError_FileVersion,
            SError_FormatVersion,
            SError_BadFormat,
            SError_NoError
        }


        #region Constructors

        internal RenderGraphSerialisation()
        {

        }
        #endregion
        #region Properties 

        /// <summary>
        /// Starts as SError_NoError and is only ever assigned failure values, so after a failed
        /// load a later successful load on the same instance still reports the old error. An
        /// unknown metadata property type or node type returns false without assigning it.
        /// </summary>
        private SerialisationErrorEnum m_SerialisationError = SerialisationErrorEnum.SError_NoError;
        public SerialisationErrorEnum SerialisationError
        {
            get
            {
                return m_SerialisationError;
            }
        }

        public ulong IndicesCount
        {
            get
            {
                return m_IndicesCount;
            }
        }

        #endregion
        #region PUBLIC METHODS 

        /// <summary>
        /// Loads the whole scene at renderGraph.FilePath into renderGraph and returns false on
        /// failure, with the cause in SerialisationError. Only FileNotFoundException from opening
        /// becomes a result here; other open errors, such as a missing directory or denied access,
        /// propagate to the caller.
        /// </summary>
        public bool loadScene(PvgRenderGraph renderGraph)
        {
            bool success = false;

            try
            {
                using BinaryReader binaryReader = new BinaryReader(File.Open(renderGraph.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                // The using declaration disposes the reader and its file stream at the end of the
                // try block, after serialise has finished; FileShare.ReadWrite lets the file stay
                // open for writing elsewhere while it is read.
                m_BinaryReader = binaryReader;

                success = serialise(renderGraph);
            }
            catch (FileNotFoundException)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileMissing;
                return false;
            }

            return success;
        }

        /// <summary>
        /// Loads only the buckets of the file at filePath, keeping their vertex, normal and index
        /// arrays; open errors are handled as in loadScene.
        /// </summary>
        public bool loadGeometryBucketCollection(string filePath, GeometryBucketCollection geometryBucketCollection)
        {
            bool success = false;

            try
            {
                using BinaryReader binaryReader = new BinaryReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                m_BinaryReader = binaryReader;

                success = serialise(geometryBucketCollection);
            }
            catch (FileNotFoundException)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileMissing;
                return false;
            }

            return success;
        }

        private bool serialise(GeometryBucketCollection geometryBucketCollection)
        {
            //Header
            bool success;

            try
            {
                // Null tables make serialiseHeader read both metadata tables without storing them
                // and skip the product version check, so this path accepts files of any product
                // version.
                if (!serialiseHeader(null, null))
                {
                    return false;
                }

                uint nFunctionSerialiseVersion = 0;
                // Passing 0 accepts only version 0 of the root section; a higher version fails
                // with SError_FormatVersion.
                if (!serialiseObjectNameAndVersion(strRenderGraphSerialisation, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                // True makes each bucket keep its bulk byte arrays instead of skipping past them.
                bool loadData = true;
                success = serialiseGeometryBucketCollection(geometryBucketCollection, loadData);
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return success;
        }

        /// <summary>
        /// Scene read: the header into the graph's metadata and attribute extents, the root tag,
        /// the bucket headers, then the node tree. The buckets come first in the file, so they must
        /// be consumed before the node tree can be reached.
        /// </summary>
        private bool serialise(PvgRenderGraph renderGraph)
        {
            bool success = false;

            //Header
            try
            {
                if (!serialiseHeader(renderGraph.MetaData, renderGraph.AttributeExtents))
                {
                    return false;
                }

                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strRenderGraphSerialisation, ref nFunctionSerialiseVersion))
                {
                    return false;
                }


                //BucketCollection
                GeometryBucketCollection geometryBucketCollection = new GeometryBucketCollection();
                // False skips each bucket's bulk arrays by moving the stream position, so only the
                // bucket headers are parsed; this local collection is used only for its
                // SceneOffset.
                bool loadData = false;
                success = serialiseGeometryBucketCollection(geometryBucketCollection, loadData);
                if (success)
                {
                    // The offset is scaled by METRES_TO_FEET before being stored on the graph, and
                    // the node tree is read only if every bucket was read.
                    renderGraph.SceneOffset = geometryBucketCollection.SceneOffset * ZenteVelDirectContext3DServer.METRES_TO_FEET;

                    //RenderGraph
                    success = serialiseRenderGraph(renderGraph.SceneRoot, renderGraph.VertexBufferBlocks);
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return success;
        }

        /// <summary>
        /// Reads a bucket count and that many buckets, appending each to the collection in file
        /// order.
        /// </summary>
        private bool serialiseGeometryBucketCollection(GeometryBucketCollection geometryBucketCollection, bool loadData)
        {
            try
            {
                uint nFunctionSerialiseVersion = 1;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometryBucketCollection, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                ulong count = 0;
                // Version 0 files store no count and hold exactly one bucket; version 1 stores a
                // UInt64 count first. A count of zero adds nothing and succeeds.
                if (nFunctionSerialiseVersion < 1)
                {
                    count = 1;
                }
                else
                {
                    count = m_BinaryReader.ReadUInt64();
                }
                for (ulong i = 0; i < count; i++)
                {
                    GeometryBucket geometryBucket = geometryBucketCollection == null ? null : new GeometryBucket();
                    if (!serialiseGeometryBucket(geometryBucket, loadData))
                    {
                        return false;
                    }
                    if (geometryBucket != null)
                    {
                        geometryBucketCollection.AddGeometryBucket(geometryBucket);
                    }
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one bucket: three doubles of scene offset, the geometry type, a texture set, then
        /// the bulk data. The offset, traits and texture set are stored on the bucket whatever
        /// loadData is; only the bulk arrays depend on it.
        /// </summary>
        private bool serialiseGeometryBucket(GeometryBucket geometryBucket, bool loadData)
        {
            uint nFunctionSerialiseVersion;
            try
            {
                nFunctionSerialiseVersion = 1;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometryBucket, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                //Scene Offset
                double x = m_BinaryReader.ReadDouble();
                double y = m_BinaryReader.ReadDouble();
                double z = m_BinaryReader.ReadDouble();
                XYZ sceneOffset = new XYZ(x, y, z);

                //GeometryTraits - read only
                RenderGraphGeometryTypeEnum geometryType;
                // Version 0 buckets store no type and are taken as surfaces; version 1 stores the
                // enum value as an Int32 and casts it directly.
                if (nFunctionSerialiseVersion < 1)
                {
                    geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Surfaces;
                }
                else
                {
                    geometryType = (RenderGraphGeometryTypeEnum)m_BinaryReader.ReadInt32();
                }
                GeometryTraits geometryTraits = new GeometryTraits(geometryType);

                //GlobalTextureSet - read only
                GlobalTextureSet globalTextureSet = new GlobalTextureSet();
                // The texture set must be consumed before the bucket data, which follows it in the
                // stream.
                if (!serialiseGlobalTextureSet(globalTextureSet))
                {
                    return false;
                }

                //Populate object or blank
                geometryBucket.SceneOffset = sceneOffset;
                geometryBucket.Traits = geometryTraits;
                geometryBucket.GlobalTextureSet = globalTextureSet;
                // Passing null tells serialiseGeometryBucketData to skip the arrays rather than
                // read them.
                GeometryBucket serialiseGeometryBucket = loadData == true ? geometryBucket : null;
                if (!serialiseGeometryBucketData(serialiseGeometryBucket))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the node tree section: it opens with the same tag as the file header, followed by
        /// a UInt64 whose value is not used, then the root group node. By this point the bucket
        /// section has already been consumed.
        /// </summary>
        private bool serialiseRenderGraph(RenderGraphNode sceneRoot, List<IVertexBufferBlock> vertexBufferBlocks)
        {
            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseHeader, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                m_BinaryReader.ReadUInt64();
                // Reset here so IndicesCount covers only the triangle ranges of this tree.
                m_IndicesCount = 0;

                if (!serialiseRenderGraphGroupNode(sceneRoot, vertexBufferBlocks))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the file header: its tag, a UTF-8 string that is discarded, the metadata table and
        /// the attribute-extents table, in that order. A null table has its values read and
        /// dropped. The product version check runs only when zentevelMetaData is given, after both
        /// tables are read.
        /// </summary>
        private bool serialiseHeader(ZentevelMetaData zentevelMetaData, MetaDataTable attributeExtents)
        {
            bool success = false;

            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseHeader, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                readUTF8String();

                success = serialiseMetaDataTable(zentevelMetaData);
                if (success)
                {
                    success = serialiseMetaDataTable(attributeExtents);
                }

                // The file version from the loaded metadata is compared with PVG_SOFTWARE_VERSION,
                // and a newer file fails with SError_ProductVersion. A version that does not
                // parse, or that lacks a second number when the first numbers match, throws and
                // ends as SError_FileCorrupt.
                if (success && zentevelMetaData != null)
                {
                    string loadedFileVersion = zentevelMetaData.getFileVersion();
                    if (!checkFileVersions(PVG_SOFTWARE_VERSION, loadedFileVersion))
                    {
                        m_SerialisationError = SerialisationErrorEnum.SError_ProductVersion;
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return success;
        }

        /// <summary>
        /// Reads a section tag and its UInt32 version. The ref argument brings in the highest
        /// version the caller can parse and gives back the version actually found, so callers can
        /// branch for older layouts. Example: serialiseGeometryBucket passes 1, and a version 0
        /// section leaves 0, so the caller takes the type as surfaces instead of reading it. A
        /// wrong tag, or a version above the passed one, fails with SError_FormatVersion.
        /// </summary>
        private bool serialiseObjectNameAndVersion(string strFunctionSerialiseName, ref uint nFunctionSerialiseVersion)
        {
            string strIncomingSerialiseName = readUTF8String();

            //Check whether the name doesnt match that we are expecting.
            if (strIncomingSerialiseName != strFunctionSerialiseName)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FormatVersion;
                return false;
            }

            uint nIncomingSerialiseVersion = m_BinaryReader.ReadUInt32();

            //Check whether the incoming version is newer than the we are expecting and return if it is.
            if (nIncomingSerialiseVersion > nFunctionSerialiseVersion)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FormatVersion;
                return false;
            }

            //Otherwise update our version return abd indicate success.
            nFunctionSerialiseVersion = nIncomingSerialiseVersion;
            return true;
        }

        /// <summary>
        /// Splits on dots and parses each part as an unsigned integer, appending in order; "2.10"
        /// gives [2, 10]. An empty or non-numeric part makes uint.Parse throw, which reaches the
        /// caller's catch.
        /// </summary>
        private void extractFileVersionNumbers(string strFileVersion, List<UInt32> fileVersions)
        {
            string[] list = strFileVersion.Split('.');

            foreach (var c in list)
            {
                uint a = uint.Parse(c);
                fileVersions.Add(a);
            }
        }

        private void extractFileVersionNumbers(string strCurrentFileVersion, string strLoadedFileVersion, List<UInt32> currentFileVersions, List<UInt32> loadedFileVersions)
        {
            extractFileVersionNumbers(strCurrentFileVersion, currentFileVersions);
            extractFileVersionNumbers(strLoadedFileVersion, loadedFileVersions);
        }

        /// <summary>
        /// True when the loaded version is not newer than the current one. It compares the first
        /// numbers and, only if they are equal, the second; later numbers are ignored. With current
        /// 1.3, loaded 0.9 passes on the first number and 1.2 or 1.3 on the second, while 1.4 and
        /// 2.0 fail.
        /// </summary>
        private bool checkFileVersions(string strCurrentFileVersion, string strLoadedFileVersion)
        {
            List<UInt32> currentFileVersions = new List<uint>();
            List<UInt32> loadedFileVersions = new List<uint>();

            extractFileVersionNumbers(strCurrentFileVersion, strLoadedFileVersion, currentFileVersions, loadedFileVersions);

            if (currentFileVersions[0] > loadedFileVersions[0])
            {
                return true;
            }

            if ((currentFileVersions[0] == loadedFileVersions[0]) && (currentFileVersions[1] >= loadedFileVersions[1]))
            {
                return true;
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Returns count * elementSize as a long after checking that this many bytes remain between
        /// the position and the end of the stream; otherwise it throws EndOfStreamException, which
        /// the calling reader records as SError_FileCorrupt. Example: with 100 bytes left and an
        /// element size of 12, count 8 gives 96, while count 9 throws because 9 &gt; 100 / 12 = 8.
        /// </summary>
        private long byteLengthWithinStream(ulong count, ulong elementSize)
        {
            Stream stream = m_BinaryReader.BaseStream;
            ulong remaining = (ulong)Math.Max(0L, stream.Length - stream.Position);
            // Comparing against remaining / elementSize avoids computing the product before it is
            // known to fit. An elementSize of zero always passes and yields 0.
            if (elementSize != 0 && count > remaining / elementSize)
            {
                throw new EndOfStreamException();
            }
            return (long)(count * elementSize);
        }

        /// <summary>
        /// Reads an Int32 byte length, then that many bytes decoded as ASCII. A length of zero
        /// gives an empty string, and a negative length becomes a huge ulong that makes
        /// byteLengthWithinStream throw.
        /// </summary>
        private string readASCIIString()
        {
            int length = m_BinaryReader.ReadInt32();
            byte[] bytes = m_BinaryReader.ReadBytes(checked((int)byteLengthWithinStream((ulong)length, 1)));

            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Same layout as readASCIIString but decoded as UTF-8; every section tag is read this way.
        /// </summary>
        private string readUTF8String()
        {
            int length = m_BinaryReader.ReadInt32();
            byte[] bytes = m_BinaryReader.ReadBytes(checked((int)byteLengthWithinStream((ulong)length, 1)));

            return Encoding.UTF8.GetString(bytes);
        }

         /// <summary>
         /// Reads 16 bytes as an Int32, two Int16 values and eight bytes, in the field order of the
         /// Guid constructor used. If fewer than eight bytes remain, ReadBytes returns a short
         /// array and the constructor throws ArgumentException.
         /// </summary>
         private Guid readGuid()
        {

            int a = m_BinaryReader.ReadInt32();
            short b = m_BinaryReader.ReadInt16();
            short c = m_BinaryReader.ReadInt16();
            byte[] d = m_BinaryReader.ReadBytes(8);

            return new Guid(a, b, c, d);
        }

        /// <summary>
        /// Reads an Int32 property count, then for each property an ASCII name, an Int32 type code
        /// and a value whose size depends on the type. A null table still consumes every value,
        /// which keeps the stream aligned for the next section. It has no catch of its own, so read
        /// errors surface in the calling reader.
        /// </summary>
        private bool serialiseMetaDataTable(MetaDataTable metaDataTable)
        {
            uint nFunctionSerialiseVersion = 0;
            if (!serialiseObjectNameAndVersion(strSerialiseMetaDataTable, ref nFunctionSerialiseVersion))
            {
                return false;
            }

            // A zero or negative count reads no properties and succeeds.
            int propertyCount = m_BinaryReader.ReadInt32();
            for (int p = 0; p < propertyCount; p++)
            {
                string propertyName = readASCIIString();
                MetaAttributeValueTypeEnum propertyType = (MetaAttributeValueTypeEnum)m_BinaryReader.ReadInt32();
                switch (propertyType)
                {
                    case MetaAttributeValueTypeEnum.PROPTYPE_INTEGER32:
                        {
                            int thisVal = m_BinaryReader.ReadInt32();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_INTEGER64:
                        {
                            Int64 thisVal = m_BinaryReader.ReadInt64();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_BOOL:
                        {
                            bool thisVal = m_BinaryReader.ReadBoolean();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_ASCII:
                        {
                            string thisVal = readASCIIString();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_SINGLE:
                        {
                            float thisVal = m_BinaryReader.ReadSingle();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_DOUBLE:
                        {
                            double thisVal = m_BinaryReader.ReadDouble();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_VECTOR3D:
                        {
                            double x = m_BinaryReader.ReadDouble();
                            double y = m_BinaryReader.ReadDouble();
                            double z = m_BinaryReader.ReadDouble();
                            Vector3d thisVal = new Vector3d(x, y, z);
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_UINTEGER32:
                        {
                            uint thisVal = m_BinaryReader.ReadUInt32();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_UINTEGER64:
                        {
                            UInt64 thisVal = m_BinaryReader.ReadUInt64();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, (float)thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_MATRIX4X4:
                        {
                            // Sixteen doubles, read as four rows of four and 128 bytes in all,
                            // with each row placed into the matrix by setRow.
                            Matrix4d thisVal = new Matrix4d();
                            for (int m = 0; m < 4; m++)
                            {
                                double x = m_BinaryReader.ReadDouble();
                                double y = m_BinaryReader.ReadDouble();
                                double z = m_BinaryReader.ReadDouble();
                                double v = m_BinaryReader.ReadDouble();
                                Vector4d rowVal = new Vector4d(x, y, z, v);
                                thisVal.setRow(m, rowVal);
                            }
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_VECTOR2D:
                        {
                            double x = m_BinaryReader.ReadDouble();
                            double y = m_BinaryReader.ReadDouble();
                            Vector2d thisVal = new Vector2d(x, y);
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_UNICODE:
                        {
                            string thisVal = readUTF8String();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_ASCII_ENCRYPTED:
                        {
                            string thisVal = readASCIIString();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    case MetaAttributeValueTypeEnum.PROPTYPE_GUID:
                        {
                            Guid thisVal = readGuid();
                            if (metaDataTable != null)
                            {
                                metaDataTable.setProperty(propertyName, thisVal);
                            }
                            break;
                        }

                    // The value's size is unknown for these codes, so the rest of the stream
                    // cannot be located and the table fails.
                    case MetaAttributeValueTypeEnum.PROPTYPE_UNDEFINED:
                    default:
                        return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Reads a texture set and skips its pixel data. It holds a UInt64 level count, then for
        /// each level an Int32 unit and its textures. Each texture gives a width and height
        /// (UInt32) and bytes per texel (UInt16), followed by width * height * bytesPerTexel bytes
        /// of texels.
        /// </summary>
        private bool serialiseGlobalTextureSet(GlobalTextureSet globalTextureSet)
        {
            try
            {
                uint nFunctionSerialiseVersion = 1;
                if (!serialiseObjectNameAndVersion(strSerialiseTextureSet, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                UInt64 levelCount = m_BinaryReader.ReadUInt64();
                for (UInt64 i = 0; i < levelCount; i++)
                {
                    int unit = m_BinaryReader.ReadInt32();

                    UInt64 textures = 0;
                    // Version 0 levels hold exactly one texture and store no count; version 1
                    // stores a UInt64 count.
                    if (nFunctionSerialiseVersion < 1)
                    {
                        textures = 1;
                    }
                    else
                    {
                        textures = m_BinaryReader.ReadUInt64();
                    }

                    for (UInt64 j = 0; j < textures; j++)
                    {
                        // Version 1 puts an extra UInt64 before each texture's size fields; it is
                        // read and dropped.
                        if (nFunctionSerialiseVersion >= 1)
                        {
                            m_BinaryReader.ReadUInt64();
                        }

                        uint w = m_BinaryReader.ReadUInt32();
                        uint h = m_BinaryReader.ReadUInt32();
                        UInt16 bytesPerTexel = m_BinaryReader.ReadUInt16();
                        // Texels are skipped by moving the stream position. Example: 256 by 128 at
                        // 4 bytes per texel skips 131072 bytes, and a size past the end of the
                        // stream throws instead of seeking beyond it.
                        long size = byteLengthWithinStream(checked((ulong)w * h), bytesPerTexel);

                        m_BinaryReader.BaseStream.Position += size;
                    }
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }


            return true;
        }
        /// <summary>
        /// Reads or skips the bulk arrays, with counts given up front. Vertices and normals take 12
        /// bytes each (three floats), colours and texture coordinates 8 bytes, and indices 4 bytes.
        /// Colours, texture coordinates and texture coordinate indices are always skipped. A null bucket skips
        /// everything.
        /// </summary>
        private bool serialiseGeometryBucketData(GeometryBucket geometryBucket)
        {
            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometryBucketData, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                // Seven UInt64 counts come first: vertices, normals, colours, texture coordinates,
                // vertex indices, normal indices and texture coordinate indices. The arrays follow
                // in the same order with no padding, so each one, read or skipped, must be
                // consumed before the next begins.
                UInt64 count = m_BinaryReader.ReadUInt64();

                UInt64 lastDefinedNormal = m_BinaryReader.ReadUInt64();
                UInt64 lastDefinedColour = m_BinaryReader.ReadUInt64();
                UInt64 lastDefinedTextureCoordinate = m_BinaryReader.ReadUInt64();
                UInt64 indexCount = m_BinaryReader.ReadUInt64();

                UInt64 normalIndexCount = m_BinaryReader.ReadUInt64();
                UInt64 textureCoordinateIndexCount = m_BinaryReader.ReadUInt64();

                // Reading converts the byte length to int under checked, so an array over
                // int.MaxValue bytes throws OverflowException and the read fails as corrupt; the
                // skipping branch has no such limit. Example: 1000 vertices take 12000 bytes.
                if (geometryBucket != null)
                {
                    byte[] vertices = m_BinaryReader.ReadBytes(checked((int)byteLengthWithinStream(count, 4 * 3)));
                    geometryBucket.Vertices = vertices;
                }
                else
                {
                    m_BinaryReader.BaseStream.Position += byteLengthWithinStream(count, 4 * 3);
                }

                if (geometryBucket != null)
                {
                    byte[] normals = m_BinaryReader.ReadBytes(checked((int)byteLengthWithinStream(lastDefinedNormal, 4 * 3)));
                    geometryBucket.Normals = normals;
                }
                else
                {
                    m_BinaryReader.BaseStream.Position += byteLengthWithinStream(lastDefinedNormal, 4 * 3);
                }

                // Colours and texture coordinates are skipped in both modes, so a bucket never
                // receives them.
                m_BinaryReader.BaseStream.Position += byteLengthWithinStream(lastDefinedColour, 4 * 2);
                m_BinaryReader.BaseStream.Position += byteLengthWithinStream(lastDefinedTextureCoordinate, 4 * 2);

                if (geometryBucket != null)
                {
                    byte[] vertexIndices = m_BinaryReader.ReadBytes(checked((int)byteLengthWithinStream(indexCount, 4)));
                    geometryBucket.VertexIndices = vertexIndices;
                }
                else
                {
                    m_BinaryReader.BaseStream.Position += byteLengthWithinStream(indexCount, 4);
                }

                if (geometryBucket != null)
                {
                    byte[] normalIndices = m_BinaryReader.ReadBytes(checked((int)byteLengthWithinStream(normalIndexCount, 4)));
                    geometryBucket.NormalIndices = normalIndices;
                }
                else
                {
                    m_BinaryReader.BaseStream.Position += byteLengthWithinStream(normalIndexCount, 4);
                }

                // Texture coordinate indices end the section and are skipped in both modes.
                m_BinaryReader.BaseStream.Position += byteLengthWithinStream(textureCoordinateIndexCount, 4);
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;

            }

            return true;
        }
        /// <summary>
        /// Reads the fields shared by group and geometry nodes: tag, UTF-8 name, a boolean that is
        /// read and not used, the node's metadata table, then its rendering preferences. The name
        /// is stored before the table is read, so a later failure leaves the node partly filled.
        /// </summary>
        private bool serialiseRenderGraphNode(RenderGraphNode renderGraphNode)
        {
            bool success = false;

            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseRenderGraphNode, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                string name = readUTF8String();
                renderGraphNode.Name = name;

                bool subsetNode = m_BinaryReader.ReadBoolean();

                success = serialiseMetaDataTable(renderGraphNode.MetaData);
                if (success)
                {
                    success = serialiseRenderingPreferences(renderGraphNode);
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return success;
        }

        /// <summary>
        /// Reads a group node's common fields and then its children, recursing for child groups.
        /// Each child is a PvgRenderGraphNode sharing the same vertex buffer block list, and it is
        /// added to Children before its contents are read, so a failure leaves a partly read child
        /// in the tree.
        /// </summary>
        private bool serialiseRenderGraphGroupNode(RenderGraphNode renderGraphNode, List<IVertexBufferBlock> vertexBufferBlock)
        {
            try
            {
                // Throws InsufficientExecutionStackException when group nesting gets deep enough
                // to risk overflowing the stack; the catch below turns that into
                // SError_FileCorrupt.
                RuntimeHelpers.EnsureSufficientExecutionStack();

                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseRenderGraphGroupNode, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                if (!serialiseRenderGraphNode(renderGraphNode))
                {
                    return false;
                }

                UInt64 childrenCount = m_BinaryReader.ReadUInt64();
                for (int count = 0; count < (int)childrenCount; count++)
                {
                    RenderGraphNode childRenderGraphNode = new PvgRenderGraphNode(renderGraphNode, vertexBufferBlock);
                    renderGraphNode.Children.Add(childRenderGraphNode);

                    // An Int32 node type comes before each child. Only group and geometry nodes
                    // are known; any other value fails because the child's size is unknown.
                    NodeTypeEnum nodeType = (NodeTypeEnum)m_BinaryReader.ReadInt32();
                    switch (nodeType)
                    {
                        case NodeTypeEnum.GroupNode:
                            if (!serialiseRenderGraphGroupNode(childRenderGraphNode, vertexBufferBlock))
                            {
                                return false;
                            }
                            break;

                        case NodeTypeEnum.GeometryNode:
                            if (!serialiseRenderGraphGeometryNode(childRenderGraphNode))
                            {
                                return false;
                            }
                            break;

                        default:
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads three optional values, each behind a boolean presence flag: surface colour and
        /// line colour as four floats (red, green, blue, alpha), then line thickness as one float.
        /// Alpha is read only to stay aligned, and an absent value leaves the node's current one
        /// unchanged.
        /// </summary>
        private bool serialiseRenderingPreferences(RenderGraphNode renderGraphNode)
        {
            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseRenderingPreferences, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                bool octreeSurfaces = m_BinaryReader.ReadBoolean();
                if (octreeSurfaces)
                {
                    float r = m_BinaryReader.ReadSingle();
                    float g = m_BinaryReader.ReadSingle();
                    float b = m_BinaryReader.ReadSingle();
                    float a = m_BinaryReader.ReadSingle();
                    // Each channel is scaled to a byte and truncated: 0.5 gives 127.5 and then
                    // 127, while 1.0 gives 255.
                    renderGraphNode.SurfaceColor = new Color((byte)(r * 255d), (byte)(g * 255d), (byte)(b * 255d));
                }

                bool lineColour = m_BinaryReader.ReadBoolean();
                if (lineColour)
                {
                    float r = m_BinaryReader.ReadSingle();
                    float g = m_BinaryReader.ReadSingle();
                    float b = m_BinaryReader.ReadSingle();
                    float a = m_BinaryReader.ReadSingle();
                    renderGraphNode.LineColor = new Color((byte)(r * 255d), (byte)(g * 255d), (byte)(b * 255d));
                }

                bool lineThickness = m_BinaryReader.ReadBoolean();
                if (lineThickness)
                {
                    float thickness = m_BinaryReader.ReadSingle();
                    renderGraphNode.LineThickness = thickness;
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }


            return true;
        }

        /// <summary>
        /// Reads a geometry node: its tag, the common node fields, then its geometry model, whose
        /// sets supply the node's triangle ranges.
        /// </summary>
        private bool serialiseRenderGraphGeometryNode(RenderGraphNode renderGraphNode)
        {
            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseRenderGraphGeometryNode, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                if (!serialiseRenderGraphNode(renderGraphNode))
                {
                    return false;
                }

                if (!serialiseGeometryModel(renderGraphNode))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }


            return true;
        }

        /// <summary>
        /// Reads a UInt64 collection count. A count of zero reads nothing more; a non-zero count
        /// reads one geometry collection into the node.
        /// </summary>
        private bool serialiseGeometryModel(RenderGraphNode renderGraphNode)
        {
            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometryModel, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                UInt64 collectionCount = m_BinaryReader.ReadUInt64();
                if (collectionCount > 0 && !serialiseGeometryCollection(renderGraphNode))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads a UInt64 set count and that many geometry sets, each adding the ranges it keeps to
        /// the same node's Geometry list.
        /// </summary>
        private bool serialiseGeometryCollection(RenderGraphNode renderGraphNode)
        {
            try
            {
                uint nFunctionSerialiseVersion = 0;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometryCollection, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                UInt64 setCount = m_BinaryReader.ReadUInt64();
                for (UInt64 i = 0; i < setCount; i++)
                {
                    if (!serialiseGeometrySet(renderGraphNode))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }


            return true;
        }

        /// <summary>
        /// Reads one geometry set: its geometry type, a list of data source entries that are read
        /// and dropped, then its geometry ranges.
        /// </summary>
        private bool serialiseGeometrySet(RenderGraphNode renderGraphNode)
        {
            try
            {
                uint nFunctionSerialiseVersion = 1;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometrySet, ref nFunctionSerialiseVersion))
                {
                    return false;
                }

                int spaceIndex = m_BinaryReader.ReadInt32();
                RenderGraphGeometryTypeEnum geometryType;
                // Version 0 stores a space index instead of the type: 0 lines, 1 surfaces, 2
                // points, 3 text, anything else unknown. Version 1 stores the enum value itself.
                if (nFunctionSerialiseVersion < 1)
                {
                    switch (spaceIndex)
                    {
                        case 0:
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Lines;
                            break;
                        case 1:
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Surfaces;
                            break;
                        case 2:
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Points;
                            break;
                        case 3:
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Text;
                            break;
                        default:
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Unknown;
                            break;
                    }

                    // In version 0 a texture flag follows the index; when it is set, surfaces
                    // become textured surfaces and every other type becomes unknown. Example:
                    // index 1 with the flag gives Textured_Surfaces, and index 0 with the flag
                    // gives Unknown.
                    bool textureOffsets = m_BinaryReader.ReadBoolean();
                    if (textureOffsets)
                    {
                        if (geometryType == RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Surfaces)
                        {
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Textured_Surfaces;
                        }
                        else
                        {
                            geometryType = RenderGraphGeometryTypeEnum.RenderGraphGeometryType_Unknown;
                        }
                    }
                }
                else
                {
                    geometryType = (RenderGraphGeometryTypeEnum)spaceIndex;
                }

                GeometryTraits geometryTraits = new GeometryTraits(geometryType);

                // Each data source entry is an Int32, followed in version 1 by a UInt64, and none
                // of it is kept. A zero or negative count reads no entries.
                int requiredDataSource = m_BinaryReader.ReadInt32();
                for (int i = 0; i < requiredDataSource; i++)
                {
                    m_BinaryReader.ReadInt32();

                    if (nFunctionSerialiseVersion >= 1)
                    {
                        m_BinaryReader.ReadUInt64();
                    }
                }

                // Every range must be read, including ones that are dropped, to reach the next set
                // in the stream.
                UInt64 metaDataCount = m_BinaryReader.ReadUInt64();
                for (UInt64 i = 0; i < metaDataCount; i++)
                {
                    RenderGraphGeometry geometry = null;
                    if (!serialiseGeometryMetaData(renderGraphNode, out geometry))
                    {
                        return false;
                    }
                    // A range is kept only when geometryTraits.containsSurfaces() is true and its
                    // Count is a multiple of three, so Count 300 is kept and 301 dropped. Dropped
                    // ranges have already been added to IndicesCount.
                    if (geometryTraits.containsSurfaces() && geometry != null && (geometry.Count % 3 == 0L))
                    {
                        renderGraphNode.Geometry.Add(geometry);
                    }
                }
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
                return false;
            }


            return true;
        }

        //Deserialise a RenderGraphGeometryMetaData node object.
        private bool serialiseGeometryMetaData(RenderGraphNode renderGraphNode, out RenderGraphGeometry renderGraphGeometry)
        {
            // Reads one geometry range: extents, triangle start and count, labels, then a metadata
            // table that is read and dropped. The out value is set as soon as the range is built,
            // even if later reads fail, so callers check the return value before using it. The
            // method returns the table read's result, or false after any exception.
            bool success = false;
            renderGraphGeometry = null;

            try
            {
                uint nFunctionSerialiseVersion = 2;
                if (!serialiseObjectNameAndVersion(strSerialiseGeometryMetaData, ref nFunctionSerialiseVersion))
                {
                    return success;
                }

                //Read Geometry head (max and min extents)
                if (nFunctionSerialiseVersion < 2)
                {
                    // Versions 0 and 1 store the six extent values as floats (24 bytes) and
                    // version 2 as doubles (48 bytes); all of them are discarded.
                    m_BinaryReader.ReadSingle();
                    m_BinaryReader.ReadSingle();
                    m_BinaryReader.ReadSingle();
                    m_BinaryReader.ReadSingle();
                    m_BinaryReader.ReadSingle();
                    m_BinaryReader.ReadSingle();
                }
                else
                {
                    m_BinaryReader.ReadDouble();
                    m_BinaryReader.ReadDouble();
                    m_BinaryReader.ReadDouble();
                    m_BinaryReader.ReadDouble();
                    m_BinaryReader.ReadDouble();
                    m_BinaryReader.ReadDouble();
                }

                uint triangleStart = m_BinaryReader.ReadUInt32();

                // Version 0 has two extra UInt32 fields after the start; they are read and not
                // used.
                if (nFunctionSerialiseVersion == 0)
                {
                    UInt32 debugStart = m_BinaryReader.ReadUInt32();
                    UInt32 debugSize = m_BinaryReader.ReadUInt32();
                }

                uint triangleCount = m_BinaryReader.ReadUInt32();
                // Added before the range is built or filtered, so IndicesCount counts every range
                // read.
                m_IndicesCount += triangleCount;

                renderGraphGeometry = new RenderGraphGeometry(triangleStart, triangleCount);

                //Read in any MetaData labels that have been associated with this range of geometry
                //(If any exist)
                int metaDataLabelCount = (int)m_BinaryReader.ReadUInt64();
                // The label count is a UInt64 cast to int, and each label is an ASCII string that
                // is read and dropped.
                for (int i = 0; i < metaDataLabelCount; i++)
                {
                    string metaDataLabel = readASCIIString();
                }

                //Read in the MetaData table that belongs with the Geometry range.
                success = serialiseMetaDataTable(null);
            }
            catch (Exception)
            {
                m_SerialisationError = SerialisationErrorEnum.SError_FileCorrupt;
            }

            return success;
        }
    }
}
