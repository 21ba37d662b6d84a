/*
 * Opens a small sequence file through the scene definition window's view model, created by
 * reflection as the tray does, and checks what it lists. The file has two top-level scenes, plus
 * one sequence whose own nested scene "One" must not appear among the scenes. Each test instance
 * writes into its own temporary folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BelvaBex;
using Xunit;

namespace SyreTra.Tests.Windows
{
    public class SceneDefinitionTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps parallel runs from sharing a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "scenedef_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // An IOException here is swallowed so that a file still held open does not fail the
            // test after its asserts.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void EditorOpensTheSequenceFileWithItsScenesAndSequences()
        {
            Directory.CreateDirectory(_dir);
            string show = Path.Combine(_dir, "show.xml");
            File.WriteAllText(show, "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<Evvarix><Sequences>" +
                "<Sequence name=\"Loop\"><Scenes groups=\"1\"><Scene name=\"One\"><Setting brightness=\"10\"/></Scene></Scenes></Sequence>" +
                "</Sequences><Scenes groups=\"3\"><Scene name=\"Warm\"><Setting cct=\"3000\" brightness=\"80\"/></Scene>" +
                "<Scene name=\"Red\"><Setting rgb=\"255,0,0\"/></Scene></Scenes></Evvarix>");

            // The window's view model, as the tray opens it (no device assigned).
            Type vmType = typeof(GeoCode).Assembly.GetType("SyreTra.SceneDefinitionViewModel", true);
            // The flags allow a non-public constructor; the arguments are no device and the path
            // of the sequence file.
            object vm = Activator.CreateInstance(vmType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                 null, new object[] { null, show }, null);

            // A null parse exception means the sequence player read the file without error.
            Assert.Null(vmType.GetField("_sequencePlayerParseException", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(vm));
            var scenes = (IEnumerable<Scene>)vmType.GetProperty("Scenes").GetValue(vm);
            var sequences = (IEnumerable<Sequence>)vmType.GetProperty("Sequences").GetValue(vm);
            // Order matters: the scenes come back in file order, and the nested "One" is excluded.
            Assert.Equal(new[] { "Warm", "Red" }, scenes.Select(s => s.Name).ToArray());
            Assert.Equal(new[] { "Loop" }, sequences.Select(s => s.Name).ToArray());
        }
    }
}
