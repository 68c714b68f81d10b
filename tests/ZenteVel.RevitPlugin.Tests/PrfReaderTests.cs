/*
 * Checks how PRF files are judged on reading. Each unreadable variant that TestFiles writes must
 * set a specific SerialisationError when parsed. It must also make the app's loader return null
 * and print a message. An older format version must still load without error.
 */
using System;
using System.IO;
using Xunit;
using ZenteVel.RevitPlugin.Prf;

namespace ZenteVel.RevitPlugin.Tests
{
    public class PrfReaderTests : IDisposable
    {
        private readonly PluginHost m_Host = new PluginHost();

        public void Dispose() => m_Host.Dispose();

        /// <summary>
        /// The rows are a newer file version, a newer plug-in format number, an unknown hierarchy
        /// block name, and a file cut to its first 40 bytes.
        /// </summary>
        [Theory]
        [InlineData("1.3", 1u, "hierarchy", 0, "SError_FileVersion", "version 1.3 has a newer file format")]
        [InlineData("1.2", 2u, "hierarchy", 0, "SError_FormatVersion", "has a newer file format")]
        [InlineData("1.2", 1u, "hierarchies", 0, "SError_FormatVersion", "has a newer file format")]
        [InlineData("1.2", 1u, "hierarchy", 40, "SError_FileCorrupt", "may be corrupt or damaged")]
        public void UnreadableFile_SetsItsErrorAndIsReported(string fileVersion, uint pluginVersion, string hierarchyBlock, int truncateTo, string error, string message)
        {
            string path = m_Host.Path("model.prf");
            TestFiles.WritePrf(path, new double[] { 0, 0, 0 }, new[] { new PrfLayer() }, fileVersion, pluginVersion, hierarchyBlock);
            if (truncateTo > 0)
                File.WriteAllBytes(path, File.ReadAllBytes(path)[..truncateTo]);
            StringWriter output = new StringWriter();
            Console.SetOut(output);

            Assert.Equal(error, new PrfRenderGraph(path).SerialisationError.ToString());
            Assert.Null(m_Host.Invoke("loadPrfRenderGraph", path));
            Assert.Contains(message, output.ToString());
        }

        [Fact]
        public void OlderFile_LoadsWithoutPropertySets()
        {
            string path = m_Host.Path("model.prf");
            TestFiles.WritePrf(path, new double[] { 0, 0, 0 }, new[] { new PrfLayer() }, "0.9", 0);

            PrfRenderGraph renderGraph = new PrfRenderGraph(path);

            Assert.Equal(RevitPluginSerialisation.SerialisationErrorEnum.SError_NoError, renderGraph.SerialisationError);
            // The older file has no property sets, yet the node two levels below the root still
            // reports its three vertices.
            Assert.Equal(3ul, renderGraph.SceneRoot.Children[0].Children[0].VertexCount);
        }
    }
}
