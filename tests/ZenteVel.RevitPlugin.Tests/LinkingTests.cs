/*
 * Exercises the plug-in's linking path end to end through PluginHost. Each test opens a document
 * and links PRF or PVG models, then checks the DirectContext3D servers, the DirectShape boxes that
 * frame and persist each model, and the vertices a server draws. Before each test the constructor
 * writes two fixture files into the host's temp folder. The PRF is placed at (100, 200, 0) and
 * holds a default layer and a two-triangle slab layer. The PVG is placed at (1, 2, 3) and holds
 * six vertices split into a Road range and a Kerb range. Drawn points are compared in order, after
 * each buffer's world transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Xunit;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin.Tests
{
    public class LinkingTests : IDisposable
    {
        /// <summary>
        /// These are the failure definition ids that the updater is expected to post when a user
        /// deletes or copies a box; posted failures are matched against them in this order.
        /// </summary>
        private static readonly Guid DELETE_FAILURE = new Guid("3885DC91-5A3A-4A7E-BB8E-CB528C272CD1");
        private static readonly Guid COPY_FAILURE = new Guid("F1A056D4-8AF5-4F23-A9BD-A32AF5F5F4E6");

        /// <summary>
        /// Each test gets its own host, and so its own temp folder, plug-in state and file paths;
        /// Dispose tears them down.
        /// </summary>
        private readonly PluginHost m_Host = new PluginHost();
        private readonly PrfLayer m_Walls = new PrfLayer();
        /// <summary>
        /// Eighteen floats make six vertices, two triangles at z = 1 spanning 0 to 2 in x and y;
        /// with the PRF origin (100, 200, 0) they give the model's upper bound (102, 202, 1).
        /// </summary>
        private readonly PrfLayer m_Slabs = new PrfLayer { Name = "Slabs", Element = "ifcSlab", Objects = new[] { new float[] { 0, 0, 1, 2, 0, 1, 0, 2, 1, 2, 0, 1, 2, 2, 1, 0, 2, 1 } } };
        private readonly string m_PrfPath;
        private readonly string m_PvgPath;

        public LinkingTests()
        {
            m_PrfPath = m_Host.Path("building.prf");
            // The origin is added to every PRF vertex with no unit conversion, as the expected
            // drawn points show.
            TestFiles.WritePrf(m_PrfPath, new double[] { 100, 200, 0 }, new[] { m_Walls, m_Slabs });
            m_PvgPath = m_Host.Path("site.pvg");
            // Road covers the first three vertices and Kerb the last three, as hiding Kerb in
            // Draw_VisibleLayersOnly shows.
            TestFiles.WritePvg(m_PvgPath, new double[] { 1, 2, 3 }, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 2, 1, 0, 1, 2, 0 }, new[] { ("Road", 0u, 3u), ("Kerb", 3u, 3u) });
        }

        public void Dispose() => m_Host.Dispose();

        /// <summary>
        /// Searches the graph loaded for the file depth first and returns the first node with that
        /// name, or null; it throws if no graph is loaded for the path.
        /// </summary>
        private RenderGraphNode layer(string path, string name) => find(m_Host.Graph(path).SceneRoot, name);

        private static RenderGraphNode find(RenderGraphNode node, string name)
        {
            if (node.Name == name)
                return node;
            // Select is lazy, so FirstOrDefault stops at the first child subtree that yields a
            // match, which makes this a pre-order search.
            return node.Children.Select(child => find(child, name)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// Maps each buffer's local vertices through that buffer's own WorldTransform and
        /// concatenates them in draw order, so tests see positions as placed in the model.
        /// </summary>
        private static List<XYZ> world(IList<DrawnBuffer> drawn) => drawn.SelectMany(buffer => buffer.Vertices.Select(buffer.WorldTransform.OfPoint)).ToList();

        /// <summary>
        /// Order matters: after the counts agree, points are compared pairwise within a tolerance
        /// of 1e-5.
        /// </summary>
        private static void assertPoints(IEnumerable<XYZ> expected, IEnumerable<XYZ> actual)
        {
            Assert.Equal(expected.Count(), actual.Count());
            foreach (var pair in expected.Zip(actual))
                Assert.True(pair.First.IsAlmostEqualTo(pair.Second, 1e-5), pair.First + " != " + pair.Second);
        }

        [Fact]
        public void Link_LoadsGraphsStartsServersAndFramesEachModel_AndUnlinkRemovesThem()
        {
            Document document = m_Host.OpenDocument().Document;

            // CenterToCenter is given only to the PVG, so the stored positioning is checked
            // against a value other than the default.
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf), m_Host.Model(m_PvgPath, FileTypeEnum.Pvg, PositioningEnum.CenterToCenter));

            Guid prfServer = m_Host.Server(m_PrfPath).GetServerId(), pvgServer = m_Host.Server(m_PvgPath).GetServerId();
            Assert.Contains(prfServer, PluginHost.DirectContext3DService.GetActiveServerIds());
            Assert.Contains(pvgServer, PluginHost.DirectContext3DService.GetActiveServerIds());
            // The box carries the model's settings, so restoring from it must give back the same
            // path, file type and positioning.
            CoordinationModel stored = CoordinationModelPersistor.Instance.RestoreCoordinationModel(m_Host.Box(document, m_PvgPath));
            Assert.Equal((m_PvgPath, FileTypeEnum.Pvg, PositioningEnum.CenterToCenter), (stored.FilePath, stored.FileType, stored.Positioning));
            // Initial bounds cover both PRF layers even though neither is visible yet: walls reach
            // (101, 201, 0) and slabs reach (102, 202, 1), after the origin offset.
            Outline outline = m_Host.Server(m_PrfPath).GetInitialBoundingBox(document);
            assertPoints(new[] { new XYZ(100, 200, 0), new XYZ(102, 202, 1) }, new[] { outline.MinimumPoint, outline.MaximumPoint });
            DirectShape prfBox = m_Host.Box(document, m_PrfPath);
            // The box is named after the file and keeps the full path in its Mark parameter.
            Assert.Equal(("building.prf", m_PrfPath), (prfBox.Name, prfBox.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()));

            // Relinking with only the PRF drops the PVG's box and server but keeps the PRF's
            // server under the same id.
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));

            Assert.Null(m_Host.Box(document, m_PvgPath));
            Assert.Null(PluginHost.DirectContext3DService.GetServer(pvgServer));
            Assert.NotNull(m_Host.Box(document, m_PrfPath));
            Assert.Contains(prfServer, PluginHost.DirectContext3DService.GetActiveServerIds());
        }

        [Fact]
        public void Link_FileThatFailsToLoad_IsReportedAndGetsNoServer()
        {
            Document document = m_Host.OpenDocument().Document;
            // Three bytes are too short to read as a PRF, so loading fails before a graph exists.
            File.WriteAllBytes(m_PrfPath, new byte[] { 1, 2, 3 });
            StringWriter output = new StringWriter();
            // Load failures are written to the console, so the console is captured to check the
            // message.
            Console.SetOut(output);

            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));

            Assert.Contains("Failed to read PRF file", output.ToString());
            Assert.Equal(LoadedEnum.UnLoaded, ZenteVelExternalApp.IsLoaded(m_PrfPath));
            Assert.Null(m_Host.Box(document, m_PrfPath));
        }

        [Fact]
        public void Link_PvgFilesThatFailToLoad_AreReportedAndGetNoBox_BesideAGoodModel()
        {
            Document document = m_Host.OpenDocument().Document;
            // These are three ways to fail: no such file, no such folder, and a file that declares
            // format version 1.4.
            string missing = m_Host.Path("missing.pvg"), noFolder = m_Host.Path(Path.Combine("gone", "site.pvg")), newer = m_Host.Path("newer.pvg");
            TestFiles.WritePvg(newer, new double[] { 0, 0, 0 }, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new[] { ("Road", 0u, 3u) }, "1.4");
            StringWriter output = new StringWriter();
            Console.SetOut(output);

            m_Host.Link(document, m_Host.Model(m_PvgPath, FileTypeEnum.Pvg), m_Host.Model(missing, FileTypeEnum.Pvg), m_Host.Model(noFolder, FileTypeEnum.Pvg), m_Host.Model(newer, FileTypeEnum.Pvg));

            Assert.Contains("could not be found: \"" + missing, output.ToString());
            Assert.Contains("newer file format than that supported by this software: \"" + newer, output.ToString());
            // Split yields one more piece than there are matches, so this checks that each of the
            // three failures is reported exactly once.
            Assert.Equal(3, output.ToString().Split("Failed to load PVG file").Length - 1);
            foreach (string failed in new[] { missing, noFolder, newer })
                Assert.Equal((LoadedEnum.UnLoaded, null), (ZenteVelExternalApp.IsLoaded(failed), m_Host.Box(document, failed)));
            Assert.NotNull(m_Host.Box(document, m_PvgPath));
            // The good PVG still loads beside the failures and draws all six vertices, since both
            // of its ranges are visible by default.
            Assert.Equal(6, world(m_Host.Draw(document, m_PvgPath)).Count);
        }

        [Fact]
        public void Link_TexturedPvg_IsReadPastItsTextureCoordinates()
        {
            // This rewrites the PVG with texture coordinates; the drawn points only match if the
            // reader accounts for them.
            TestFiles.WritePvg(m_PvgPath, new double[] { 1, 2, 3 }, new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new[] { ("Road", 0u, 3u) }, textureCoordinates: 3);
            Document document = m_Host.OpenDocument().Document;

            m_Host.Link(document, m_Host.Model(m_PvgPath, FileTypeEnum.Pvg));

            // Expected points are (0,0,0), (1,0,0) and (0,1,0) shifted by the origin (1, 2, 3) and
            // then scaled by the metres-to-feet factor.
            double feet = ZenteVelDirectContext3DServer.METRES_TO_FEET;
            assertPoints(new[] { new XYZ(1, 2, 3), new XYZ(2, 2, 3), new XYZ(1, 3, 3) }.Select(p => p * feet), world(m_Host.Draw(document, m_PvgPath)));
        }

        [Fact]
        public void Link_FilesHeldOpenByAnotherReader_LoadAndDraw()
        {
            Document document = m_Host.OpenDocument().Document;

            // Another handle holds each file open for reading with read sharing only, so loading
            // must open the files for reading without asking for write access.
            using (File.Open(m_PrfPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (File.Open(m_PvgPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf), m_Host.Model(m_PvgPath, FileTypeEnum.Pvg));
                layer(m_PrfPath, "Walls").IsVisible = true;

                // The three PRF vertices are the Walls triangle; the six PVG vertices are both of
                // its ranges.
                Assert.Equal((3, 6), (world(m_Host.Draw(document, m_PrfPath)).Count, world(m_Host.Draw(document, m_PvgPath)).Count));
            }
        }

        [Fact]
        public void Bounds_UnderARotatedProjectLocation_AndForAnUnregisteredDocument_BoundTheModel()
        {
            Document document = m_Host.OpenDocument().Document;
            // A quarter turn about Z: (x, y, z) goes to (-y, x, z).
            Transform quarterTurn = Transform.Identity;
            quarterTurn.BasisX = new XYZ(0, 1, 0);
            quarterTurn.BasisY = new XYZ(-1, 0, 0);
            // Giving the document this project location makes its bounds rotate by the location's
            // transform.
            document.ActiveProjectLocation = new ProjectLocation(quarterTurn);
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));
            ZenteVelDirectContext3DServer server = m_Host.Server(m_PrfPath);

            // Both bounding-box queries apply the rotation: (100, 200, 0) maps to (-200, 100, 0)
            // and (102, 202, 1) maps to (-202, 102, 1), so the new minimum is (-202, 100, 0) and
            // the maximum is (-200, 102, 1).
            foreach (Outline outline in new[] { server.GetInitialBoundingBox(document), server.GetBoundingBox(new View(document)) })
                assertPoints(new[] { new XYZ(-202, 100, 0), new XYZ(-200, 102, 1) }, new[] { outline.MinimumPoint, outline.MaximumPoint });

            // A document with no linked model set gets the model's unrotated bounds from the same
            // server.
            Document unregistered = m_Host.OpenDocument("other.rvt").Document;
            foreach (Outline outline in new[] { server.GetInitialBoundingBox(unregistered), server.GetBoundingBox(new View(unregistered)) })
                assertPoints(new[] { new XYZ(100, 200, 0), new XYZ(102, 202, 1) }, new[] { outline.MinimumPoint, outline.MaximumPoint });
        }

        [Fact]
        public void Link_OriginToInternalOriginWithoutSharedCoordinatesModel_IsFramedAndDrawnAtItsSceneOffset()
        {
            Document document = m_Host.OpenDocument().Document;

            // With OriginToInternalOrigin and no shared coordinates, the model still gets a box.
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf, PositioningEnum.OriginToInternalOrigin));

            Assert.NotNull(m_Host.Box(document, m_PrfPath));
            layer(m_PrfPath, "Walls").IsVisible = true;
            // The expected points are the Walls triangle (0,0,0), (1,0,0), (0,1,0) plus the offset
            // (100, 200, 0).
            assertPoints(new[] { new XYZ(100, 200, 0), new XYZ(101, 200, 0), new XYZ(100, 201, 0) }, world(m_Host.Draw(document, m_PrfPath)));
        }

        [Fact]
        public void Draw_VisibleLayersOnly_PlacedByPositioningAndUserTransform()
        {
            Document document = m_Host.OpenDocument().Document;
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf), m_Host.Model(m_PvgPath, FileTypeEnum.Pvg, PositioningEnum.CenterToCenter));
            // PRF layers start hidden, so nothing is drawn yet.
            Assert.Empty(world(m_Host.Draw(document, m_PrfPath)));

            RenderGraphNode slabs = layer(m_PrfPath, "Slabs");
            // Vertex buffers are built only when a visible layer is first drawn.
            Assert.Null(slabs.VertexBufferBlocks);
            slabs.IsVisible = true;
            // The user transform adds to the positioning, so each slab point gets +100 and +200
            // from the origin and +10 in z.
            m_Host.Server(m_PrfPath).SetUserTransform(document, Transform.CreateTranslation(new XYZ(0, 0, 10)));

            assertPoints(m_Slabs.Objects[0].Chunk(3).Select(p => new XYZ(p[0] + 100, p[1] + 200, p[2] + 10)), world(m_Host.Draw(document, m_PrfPath)));
            Assert.NotNull(slabs.VertexBufferBlocks);

            // Running the event first handles whatever was queued so far, so a pending flag
            // afterwards can only come from hiding Kerb.
            ExternalEvent persistEvent = (ExternalEvent)m_Host.Get("m_PersistNodeVisibilityEvent");
            persistEvent.Run(m_Host.UIApplication);
            layer(m_PvgPath, "Kerb").IsVisible = false;
            Assert.True(persistEvent.IsPending);
            double feet = ZenteVelDirectContext3DServer.METRES_TO_FEET;
            // With Kerb hidden only Road's three vertices are drawn, offset by (1, 2, 3) and
            // scaled to feet.
            assertPoints(new[] { new XYZ(1, 2, 3), new XYZ(2, 2, 3), new XYZ(1, 3, 3) }.Select(p => p * feet), world(m_Host.Draw(document, m_PvgPath)));
        }

        /// <summary>
        /// 30000 triangles make 90000 vertices, more than the 65535 the first block takes, so they
        /// need two blocks.
        /// </summary>
        [Theory]
        [InlineData(30000, 2)]
        // 65535 vertices end exactly on the first block's boundary.
        [InlineData(21845, 1)]
        public void Draw_LargeLayer_SpansBlocksOfSplitSize(int triangles, int blocks)
        {
            // The buffer holds three floats per vertex and three vertices per triangle; values
            // cycle from 0 to 6 so positions vary along the buffer.
            float[] points = new float[3 * 3 * triangles];
            for (int i = 0; i < points.Length; i++)
                points[i] = i % 7;
            // Normals are turned on for this layer, yet the drawn positions must still match the
            // written points one for one.
            PrfLayer large = new PrfLayer { Objects = new[] { points }, Normals = true };
            TestFiles.WritePrf(m_PrfPath, new double[] { 0, 0, 0 }, new[] { large });
            Document document = m_Host.OpenDocument().Document;
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));

            layer(m_PrfPath, "Walls").IsVisible = true;
            IList<DrawnBuffer> drawn = m_Host.Draw(document, m_PrfPath);

            // The block count is read after drawing, since blocks are built on first draw.
            Assert.Equal(blocks, layer(m_PrfPath, "Walls").VertexBufferBlocks.Count);
            assertPoints(points.Chunk(3).Select(p => new XYZ(p[0], p[1], p[2])), world(drawn));
        }

        [Fact]
        public void Visibility_IsQueuedOncePerGraph_PersistedInTheBox_AndRestored()
        {
            UIDocument uiDocument = m_Host.OpenDocument();
            m_Host.Link(uiDocument.Document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));
            ExternalEvent persistEvent = (ExternalEvent)m_Host.Get("m_PersistNodeVisibilityEvent");
            PersistNodeVisibilityEventHandler handler = (PersistNodeVisibilityEventHandler)m_Host.Get("m_PersistNodeVisibilityEventHandler");

            layer(m_PrfPath, "Walls").IsVisible = true;
            // The panel's tree marks the storey and the site above a partly shown layer set as mixed.
            layer(m_PrfPath, "Level 1").IsVisible = null;
            layer(m_PrfPath, "Site").IsVisible = null;
            // Three changes queue only one job for the graph, so AddJobToQueue returns false while
            // the graph is already waiting.
            Assert.True(persistEvent.IsPending);
            Assert.False(handler.AddJobToQueue(m_Host.Graph(m_PrfPath)));

            // Running the event writes the graph's visibility into its box and empties the queue.
            persistEvent.Run(m_Host.UIApplication);

            DirectShape box = m_Host.Box(uiDocument.Document, m_PrfPath);
            // Only the explicitly shown Walls id is stored; the mixed (null) nodes are not.
            Assert.Equal(new[] { m_Walls.Id.ToString() }, DirectShapeDataPersistor.Instance.RestoreNodeVisibility(box));
            // The queue is empty again, so the same graph can be added anew.
            Assert.True(handler.AddJobToQueue(m_Host.Graph(m_PrfPath)));
            layer(m_PrfPath, "Walls").IsVisible = false;
            layer(m_PrfPath, "Slabs").IsVisible = true;
            // Restoring from the box overrides the live changes, bringing back Walls shown and
            // Slabs hidden because Slabs is not in the stored list.
            m_Host.BoundingBoxManager.RestoreNodeVisibility(uiDocument.Document, m_Host.Graph(m_PrfPath));
            Assert.Equal((true, false), (layer(m_PrfPath, "Walls").IsVisible, layer(m_PrfPath, "Slabs").IsVisible));
        }

        [Fact]
        public void Reopen_RestoresModelsFromBoxes_SaveAsRecomputesRelativePath_CloseDropsServer()
        {
            UIDocument uiDocument = m_Host.OpenDocument();
            Document document = uiDocument.Document;
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf, PositioningEnum.CenterToCenter));
            // Dropping the servers acts like a reopen: the model is unloaded while its box stays
            // in the document.
            m_Host.Invoke("unregisterServers", document);
            Assert.Equal(LoadedEnum.UnLoaded, ZenteVelExternalApp.IsLoaded(m_PrfPath));

            // Models are rebuilt from the boxes alone, and the CenterToCenter positioning
            // survives.
            m_Host.Link(document, m_Host.BoundingBoxManager.RestoreCoordinationModels(uiDocument).ToArray());
            Assert.Equal(PositioningEnum.CenterToCenter, Assert.Single(ZenteVelExternalApp.GetOrCreateCoordinationModelSet(document)).Positioning);
            Assert.Equal(LoadedEnum.Loaded, ZenteVelExternalApp.IsLoaded(m_PrfPath));
            // The document and the model share the test folder, so the stored relative path is the
            // current folder.
            Assert.Equal("." + Path.DirectorySeparatorChar, CoordinationModelPersistor.Instance.RestoreCoordinationModel(m_Host.Box(document, m_PrfPath)).RelativePath);

            string savedAs = Path.Combine(m_Host.Folder, "saved", "project.rvt");
            // Saving into a subfolder recomputes the path relative to the new location, which is
            // one level up.
            m_Host.Invoke("OnDocumentSavingAs", null, new DocumentSavingAsEventArgs(document, savedAs));
            Assert.Equal(".." + Path.DirectorySeparatorChar, CoordinationModelPersistor.Instance.RestoreCoordinationModel(m_Host.Box(document, m_PrfPath)).RelativePath);

            Guid server = m_Host.Server(m_PrfPath).GetServerId();
            // Closing unregisters the document's server and unloads its model.
            m_Host.Invoke("OnDocumentClosing", null, new DocumentClosingEventArgs(document));
            Assert.Null(PluginHost.DirectContext3DService.GetServer(server));
            Assert.Equal(LoadedEnum.UnLoaded, ZenteVelExternalApp.IsLoaded(m_PrfPath));
        }

        [Fact]
        public void MovingTheBox_MovesTheDrawnModel()
        {
            Document document = m_Host.OpenDocument().Document;
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));
            DirectShape box = m_Host.Box(document, m_PrfPath);
            Transform moved = Transform.CreateTranslation(new XYZ(5, 0, 0));

            using (Transaction transaction = new Transaction(document, "Move"))
            {
                transaction.Start();
                box.SetShape(DirectShape.CreateGeometryInstance(document, m_PrfPath, moved));
                // The updater is run by hand inside the transaction, with the box reported as a
                // geometry change.
                m_Host.BoundingBoxManager.Execute(new UpdaterData(document, new ElementId[0], new ElementId[0], new[] { box.Id }, Element.GetChangeTypeGeometry()));
                transaction.Commit();
            }

            // The model's full transform follows the box: the origin (100, 200, 0) plus the move
            // of 5 in x gives (105, 200, 0).
            Assert.True(m_Host.Server(m_PrfPath).GetFullTransform(document).AlmostEqual(Transform.CreateTranslation(new XYZ(105, 200, 0))));
            // Moving the box is an accepted edit, so no failure is posted.
            Assert.Empty(document.PostedFailures);
        }

        [Fact]
        public void UserDeleteOrCopyOfABox_PostsFailure_PluginRemovalDoesNot()
        {
            Document document = m_Host.OpenDocument().Document;
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf), m_Host.Model(m_PvgPath, FileTypeEnum.Pvg));
            DirectShape box = m_Host.Box(document, m_PrfPath);
            // The PVG box id is kept before relinking removes that box, so its removal can be
            // reported as the plug-in's own.
            ElementId removedId = m_Host.Box(document, m_PvgPath).Id;
            m_Host.Link(document, m_Host.Model(m_PrfPath, FileTypeEnum.Prf));
            DirectShape copy;

            using (Transaction transaction = new Transaction(document, "User edit"))
            {
                transaction.Start();
                copy = DirectShape.CreateElementInstance(document, box.GetTypeId(), box.Category.Id, m_PrfPath, Transform.Identity);
                // Copying the application ids makes the new element look like a copy of the
                // model's box.
                copy.ApplicationId = box.ApplicationId;
                copy.ApplicationDataId = box.ApplicationDataId;
                // The updater sees one added copy and two deletions: the PVG box removed by
                // relinking and the PRF box reported as deleted here.
                m_Host.BoundingBoxManager.Execute(new UpdaterData(document, new[] { copy.Id }, new[] { removedId, box.Id }, new ElementId[0]));
                transaction.Commit();
            }

            // Only the user's changes post failures, delete before copy; the relink's removal of
            // the PVG box posts nothing.
            Assert.Equal(new[] { DELETE_FAILURE, COPY_FAILURE }, document.PostedFailures.Select(failure => failure.GetFailureDefinitionId().Guid));
            // The delete failure names the PRF box as its failing element.
            Assert.Equal(box.Id, document.PostedFailures[0].GetFailingElements().Single());
            // The copy is taken out of the document again.
            Assert.Null(document.GetElement(copy.Id));
        }
    }
}
