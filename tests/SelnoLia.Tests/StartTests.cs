/*
 * Checks the order Program.Main uses: StartupDiagnostics.Write logs into the data folder, then a
 * Store on that folder creates its subfolders. It then checks that settings.json appears only with
 * the first save, that saved settings survive a reopen, and that a settings file holding only
 * Schema 7 is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
// Windows Forms state (open forms, appearance) is shared by the whole process: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace SelnoLia.Tests {
    public class StartTests {
        [Fact]
        public void Job1_ProfileInDataFolderWithStartupLogAndSettingsOnFirstSave() {
            // Program.Main: StartupDiagnostics.Write(data, ...) then new Store(data); settings.json appears with the first save.
            var temp = Path.Combine(Path.GetTempPath(), "selnolia-start-" + Guid.NewGuid().ToString("N")); var data = Path.Combine(temp, "profil");
            StartupDiagnostics.Write(data, "Starting test interactively");
            var store = new Store(data);
            Assert.Equal(data, store.Root);
            Assert.Contains("Starting test interactively", File.ReadAllText(Path.Combine(data, "startup.log")));
            foreach (var dir in new[] { store.Staging, store.Catalog, store.Snapshots }) Assert.True(Directory.Exists(dir));
            // stat -c %a prints the folder's permission bits in octal, so "700" means only the
            // owner may read, write or enter it.
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                var stat = Process.Start(new ProcessStartInfo("stat", "-c %a '" + data + "'") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.Equal("700", stat.StandardOutput.ReadToEnd().Trim());
            }
            // Constructing Store and reading settings must not write settings.json by themselves.
            Assert.False(File.Exists(Path.Combine(data, "settings.json")));
            var settings = store.GetSettings(); settings.SettleSeconds = 9; settings.Appearance = "light";
            store.SaveSettings(settings);
            var reopened = new Store(data).GetSettings();
            // DeviceId matching after a reopen shows it is saved with the settings, not made anew
            // on each load.
            Assert.Equal(9, reopened.SettleSeconds); Assert.Equal("light", reopened.Appearance); Assert.Equal(settings.DeviceId, reopened.DeviceId);
            File.WriteAllText(Path.Combine(data, "settings.json"), "{\"Schema\":7}");
            // The constructor reads settings.json itself, so a bad file fails at construction,
            // before any GetSettings call.
            Assert.Throws<InvalidDataException>(() => new Store(data));
            Directory.Delete(temp, true);
        }
    }
}
