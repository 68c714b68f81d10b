/*
 * Checks how a layer read from a PRF file becomes DirectShapes in a Revit document: added at once,
 * added through the queued external event, refused when the file is damaged, and turned into a
 * family instance. Each test gets a new PluginHost and writes building.prf with the position
 * (100,0,0) and one layer of two objects. It links that file to a newly opened document and gives
 * its server a user translation of (0,0,10). The expected vertices are therefore the file's points
 * moved by (100,0,10).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin.Tests
{
    public class AddToDocumentTests : IDisposable
    {
        private readonly PluginHost m_Host = new PluginHost();
        /// <summary>
        /// Chunk(3) in assertAdded reads these floats as xyz points, so the first object holds 3
        /// points and the second holds 6.
        /// </summary>
        private readonly PrfLayer m_Walls = new PrfLayer
        {
            Objects = new[] { new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new float[] { 0, 0, 2, 1, 0, 2, 0, 1, 2, 1, 0, 2, 1, 1, 2, 0, 1, 2 } },
            ObjectIds = new[] { Guid.NewGuid(), Guid.NewGuid() },
            Normals = true
        };
        private readonly string m_Path;
        private readonly Document m_Document;

        public AddToDocumentTests()
        {
            m_Path = m_Host.Path("building.prf");
            TestFiles.WritePrf(m_Path, new double[] { 100, 0, 0 }, new[] { m_Walls });
            m_Document = m_Host.OpenDocument().Document;
            m_Host.Link(m_Document, m_Host.Model(m_Path, FileTypeEnum.Prf));
            m_Host.Server(m_Path).SetUserTransform(m_Document, Transform.CreateTranslation(new XYZ(0, 0, 10)));
        }

        public void Dispose() => m_Host.Dispose();

        /// <summary>
        /// Takes the layer node two levels below the scene root, so it relies on the graph putting
        /// the single layer first under the first child.
        /// </summary>
        private PrfBuildingElementNode walls => (PrfBuildingElementNode)m_Host.Graph(m_Path).SceneRoot.Children[0].Children[0];

        /// <summary>
        /// Keeps only DirectShapes whose ApplicationId is the plug-in's, so other shapes in the
        /// document are not counted.
        /// </summary>
        private List<DirectShape> added() => new FilteredElementCollector(m_Document).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(shape => shape.ApplicationId == "ZenteVelRevitPlugin").ToList();

        private void assertAdded()
        {
            List<DirectShape> shapes = added();
            // Compares the ids in order, so the shapes must come back from the collector in the
            // same order as the layer's objects.
            Assert.Equal(m_Walls.ObjectIds.Select(id => id.ToString()), shapes.Select(shape => shape.ApplicationDataId));
            for (int i = 0; i < shapes.Count; i++)
            {
                Assert.Equal(("Walls", BuiltInCategory.OST_Walls), (shapes[i].Name, shapes[i].Category.BuiltInCategory));
                IList<XYZ> vertices = ((Mesh)shapes[i].get_Geometry(new Options()).Single()).Vertices;
                // For example, the second object's point (1,0,2) is expected at (101,0,12), within
                // 1e-6 per coordinate.
                Assert.Equal(m_Walls.Objects[i].Chunk(3).Select(p => new XYZ(p[0] + 100, p[1], p[2] + 10)), vertices, (a, b) => a.IsAlmostEqualTo(b, 1e-6));
            }
        }

        [Fact]
        public void AddLayer_MakesOneDirectShapePerObject_AtTheDrawnPlace_InTheMappedCategory()
        {
            ZenteVelExternalApp.AddLayerGeometryToDocument(m_Document, m_Host.Graph(m_Path), walls, "Walls");

            assertAdded();
        }

        [Fact]
        public void QueuedAddLayer_AddsTheSameWhenItsEventRuns()
        {
            // The private method is called by name and only queues the work, so nothing is added
            // until the event's Run is called with the UIApplication.
            m_Host.Invoke("injectGeometryIntoDocument", m_Document, m_Host.Graph(m_Path), walls, "Walls");
            Assert.Empty(added());

            ((ExternalEvent)m_Host.Get("m_InjectGeometryEvent")).Run(m_Host.UIApplication);

            assertAdded();
        }

        [Fact]
        public void AddLayer_DamagedGeometry_AddsNothingAndReportsIt()
        {
            // Cuts the last 20 bytes off the file, so reading the geometry fails; the unknown
            // category name is also passed in this case.
            File.WriteAllBytes(m_Path, File.ReadAllBytes(m_Path)[..^20]);
            StringWriter output = new StringWriter();
            Console.SetOut(output);

            ZenteVelExternalApp.AddLayerGeometryToDocument(m_Document, m_Host.Graph(m_Path), walls, "No Such Category");

            Assert.Empty(added());
            Assert.Contains("Failed to read geometry for layer \"Walls\"", output.ToString());
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void ConvertToFamily_LoadsTheFamilyAndPlacesAnInstance(bool useDirectShapeCategory, bool replaceElement)
        {
            ZenteVelExternalApp.AddLayerGeometryToDocument(m_Document, m_Host.Graph(m_Path), walls, "Walls");
            DirectShape shape = added()[0];
            string template = m_Host.Path("Generic Model.rft");
            // An empty template file is enough here; only its path must exist.
            File.WriteAllText(template, "");
            Level level;
            using (Transaction transaction = new Transaction(m_Document, "Levels"))
            {
                transaction.Start();
                // The level, at 3, is created in a committed transaction of its own before the
                // conversion runs.
                level = Level.Create(m_Document, 3);
                transaction.Commit();
            }

            FamilyInstance instance = ConvertToFamilyCommand.ConvertToFamily(m_Document, shape, template, "Wall Object", level, useDirectShapeCategory, replaceElement);

            Assert.Equal("Wall Object", instance.Symbol.Family.Name);
            Assert.Equal(level.Id, instance.LevelId);
            Assert.Equal(shape.get_Geometry(new Options()), instance.Symbol.get_Geometry(new Options()));
            Assert.Equal(useDirectShapeCategory ? BuiltInCategory.OST_Walls : BuiltInCategory.OST_GenericModel, instance.Category.BuiltInCategory);
            Assert.Equal(replaceElement, m_Document.GetElement(shape.Id) == null);
        }
    }
}
