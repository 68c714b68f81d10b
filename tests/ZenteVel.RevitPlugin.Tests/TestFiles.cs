using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenteVel.RevitPlugin.Tests
{
    /// <summary>
    /// One building element layer of a PRF file: its objects' triangles, three points (x, y, z) a
    /// triangle, and the object count of each.
    /// </summary>
    internal class PrfLayer
    {
        /// <summary>
        /// A fresh id per layer. Visibility is stored and restored by this id.
        /// </summary>
        public Guid Id = Guid.NewGuid();
        public string Name = "Walls";
        public string Element = "ifcWall";
        public string Type = "WallType::Basic 200";
        public float[][] Objects = { new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 } };
        public bool Normals;
        /// <summary>
        /// When null, each object gets a new id.
        /// </summary>
        public Guid[] ObjectIds;

        /// <summary>
        /// Three floats a point. Slabs' 18 floats give 6.
        /// </summary>
        public int VertexCount
        {
            get
            {
                int count = 0;
                foreach (float[] points in Objects)
                    count += points.Length / 3;
                return count;
            }
        }
    }

    /// <summary>
    /// Writes PRF and PVG files in the layouts that RevitPluginSerialisation and
    /// RenderGraphSerialisation read.
    /// </summary>
    internal static class TestFiles
    {
        public static Guid RootId = new Guid("11111111-2222-3333-4444-555555555555");

        /// <summary>
        /// A PRF string is an int32 byte count followed by UTF-16 bytes, so "hdr" takes 4 + 6
        /// bytes.
        /// </summary>
        private static void prfString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static void prfBlock(BinaryWriter writer, string name, uint version)
        {
            prfString(writer, name);
            writer.Write(version);
        }

        /// <summary>
        /// A scene centred on centre, with one storey holding the layers.
        /// </summary>
        public static void WritePrf(string path, double[] centre, PrfLayer[] layers, string fileVersion = "1.2", uint pluginVersion = 1, string hierarchyBlock = "hierarchy")
        {
            StringBuilder xml = new StringBuilder();
            // Site, then Level 1, then one building element a layer.
            xml.Append("<Hierarchy><HierarchyElement Id=\"" + RootId + "\" Name=\"Site\" Element=\"setSite\" Visible=\"True\">");
            xml.Append("<HierarchyElement Id=\"" + Guid.NewGuid() + "\" Name=\"Level 1\" Element=\"setBuildingStorey\" Visible=\"True\"><BuildingElements>");
            foreach (PrfLayer layer in layers)
                xml.Append("<BuildingElement Id=\"" + layer.Id + "\" Name=\"" + layer.Name + "\" Element=\"" + layer.Element + "\" Type=\"" + layer.Type + "\" Visible=\"True\" Colour=\"0.5,0.5,0.5,1\"/>");
            xml.Append("</BuildingElements></HierarchyElement></HierarchyElement></Hierarchy>");

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                prfBlock(writer, "hdr", 0);
                prfString(writer, fileVersion);
                prfString(writer, "9.0");
                prfBlock(writer, "prf", pluginVersion);
                prfBlock(writer, hierarchyBlock, 1);
                prfString(writer, xml.ToString());
                // Files with plug-in version 0 have no property sets block.
                if (pluginVersion > 0)
                {
                    prfBlock(writer, "propertysets", 0);
                    prfString(writer, "<PropertySets/>");
                }
                prfBlock(writer, "scene", 0);
                writer.Write((ulong)1);
                writer.Write(centre[0]);
                writer.Write(centre[1]);
                writer.Write(centre[2]);
                // Starting at the extremes lets the first point replace them. The bounds are raw
                // points plus the centre.
                double[] min = { double.MaxValue, double.MaxValue, double.MaxValue }, max = { double.MinValue, double.MinValue, double.MinValue };
                foreach (PrfLayer layer in layers)
                    foreach (float[] points in layer.Objects)
                        for (int i = 0; i < points.Length; i++)
                        {
                            // The position within each group of three picks the axis.
                            min[i % 3] = Math.Min(min[i % 3], points[i]);
                            max[i % 3] = Math.Max(max[i % 3], points[i]);
                        }
                for (int i = 0; i < 3; i++)
                    writer.Write(min[i] + centre[i]);
                for (int i = 0; i < 3; i++)
                    writer.Write(max[i] + centre[i]);

                prfBlock(writer, "index_table", 1);
                writer.Write((ulong)layers.Length);
                long[] positionFields = new long[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    prfString(writer, layers[i].Id.ToString());
                    writer.Write((ulong)layers[i].VertexCount);
                    writer.Write((ulong)layers[i].Objects.Length);
                    // The offset of each layer's geometry is unknown yet. A -1 goes in now and is
                    // patched below.
                    positionFields[i] = stream.Position;
                    writer.Write((long)-1);
                }

                for (int i = 0; i < layers.Length; i++)
                {
                    long position = stream.Position;
                    writeGeometry(writer, layers[i]);
                    // Writes back the absolute start of this layer's geometry, then returns to the
                    // end so the next block is appended.
                    stream.Position = positionFields[i];
                    writer.Write(position);
                    stream.Position = stream.Length;
                }
                // Flushed before the bytes are copied out.
                writer.Flush();
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        private static void writeGeometry(BinaryWriter writer, PrfLayer layer)
        {
            prfBlock(writer, "geometry", 1);
            prfBlock(writer, "vertices", 0);
            writer.Write(layer.Normals ? 3u : 1u);
            // With normals, each point is followed by a (0,0,1) normal, so 3 points count as 6.
            writer.Write((ulong)(layer.Normals ? 2 * layer.VertexCount : layer.VertexCount));
            foreach (float[] points in layer.Objects)
                for (int i = 0; i < points.Length; i += 3)
                {
                    writer.Write(points[i]);
                    writer.Write(points[i + 1]);
                    writer.Write(points[i + 2]);
                    if (layer.Normals)
                    {
                        writer.Write(0f);
                        writer.Write(0f);
                        writer.Write(1f);
                    }
                }
            prfBlock(writer, "counts", 0);
            writer.Write((ulong)layer.Objects.Length);
            foreach (float[] points in layer.Objects)
                writer.Write((uint)(points.Length / 3));
            prfBlock(writer, "guids", 0);
            writer.Write((ulong)layer.Objects.Length);
            for (int i = 0; i < layer.Objects.Length; i++)
                writer.Write((layer.ObjectIds != null ? layer.ObjectIds[i] : Guid.NewGuid()).ToByteArray());
        }

        private static void pvgString(BinaryWriter writer, string value)
        {
            // PVG strings are UTF-8, unlike the UTF-16 used in PRF.
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static void pvgBlock(BinaryWriter writer, string name, uint version)
        {
            pvgString(writer, name);
            writer.Write(version);
        }

        private static void metaDataTable(BinaryWriter writer, string fileVersion)
        {
            pvgBlock(writer, "mdt", 0);
            // Holds one entry only when a version is given.
            writer.Write(fileVersion == null ? 0 : 1);
            if (fileVersion != null)
            {
                pvgString(writer, "File.Version");
                writer.Write(3);
                pvgString(writer, fileVersion);
            }
        }

        private static void node(BinaryWriter writer, string name)
        {
            pvgBlock(writer, "rgn", 0);
            pvgString(writer, name);
            writer.Write(false);
            metaDataTable(writer, null);
            pvgBlock(writer, "rpr", 0);
            writer.Write(false);
            writer.Write(false);
            writer.Write(false);
        }

        /// <summary>
        /// A scene offset by offset metres whose surface bucket holds the triangles of points (in
        /// metres), indexed in order, with one geometry node a layer drawing the given index ranges
        /// (start, count). Textured geometry adds textureCoordinates texture coordinates and a
        /// texture coordinate index for each vertex index.
        /// </summary>
        public static void WritePvg(string path, double[] offset, float[] points, IList<(string Name, uint Start, uint Count)> layers, string fileVersion = "1.3", uint textureCoordinates = 0)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                pvgBlock(writer, "hdr", 0);
                pvgString(writer, "scene");
                metaDataTable(writer, fileVersion);
                metaDataTable(writer, null);
                pvgBlock(writer, "rgs", 0);

                pvgBlock(writer, "gbc", 1);
                writer.Write((ulong)1);
                pvgBlock(writer, "gb", 1);
                writer.Write(offset[0]);
                writer.Write(offset[1]);
                writer.Write(offset[2]);
                writer.Write(2);
                pvgBlock(writer, "ts", 1);
                writer.Write((ulong)0);
                pvgBlock(writer, "gbd", 0);
                // One index per point, so the vertex count is also the index count.
                ulong count = (ulong)points.Length / 3;
                writer.Write(count);
                writer.Write((ulong)0);
                writer.Write((ulong)0);
                writer.Write((ulong)textureCoordinates);
                writer.Write(count);
                writer.Write((ulong)0);
                // Textured geometry has one texture index per vertex index.
                writer.Write(textureCoordinates > 0 ? count : 0ul);
                foreach (float value in points)
                    writer.Write(value);
                // The texture coordinates are zeros, 8 bytes each.
                writer.Write(new byte[8 * textureCoordinates]);
                // Indices run in order, so a layer's index range selects file points directly.
                for (uint i = 0; i < count; i++)
                    writer.Write(i);
                // The texture indices are zeros, 4 bytes each.
                writer.Write(new byte[textureCoordinates > 0 ? 4 * count : 0]);

                pvgBlock(writer, "hdr", 0);
                writer.Write((ulong)0);
                pvgBlock(writer, "rggrp", 0);
                node(writer, "Scene");
                writer.Write((ulong)layers.Count);
                foreach (var layer in layers)
                {
                    writer.Write(1);
                    pvgBlock(writer, "rggn", 0);
                    node(writer, layer.Name);
                    pvgBlock(writer, "gm", 0);
                    writer.Write((ulong)1);
                    pvgBlock(writer, "gc", 0);
                    writer.Write((ulong)1);
                    pvgBlock(writer, "gs", 1);
                    writer.Write(2);
                    writer.Write(0);
                    writer.Write((ulong)1);
                    pvgBlock(writer, "gmd", 2);
                    for (int i = 0; i < 6; i++)
                        writer.Write(0.0);
                    // Kerb's (3, 3) draws indices 3, 4 and 5.
                    writer.Write(layer.Start);
                    writer.Write(layer.Count);
                    writer.Write((ulong)0);
                    metaDataTable(writer, null);
                }
            }
        }
    }
}
