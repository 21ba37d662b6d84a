using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BelvaBex;
using Xunit;

namespace SyreTra.Tests.Devices
{
    public class DeviceSceneTests
    {
        [Fact]
        public void DeviceScenesAreSavedReloadedAndFollowTheFile()
        {
            // DeviceScenes.json sits in CommonApplicationData\<entry exe>, or beside BelvaBex.dll
            // when there is no entry assembly (as under the test runner); images beside it in images\.
            string folder = Assembly.GetEntryAssembly() == null
                ? Path.GetDirectoryName(typeof(DeviceSceneCollection).Assembly.Location)
                : SettingsIni.DataFolder;
            string path = Path.Combine(folder, "DeviceScenes.json");
            byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            string source = Path.Combine(Path.GetTempPath(), "devicescenes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            bool madeImages = !Directory.Exists(Path.Combine(folder, "images"));
            Directory.CreateDirectory(Path.Combine(folder, "images"));
            string image = Path.Combine(source, "scene5_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            DeviceSceneCollection first = null, second = null;
            try
            {
                if (saved != null) File.Delete(path);
                first = new DeviceSceneCollection();   // no file: 16 default scenes, written at once
                Assert.Equal(16, first.List.Count);
                Assert.True(File.Exists(path));

                first.List[5].Name = "Reading";
                first.List[5].Remark = "warm, dimmed";
                first.List[5].ImageFile = image;
                Assert.Equal(Path.Combine(folder, "images", Path.GetFileName(image)), first.List[5].ImageFile);
                Assert.True(File.Exists(first.List[5].ImageFile));   // copied into images\
                first.Serialize();

                // (Mono's FileInfo comes back from JSON with Exists false, so the reloaded scene
                // drops its image here; .NET keeps it.)
                second = new DeviceSceneCollection();
                Assert.Equal("Reading", second.List[5].Name);
                Assert.Equal("warm, dimmed", second.List[5].Remark);
                Assert.Equal("Scene 7", second.List[7].Name);

                // a change of the file reloads the other collection and raises its event (checked
                // there: a further Changed event may be reloading first.List once the wait ends)
                ManualResetEventSlim changed = new ManualResetEventSlim();
                first.OnFileChanged = d => { if (d.List[7].Name == "Evening") changed.Set(); };
                second.List[7].Name = "Evening";
                second.Serialize();
                Assert.True(changed.Wait(10000));

                // a file read in the middle of a write leaves the scenes as they were
                File.WriteAllText(path, "{ \"0\": { \"Name\": \"Sce");
                Thread.Sleep(2000);
                Assert.Equal(16, first.List.Count);
                Assert.Equal("Evening", first.List[7].Name);
            }
            finally
            {
                if (first != null) first.OnFileChanged = null;
                if (second != null) second.Dispose();
                if (first != null) first.Dispose();
                File.Delete(Path.Combine(folder, "images", Path.GetFileName(image)));
                if (madeImages) Directory.Delete(Path.Combine(folder, "images"));
                Directory.Delete(source, true);
                if (saved != null) File.WriteAllBytes(path, saved); else File.Delete(path);
            }
        }
    }
}
