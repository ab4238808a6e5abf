/*
 * Drives the desktop settings end to end: a real MainForm over a temporary Store, its tray panel's
 * menus and its settings page all save into settings.json, the DesktopAppearance palette switches
 * registered controls between dark and light, and WindowsStartup reads and removes a value under a
 * registry key. The tests change process-wide state (PATH, the static appearance mode, the current
 * user's registry), and each puts back what it changed in a finally block, with the appearance
 * always reset to dark. Saved results are checked by decoding settings.json afresh, so each
 * assertion sees what the last save wrote to disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    public class SettingsTests {
        /// <summary>
        /// Looks only at ToolStripMenuItems, skipping separators and other item kinds, and matches
        /// the exact visible text; First throws when nothing matches, which fails the test.
        /// </summary>
        static ToolStripMenuItem Item(IEnumerable items, string text) { return items.OfType<ToolStripMenuItem>().First(i => i.Text == text); }
        /// <summary>
        /// CallerFilePath fills file with this source file's path when compiled, so stubs/bin is
        /// found two folders above this file's directory whatever the working directory of the test
        /// run.
        /// </summary>
        static string Stubs([CallerFilePath] string file = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", "..", "stubs", "bin")); }
        /// <summary>
        /// A new, not yet created folder name on each call, so runs never share a settings.json.
        /// </summary>
        static string Temp() { return Path.Combine(Path.GetTempPath(), "selnolia-settings-" + Guid.NewGuid().ToString("N")); }
        static Settings Saved(string data) { return Json.Decode<Settings>(File.ReadAllText(Path.Combine(data, "settings.json"))); }

        [Fact]
        public void Job14_SettingsPageAndPanelMenuSaveAppearanceTimingsWebResumeStartupAndOpenDataFolder() {
            // Program.Main joins these; the start command puts stubs/bin (the Explorer stand-in) first on PATH.
            var data = Temp(); var store = new Store(data); var path = Environment.GetEnvironmentVariable("PATH");
            // Prepending stubs/bin makes a program started by name resolve there first; the saved
            // PATH is restored in finally.
            Environment.SetEnvironmentVariable("PATH", Stubs() + Path.PathSeparator + path);
            try {
                // The using blocks dispose in reverse order: the form first, then the on-demand
                // manager, sync and engine it was given.
                using (var engine = new Engine(store)) using (var sync = new SyncEngine(store)) using (var onDemand = new OnDemandManager(store)) using (var form = new MainForm(store, engine, sync, false, onDemand)) {
                    // The two hooks record the startup preference and the saved-notice text
                    // instead of acting on them, so both can be asserted after the save.
                    bool? startup = null; string notice = null; form.WriteStartupPreference = enabled => startup = enabled; form.ShowSavedNotice = message => notice = message;
                    // Panels left open by earlier tests are recorded first, so Except isolates the
                    // one this form creates and Single fails if there is not exactly one.
                    var before = Application.OpenForms.OfType<TrayPanel>().ToList();
                    form.Show(); Application.DoEvents(); // as Application.Run: the window hides behind the compact panel
                    var panel = Application.OpenForms.OfType<TrayPanel>().Except(before).Single();
                    // This menu item reopens the full window on its settings page and hides the
                    // panel, as the next assertions check.
                    Item(panel.SettingsActions.Items, "Nastavení a historie").PerformClick();
                    Assert.True(form.Visible); Assert.False(panel.Visible);
                    Assert.Equal("Nastavení", All(form).OfType<NavigationPages>().Single().SelectedTab.Text);
                    var controls = All(form).ToList(); var combo = controls.OfType<ComboBox>().Single();
                    var startupBox = controls.OfType<CheckBox>().Single(c => c.Text == "Spouštět DravoNia s Windows");
                    Assert.False(startupBox.Checked); // no shortcut or Run entry for this profile
                    // The test starts dark, because every finally block resets the mode to dark,
                    // so the form's background brightness is below 0.2.
                    Assert.True(DesktopAppearance.Dark); Assert.True(form.BackColor.GetBrightness() < 0.2);

                    combo.SelectedIndex = 1; // Světlý
                    // Changing the combo saves at once, with no press of the save button, and also
                    // switches the process-wide appearance.
                    Assert.Equal("light", Saved(data).Appearance); Assert.False(DesktopAppearance.Dark);
                    Assert.True(form.BackColor.GetBrightness() > 0.8); Assert.True(panel.BackColor.GetBrightness() > 0.8);

                    // The number boxes are taken by position: the first is saved as SettleSeconds
                    // and the second as QueueLimitMB, so reordering the page's controls breaks
                    // this line.
                    var numbers = controls.OfType<NumericUpDown>().ToList(); numbers[0].Value = 30; numbers[1].Value = 512;
                    controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("Automaticky navazovat")).Checked = true; startupBox.Checked = true;
                    ((Action)controls.OfType<Button>().Single(b => b.Text == "Uložit nastavení").Tag)();
                    var saved = Saved(data);
                    Assert.Equal(30, saved.SettleSeconds); Assert.Equal(512, saved.QueueLimitMB); Assert.True(saved.ResumeWebUploads); Assert.Equal("light", saved.Appearance);
                    Assert.True(startup); Assert.Equal("Nastavení uloženo.", notice);

                    // The panel's appearance submenu saves "dark" and also moves the settings
                    // page's combo back to index 0, so both controls show the same mode.
                    Item(Item(panel.SettingsActions.Items, "Vzhled aplikace").DropDownItems, "Tmavý").PerformClick();
                    Assert.Equal("dark", Saved(data).Appearance); Assert.True(DesktopAppearance.Dark); Assert.Equal(0, combo.SelectedIndex);
                    Assert.True(form.BackColor.GetBrightness() < 0.2); Assert.True(panel.BackColor.GetBrightness() < 0.2);

                    // Otevřít datovou složku reaches explorer.exe (without it on PATH Mono throws Win32Exception).
                    foreach (var open in controls.OfType<Button>().Where(b => b.Text == "Otevřít datovou složku")) ((Action)open.Tag)();
                }
            } finally { Environment.SetEnvironmentVariable("PATH", path); DesktopAppearance.Use("dark"); }
            // Runs only after everything above is disposed; if an assertion fails it is skipped
            // and the folder stays in the temp directory.
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Builds a form by hand, registers it and checks three things: dark mode replaces each
        /// control's colour, returning to light restores the colours it had, and a colour set while
        /// dark becomes that control's light colour.
        /// </summary>
        [Fact]
        public void AppearanceSwitchesPalettesAndRestoresTheLightColours() {
            try {
                using (var form = new Form { BackColor = Color.FromArgb(245, 248, 240) }) {
                    var card = new RoundPanel { Fill = Color.White, Border = Color.Gainsboro }; var label = new Label { ForeColor = Ui.Ink };
                    var lime = new Button { BackColor = Color.FromArgb(215, 237, 99) }; var text = new TextBox { BackColor = Color.White };
                    card.Controls.Add(label); card.Controls.Add(text); form.Controls.Add(card); form.Controls.Add(lime);
                    // Use("dark") runs before Register, so registering recolours the form at once;
                    // the colours the controls had at that moment are what light mode restores.
                    DesktopAppearance.Use("dark"); DesktopAppearance.Register(form);
                    Assert.Equal(DesktopAppearance.Base, form.BackColor); Assert.Equal(DesktopAppearance.Card, card.Fill); Assert.Equal(DesktopAppearance.Line, card.Border);
                    Assert.Equal(DesktopAppearance.Text, label.ForeColor); Assert.Equal(Color.FromArgb(55, 79, 53), lime.BackColor); Assert.Equal(Color.FromArgb(20, 26, 31), text.BackColor);
                    lime.BackColor = Color.White; // the program recolours while dark: that becomes the light colour
                    DesktopAppearance.Use("light");
                    // Colours are compared with ToArgb where a restored value may equal
                    // Color.White in value but not in Color's equality, which also compares the
                    // known-colour name.
                    Assert.Equal(Color.FromArgb(245, 248, 240), form.BackColor); Assert.Equal(Color.White.ToArgb(), card.Fill.ToArgb()); Assert.Equal(Color.Gainsboro, card.Border);
                    Assert.Equal(Ui.Ink, label.ForeColor); Assert.Equal(Color.White.ToArgb(), lime.BackColor.ToArgb()); Assert.Equal(Color.White.ToArgb(), text.BackColor.ToArgb());
                    // Dark mode now maps the button's new light colour, white, to the card colour
                    // instead of the dark lime it used before.
                    DesktopAppearance.Use("dark"); Assert.Equal(DesktopAppearance.Card, lime.BackColor);
                }
            } finally { DesktopAppearance.Use("dark"); }
        }

        /// <summary>
        /// Runs once with a value naming this program's own assembly and once with another copy's
        /// path, under a throwaway key below HKCU rather than the real Run key.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StartWithWindowsReadsAndRemovesOnlyThisProfilesRunEntry(bool ours) {
            // The legacy Run entry needs no WScript.Shell; Mono keeps HKCU in its own registry files.
            var dir = Temp(); var key = @"Software\SelnoLiaTests\" + Guid.NewGuid().ToString("N");
            // exe is the assembly that holds MainForm, so in the ours case the stored command
            // names the same executable the WindowsStartup is built with.
            var exe = typeof(MainForm).Assembly.Location; var profile = Path.Combine(dir, "profil");
            // The value has the form of a Run command, a quoted executable path followed by
            // Arguments for the profile, and only the executable part differs between the two
            // cases.
            var command = RcloneTransport.Quote(ours ? exe : Path.Combine(dir, "jina", "DravoNia.exe")) + " " + WindowsStartup.Arguments(profile);
            try {
                using (var run = Registry.CurrentUser.CreateSubKey(key)) run.SetValue("SelnoLia", command);
                var startup = new WindowsStartup(exe, profile, Path.Combine(dir, "Startup"), key);
                // Enabled is true only when the value names this executable; another copy's entry
                // does not count.
                Assert.Equal(ours, startup.Enabled);
                // Disabling removes only this program's own entry; for another copy's entry it
                // throws IOException.
                if (ours) startup.SetEnabled(false); else Assert.Throws<IOException>(() => startup.SetEnabled(false));
                // The value is gone in the ours case and otherwise left exactly as written.
                using (var run = Registry.CurrentUser.OpenSubKey(key)) Assert.Equal(ours ? null : command, run.GetValue("SelnoLia"));
                Assert.False(startup.Enabled);
            } finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\SelnoLiaTests", false); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
