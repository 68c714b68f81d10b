/*
 * Checks the plug-in's ribbon commands against a host that plays Revit: transform import, export
 * and reset on a model's bounding box, availability rules, the dockable pane toggle, view refresh
 * and the update check. Each test opens a document and writes a.prf and b.prf, placed at (10,0,0)
 * and (0,20,0); a test links them only when it needs them. Transform changes reach a model's
 * server only after the bounding-box updater has run. updaterCall plays that step inside a
 * transaction, as the host would do after a change.
 */
using System;
using System.IO;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZenteVel.RevitPlugin.Tests
{
    public class CommandTests : IDisposable
    {
        private readonly PluginHost m_Host = new PluginHost();
        private readonly UIDocument m_UIDocument;
        private readonly string m_PathA;
        private readonly string m_PathB;

        public CommandTests()
        {
            m_UIDocument = m_Host.OpenDocument();
            m_PathA = m_Host.Path("a.prf");
            m_PathB = m_Host.Path("b.prf");
            TestFiles.WritePrf(m_PathA, new double[] { 10, 0, 0 }, new[] { new PrfLayer() });
            TestFiles.WritePrf(m_PathB, new double[] { 0, 20, 0 }, new[] { new PrfLayer() });
        }

        public void Dispose() => m_Host.Dispose();

        /// <summary>
        /// Sets the selection first, because several commands act on or check the selected
        /// elements; the returned message is discarded.
        /// </summary>
        private Result execute(IExternalCommand command, params ElementId[] selection)
        {
            m_UIDocument.Selection.SetElementIds(selection);
            string message = null;
            return command.Execute(new ExternalCommandData(m_Host.UIApplication), ref message, new ElementSet());
        }

        /// <summary>
        /// The host's part after a box changes: its updater call with the geometry change.
        /// </summary>
        private void updaterCall(DirectShape box)
        {
            using (Transaction transaction = new Transaction(box.Document, "Updater"))
            {
                transaction.Start();
                // The box is passed as the only modified element, with no added or deleted ids,
                // and with the geometry change type.
                m_Host.BoundingBoxManager.Execute(new UpdaterData(box.Document, new ElementId[0], new ElementId[0], new[] { box.Id }, Element.GetChangeTypeGeometry()));
                transaction.Commit();
            }
        }

        [Fact]
        public void ResetExportImport_CarryTheTransformBetweenModelsAndTheirServers()
        {
            Document document = m_UIDocument.Document;
            m_Host.Link(document, m_Host.Model(m_PathA, FileTypeEnum.Prf), m_Host.Model(m_PathB, FileTypeEnum.Prf));
            DirectShape boxA = m_Host.Box(document, m_PathA), boxB = m_Host.Box(document, m_PathB);
            string rotation = m_Host.Path("rotation.csv");
            // Three basis rows and then the origin, so BasisX is (0,1,0), BasisY is (-1,0,0) and
            // the origin is (3,4,5).
            File.WriteAllLines(rotation, new[] { "0,1,0", "-1,0,0", "0,0,1", "3,4,5" });

            Assert.Equal(Result.Succeeded, ImportTransformCommand.ImportTransform(document, boxA, rotation));
            updaterCall(boxA);
            string exported = m_Host.Path("exported.csv");
            ZenteVelExternalApp.ExportBoundingBoxTransform(document, boxA, exported);
            ZenteVelExternalApp.ImportBoundingBoxTransform(document, boxB, exported);
            updaterCall(boxB);

            Transform userTransform = m_Host.BoundingBoxManager.GetUserTransform(boxA);
            Assert.True(new XYZ(0, 1, 0).IsAlmostEqualTo(userTransform.BasisX) && new XYZ(3, 4, 5).IsAlmostEqualTo(userTransform.Origin));
            Assert.True(userTransform.AlmostEqual(m_Host.BoundingBoxManager.GetUserTransform(boxB)));
            // The full transform is the user transform applied after the file's own placement: B's
            // origin goes to (0,20,0), then to 20·BasisY plus the origin, which is (-17,4,5).
            Assert.True(m_Host.Server(m_PathB).GetFullTransform(document).AlmostEqual(userTransform * Transform.CreateTranslation(new XYZ(0, 20, 0))));
            Assert.True(m_Host.Server(m_PathA).GetFullTransform(document).AlmostEqual(userTransform * Transform.CreateTranslation(new XYZ(10, 0, 0))));

            // Resetting A returns its server to the plain (10,0,0) placement, while B keeps the
            // transform it imported.
            Assert.Equal(Result.Succeeded, execute(new ResetTransformCommand(), boxA.Id));
            updaterCall(boxA);
            Assert.True(m_Host.Server(m_PathA).GetFullTransform(document).AlmostEqual(Transform.CreateTranslation(new XYZ(10, 0, 0))));
            Assert.True(m_Host.BoundingBoxManager.GetUserTransform(boxB).AlmostEqual(userTransform));
        }

        [Fact]
        public void ImportMalformedLine_NamesTheLineAndLeavesTheBox()
        {
            Document document = m_UIDocument.Document;
            m_Host.Link(document, m_Host.Model(m_PathA, FileTypeEnum.Prf));
            DirectShape box = m_Host.Box(document, m_PathA);
            string file = m_Host.Path("bad.csv");
            File.WriteAllLines(file, new[] { "1,0,0", "0,one,0", "0,0,1", "0,0,0" });

            FileFormatException error = Assert.Throws<FileFormatException>(() => ZenteVelExternalApp.ImportBoundingBoxTransform(document, box, file));
            Assert.StartsWith("Line 2 error reading Y component", error.Message);
            File.WriteAllLines(file, new[] { "1,0,0", "0,1", "0,0,1", "0,0,0" });
            // A line with two values makes the command wrapper return Failed instead of throwing,
            // and the box keeps the identity transform.
            Assert.Equal(Result.Failed, ImportTransformCommand.ImportTransform(document, box, file));
            Assert.True(m_Host.BoundingBoxManager.GetUserTransform(box).AlmostEqual(Transform.Identity));
        }

        [Fact]
        public void Availability_FollowsSelectionAndLinkedModels()
        {
            Document document = m_UIDocument.Document;
            UIApplication application = m_Host.UIApplication;
            // With no linked models, ShowAll and AddToDocument are unavailable.
            Assert.False(new ShowAllCommand().IsCommandAvailable(application, null));
            Assert.False(new AddToDocumentCommand().IsCommandAvailable(application, null));

            m_Host.Link(document, m_Host.Model(m_PathA, FileTypeEnum.Prf));
            Assert.True(new HideAllCommand().IsCommandAvailable(application, null));
            // ExportTransform stays unavailable after linking while nothing is selected; once the
            // box is selected, ImportTransform becomes available but ConvertToFamily does not.
            Assert.False(new ExportTransformCommand().IsCommandAvailable(application, null));
            m_UIDocument.Selection.SetElementIds(new[] { m_Host.Box(document, m_PathA).Id });
            Assert.True(new ImportTransformCommand().IsCommandAvailable(application, null));
            Assert.False(new ConvertToFamilyCommand().IsCommandAvailable(application, null));

            // With no active UI document, the toggle and reset commands report unavailable.
            application.ActiveUIDocument = null;
            Assert.False(new ToggleDockingPanelVisibilityCommand().IsCommandAvailable(application, null));
            Assert.False(new ResetTransformCommand().IsCommandAvailable(application, null));
        }

        private class PaneProvider : IDockablePaneProvider
        {
            /// <summary>
            /// Leaves VisibleByDefault false, so the pane is registered as hidden.
            /// </summary>
            public void SetupDockablePane(DockablePaneProviderData data) { }
        }

        [Fact]
        public void ToggleDockingPanel_ShowsAndHidesTheRegisteredPane()
        {
            // A new id is used on each run, because the stub's pane registry is static and
            // registering an id twice throws.
            DockablePaneId paneId = new DockablePaneId(Guid.NewGuid());
            m_Host.UIControlledApplication.RegisterDockablePane(paneId, "ZenteVel Coordination Models", new PaneProvider());
            // The plug-in's private pane id field is set and its pane lookup is called by name, so
            // the toggle command works on this pane.
            m_Host.Set("m_DockablePaneId", paneId);
            m_Host.Invoke("getDockablePane", m_UIDocument);
            DockablePane pane = m_Host.UIApplication.GetDockablePane(paneId);

            // The first toggle shows the hidden pane and the second hides it again.
            execute(new ToggleDockingPanelVisibilityCommand());
            Assert.True(pane.IsShown());
            execute(new ToggleDockingPanelVisibilityCommand());
            Assert.False(pane.IsShown());
        }

        [Fact]
        public void RefreshView_RedrawsTheOpenViews()
        {
            Assert.Equal(Result.Succeeded, execute(new RefreshViewCommand()));
            // The refresh command is expected to redraw the open views exactly once.
            Assert.Equal(1, m_UIDocument.OpenViewUpdates);
        }

        [Theory]
        [InlineData("1.0.0.1", true)]
        [InlineData("1.0.0.0", false)]
        [InlineData("0.9.9.9", false)]
        public void UpdateCheck_OffersOnlyANewerVersion(string version, bool newer)
        {
            string[] parts = version.Split('.');
            XmlDocument xml = new XmlDocument();
            // Builds the update feed's version element from the four dot-separated parts.
            xml.LoadXml("<version><majorVersion>" + parts[0] + "</majorVersion><minorVersion>" + parts[1] + "</minorVersion><revisionVersion>" + parts[2] + "</revisionVersion><buildVersion>" + parts[3] + "</buildVersion></version>");

            Assert.Equal(newer, new VersionChecker().newerVersionAvailable(xml.DocumentElement));
        }
    }
}
