/*
 * Tests the XML settings file wrapper and FileVerify, which records file entries in
 * PublicSphereConfig.xml on a first run and compares against them on later runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PublicSphere;
using Xunit;

namespace PublicSphere.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsFileKeepsValuesAndItems()
        {
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<appSettings>\r\n  <add key=\"verify_types\" value=\"*.exe\" />\r\n</appSettings>");
            var xml = new XML(path);
            // Types reads the verify_types key.
            Assert.Equal("*.exe", xml.Types);
            xml.Types = "*.dll|*.exe";
            xml.Files = "app.config";
            Assert.Equal("*.dll|*.exe", new XML(path).Types);
            Assert.Equal(string.Empty, new XML(path).Files);
            Assert.DoesNotContain("verify_files", File.ReadAllText(path));

            // Keys and values hold characters that XML must escape, to check that they round-trip.
            var items = new Dictionary<string, string> { { "a<b", "1 & 2" }, { "say \"hi\"", "x" } };
            xml.SetItems(items);
            Assert.Equal(items, new XML(path).GetItems());
            var saved = File.ReadAllText(path);
            // Saving an empty dictionary leaves the file byte for byte as it was.
            xml.SetItems(new Dictionary<string, string>());
            Assert.Equal(saved, File.ReadAllText(path));
            // A path under a missing directory reads as empty instead of throwing.
            Assert.Equal(string.Empty, new XML(Path.Combine(path + ".missing", "a.xml")).Types);
        }

        [Fact]
        public void VerifyRecordsThenComparesHashes()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var configPath = Path.Combine(baseDir, "PublicSphereConfig.xml");
            var probe = Path.Combine(baseDir, "verify_probe.exe");
            // Deleting the config first makes the next Verify a first run, which records the probe
            // and returns true.
            File.Delete(configPath);
            File.WriteAllText(probe, "one");
            string error = null;

            Assert.True(FileVerify.Verify(ref error));
            var config = new XML(configPath);
            Assert.Equal(string.Empty, config.Types);
            Assert.Equal(string.Empty, config.Files);
            Assert.Contains("verify_probe.exe", config.GetItems().Keys);

            Assert.True(FileVerify.Verify(ref error));
            // A successful comparison leaves error empty.
            Assert.Equal(string.Empty, error);

            File.WriteAllText(probe, "two");
            Assert.False(FileVerify.Verify(ref error));
            // A changed file fails with its name in the message.
            Assert.Equal("verify_probe.exe is invalid.", error);

            // A malformed config also makes Verify fail.
            File.WriteAllText(configPath, "<appSettings>");
            Assert.False(FileVerify.Verify(ref error));
        }
    }
}
