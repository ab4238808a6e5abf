using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static SelnoLia.Tests.TestWindows;
namespace SelnoLia.Tests {
    // Jobs 1, 11, 15 and 16: the compact panel, the main window's pages, transfers, the log and the tray menu,
    // driven through MainForm and TrayPanel as Program.Main joins them (run under xvfb-run).
    public class DesktopViewTests : IDisposable {
        /// <summary>
        /// Each instance gets its own data folder, so tests never share a store. Configure also
        /// creates sibling folders with the "-nas" and "-src" suffixes.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "selnolia-view-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The engine, sync, on-demand manager and form are set only by Start. The store exists
        /// from construction.
        /// </summary>
        readonly Store store; Engine engine; SyncEngine sync; OnDemandManager onDemand; MainForm form;
        public DesktopViewTests() { store = new Store(data); }
        /// <summary>
        /// Builds the objects in the order Program.Main joins them. The pump after Show lets the
        /// compact panel come up before any test looks for it.
        /// </summary>
        MainForm Start() {
            engine = new Engine(store); sync = new SyncEngine(store); onDemand = new OnDemandManager(store);
            form = new MainForm(store, engine, sync, false, onDemand); form.Show(); Pump(); return form;
        }
        /// <summary>
        /// The four objects are set together in Start, so checking form covers all of them. A form
        /// already disposed by the test is disposed again here, and that is expected to be quiet.
        /// </summary>
        public void Dispose() { if (form != null) { form.Dispose(); engine.Dispose(); sync.Dispose(); onDemand.Dispose(); } }
        /// <summary>
        /// Several DoEvents passes, so that messages posted while handling earlier ones also run
        /// before the test asserts.
        /// </summary>
        static void Pump() { for (int i = 0; i < 5; i++) Application.DoEvents(); }
        /// <summary>
        /// Single throws unless exactly one TrayPanel is open, so no earlier panel may linger.
        /// </summary>
        static TrayPanel Panel() { return Application.OpenForms.OfType<TrayPanel>().Single(); }
        /// <summary>
        /// Finds a grid by one of its column headers. Exactly one grid may have that header.
        /// </summary>
        static StableGrid Grid(Control root, string column) { return All(root).OfType<StableGrid>().Single(g => g.Columns.Cast<DataGridViewColumn>().Any(c => c.HeaderText == column)); }
        /// <summary>
        /// Convert.ToString turns a null cell value into an empty string, so empty cells compare as
        /// "".
        /// </summary>
        static string[] Cells(DataGridViewRow row) { return row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray(); }
        /// <summary>
        /// Running is switched on. With a job, both TargetId and TargetIds point at the one local
        /// target.
        /// </summary>
        Destination Configure(bool withJob) {
            var s = store.GetSettings(); s.Running = true;
            var target = new Destination { Name = "Archiv NAS", Kind = "local", Root = data + "-nas" }; Directory.CreateDirectory(target.Root); s.Targets.Add(target);
            if (withJob) { Directory.CreateDirectory(data + "-src"); s.Jobs.Add(new BackupJob { Name = "Projekty", Source = data + "-src", TargetId = target.Id, TargetIds = new List<string> { target.Id } }); }
            store.SaveSettings(s); return target;
        }
        /// <summary>
        /// Adds a queued version straight to the store. Only a record with attempts gets a
        /// LastError. The 64-character hash has the length of a hex SHA-256.
        /// </summary>
        VersionRecord Pending(Destination target, string path, long length, int attempts) {
            var r = new VersionRecord { Id = Guid.NewGuid().ToString("N"), JobName = "Projekty", RelativePath = path, CapturedUtc = DateTime.UtcNow.ToString("o"), Length = length, Sha256 = new string('a', 64), ObjectPath = "objects/x", Target = target, Attempts = attempts, LastError = attempts > 0 ? "Cíl není dostupný" : "" };
            store.Put(r); return r;
        }

        [Fact]
        public void StartOpensCompactPanelAndOverviewShowsEveryPage() {
            Start();
            var panel = Panel();
            // Start shows only the compact panel. The main window stays hidden until the Home
            // button swaps them.
            Assert.True(panel.Visible); Assert.False(form.Visible);
            All(panel).OfType<SoftButton>().Single(b => b.Glyph == ButtonGlyph.Home).PerformClick(); Pump();
            Assert.True(form.Visible); Assert.False(panel.Visible);
            var pages = All(form).OfType<NavigationPages>().Single(); var sidebar = All(form).OfType<WorkspaceNavigation>().ToList();
            Assert.Equal("Přehled", pages.SelectedTab.Text);
            // Maps each tab's text to its sidebar label. The count check below makes sure no page
            // goes unchecked.
            var labels = new Dictionary<string, string> { { "Přehled", "Přehled" }, { "Co zálohuji", "Zálohy" }, { "Kam ukládám", "Úložiště" }, { "Synchronizace", "Složky v PC" }, { "Historie a obnova", "Historie a obnova" }, { "Fronta přenosů", "Přenosy" }, { "Nastavení", "Nastavení" }, { "Deník", "Deník" } };
            Assert.Equal(labels.Count, pages.TabPages.Count);
            foreach (var page in labels) {
                form.SelectSection(page.Key);
                Assert.Equal(page.Key, pages.SelectedTab.Text);
                // Selecting a page by its tab text must also move the sidebar's single selected
                // entry.
                Assert.Equal(page.Value, sidebar.Single(n => n.Selected).Text);
            }
        }

        [Fact]
        public void TransfersShowSizesPercentMeasuredRatesAndQueue() {
            var target = Configure(true); var version = Pending(target, "strih/klip.mov", 250000000, 1);
            var upload = store.Activity.Begin("up", "video/rozhovor.mp4", "upload", "DravoNia", 1000000000, "Odesílám soubor do cloudu", "sync");
            upload.Progress(10000000, 1000000000);
            // The panel's clock is replaced, so the gap between samples is exactly 10 s.
            Start(); var panel = Panel(); var now = DateTime.UtcNow.AddMinutes(1); panel.MeterNow = () => now;
            panel.UpdateState();
            // The upload goes from 10 000 000 to 40 000 000 bytes in 10 s, which is 3 000 000 B/s.
            // That leaves 960 000 000 bytes, or 320 s, which the expected text shows as 6 min. 40
            // 000 000 of 1 000 000 000 is 4 percent.
            upload.Progress(40000000, 1000000000); now = now.AddSeconds(10); panel.UpdateState();
            // The live upload is listed before the queued backup, whose row id is "backup:" plus
            // the version id.
            Assert.Equal(new[] { "up", "backup:" + version.Id }, panel.TransferList.RowIds);
            Assert.Equal("video/rozhovor.mp4, 4 procent, Zbývá asi 6 min", panel.TransferList.AccessibilityObject.GetChild(0).Name);
            // The main window uses the real clock. Each sleep puts more than a second between
            // samples, and the rate is checked only for its unit because real timing varies.
            upload.Progress(52000000, 1000000000); System.Threading.Thread.Sleep(1100); form.RefreshViews();
            upload.Progress(64000000, 1000000000); System.Threading.Thread.Sleep(1100); form.RefreshViews();
            var transfers = Cells(Grid(form, "Rychlost").Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == "up"));
            // Sizes use powers of 1000: 64 000 000 is "64 MB" and 1 000 000 000 is "1 GB". 6.4 %
            // is shown as "6 %".
            Assert.Equal("64 MB / 1 GB · 6 %", transfers[4]); Assert.EndsWith("MB/s", transfers[5]);
            var queue = Grid(form, "Pokusů").Rows.Cast<DataGridViewRow>().Single();
            // Queue columns are path, target name, size (250 000 000 as "250 MB") and attempts.
            Assert.Equal(version.Id, queue.Tag); Assert.Equal(new[] { "strih/klip.mov", "Archiv NAS", "250 MB", "1" }, Cells(queue).Take(4));
        }

        [Fact]
        public void LogPageLoadsEventLines() {
            // One line is logged before the form exists and one after. Loading the log must show
            // both, in order.
            store.Log("Záloha Projekty: zachyceny 3 soubory");
            // Start leaves the main window hidden behind the panel, so it is shown again here.
            Start(); form.Show(); Pump();
            store.Log("Archiv NAS: cíl není dostupný");
            form.SelectSection("Deník"); Pump();
            All(form).OfType<Button>().Single(b => b.Text == "Načíst deník").PerformClick();
            // Blank lines, such as one after a trailing newline, are dropped before counting.
            var lines = All(form).OfType<TextBox>().Single(t => t.Multiline).Lines.Where(l => l != "").ToArray();
            Assert.Equal(2, lines.Length);
            // Each line has a prefix followed by two spaces and then the message.
            Assert.EndsWith("  Záloha Projekty: zachyceny 3 soubory", lines[0]); Assert.EndsWith("  Archiv NAS: cíl není dostupný", lines[1]);
        }

        [Fact]
        public void TrayMenuFollowsCommandStateAndPanelTabsCount() {
            // A queued version with two attempts, an active upload, a web upload in error and a
            // finished upload cover every tab of the panel.
            var target = Configure(true); Pending(target, "strih/klip.mov", 250000000, 2);
            store.Activity.Begin("up", "video/a.mp4", "upload", "DravoNia", 100, "Odesílám", "sync");
            store.Activity.Observe("web-err", "foto/b.jpg", "upload", "DravoNia", 100, 0, false, "Error", "Chyba", "web-upload");
            var done = store.Activity.Begin("done", "doc/c.pdf", "upload", "DravoNia", 100, "Odesílám", "sync"); done.Complete("Ověřeno");
            Start();
            // The menu is opened once, so any state refreshed on opening is in place before items
            // are read.
            var menu = form.TrayMenu; menu.Show(new System.Drawing.Point(50, 50)); Pump(); menu.Close();
            Func<string, ToolStripItem> item = text => All(menu.Items).Single(i => i.Text == text);
            Assert.Equal("DravoNia · automaticky opakuji", menu.Items[0].Text);
            Assert.Equal("Pozastavit přenosy", item("Pozastavit přenosy").Text);
            Assert.True(item("Zkontrolovat změny nyní").Enabled); Assert.True(item("Obnovit zaseknuté přenosy").Enabled); Assert.True(item("Historie a obnova").Enabled); Assert.True(item("Zálohu souboru nebo složky").Enabled);
            Assert.False(item("Synchronizované složky").Enabled); Assert.False(item("Složku v Průzkumníku").Enabled); Assert.False(item("Otevřít cloudový koš").Enabled);
            // The panel's tabs are the buttons on the "appearance-rail" container, read left to
            // right.
            var panel = Panel(); var tabs = All(panel).OfType<SoftButton>().Where(b => b.Parent.Tag as string == "appearance-rail").OrderBy(b => b.Left).ToList();
            // Queue 2 is the active upload plus the queued version. To resolve 1 is the web error.
            // Recent 1 is the finished upload.
            Assert.Equal(new[] { "Fronta  2", "K vyřešení  1", "Nedávné  1" }, tabs.Select(t => t.Text));
            Assert.Equal(new[] { true, false, false }, tabs.Select(t => t.Underline));
            // Switching to the second tab lists only the errored row and moves the underline to
            // it.
            tabs[1].PerformClick();
            Assert.Equal(new[] { "web-err" }, panel.TransferList.RowIds); Assert.True(tabs[1].Underline); Assert.False(tabs[0].Underline);
            // "Ukončit DravoNia" closes the window; Program.Main's using disposes it once more, quietly
            item("Ukončit DravoNia").PerformClick(); Pump(); Assert.True(form.IsDisposed); form.Dispose();
        }
    }

    // The rules the views rest on: measured rates, status counts and tooltip, the panel's welcome state, stable grids.
    public class DesktopViewRuleTests {
        /// <summary>
        /// A fixed instant, so Unix times and ages below are exact.
        /// </summary>
        static readonly DateTime T = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Seconds since the Unix epoch, the unit SharedAt uses.
        /// </summary>
        static double Unix(DateTime t) { return (t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        /// <summary>
        /// Total is 100 000 000 bytes. Done starts at 0.
        /// </summary>
        static TransferActivity Row(string id, string status, string kind = "sync") { return new TransferActivity { Id = id, Status = status, Kind = kind, Total = 100000000 }; }

        [Fact]
        public void RateMeterMeasuresProgressAndTakesFreshServerRate() {
            var meter = new ActivityRateMeter(); var local = Row("a", "Active"); var stale = Row("s", "Active", "web-upload");
            var web = Row("w", "Active", "web-upload"); web.SharedAt = Unix(T) - 2; web.SharedRate = 700000; stale.SharedAt = Unix(T) - 60; stale.SharedRate = 900000;
            var rows = new List<TransferActivity> { local, web, stale };
            // At the first sample, "a" has no earlier point, so it has no rate. "w" has a server
            // rate 2 s old, which counts. The 60 s old rate of "s" does not count, so the sum is
            // 700 000.
            Assert.Equal(700000, meter.Update(rows, T));
            Assert.False(meter.Rates.ContainsKey("a"));
            local.Done = 4000000; stale.Done = 1000000;
            // Over 2 s, "a" moved 4 000 000 bytes (2 000 000 B/s). "s" is measured locally, 1 000
            // 000 bytes in 2 s (500 000 B/s), because its server rate is stale. "w" keeps its 700
            // 000.
            Assert.Equal(2000000 + 700000 + 500000, meter.Update(rows, T.AddSeconds(2)));
            Assert.Equal(2000000, meter.Rates["a"]); Assert.Equal(500000, meter.Rates["s"]);
            // Rows missing from the list add nothing. "a" made no progress in 10 s, so the total
            // is 0.
            Assert.Equal(0, meter.Update(new List<TransferActivity> { local }, T.AddSeconds(12)));
            // Completed rows and rows with no new progress drop out. The server rate of "w", now
            // 15 s old, still holds.
            local.Status = "Complete"; meter.Update(rows, T.AddSeconds(13));
            Assert.Equal(new[] { "w" }, meter.Rates.Keys);
        }

        [Fact]
        public void StatusCountsTransfersApartFromWatches() {
            var rows = new[] { Row("1", "Active"), Row("2", "Active", "metadata"), Row("3", "Queued"), Row("4", "Waiting"), Row("5", "Paused"), Row("6", "Error"), Row("7", "Complete"), Row("8", "Active", "watch"), Row("9", "Complete", "watch"), Row("10", "Queued", "notice") }.ToList();
            var status = DesktopTransferStatus.Build(rows);
            // Active counts only the active "sync" row. Metadata, watch and notice rows are left
            // out. Waiting is Queued, Waiting and Paused. Watches counts only the active watch.
            Assert.Equal(new[] { 1, 3, 1 }, new[] { status.Active, status.Waiting, status.Watches });
        }

        [Theory]
        [InlineData(true, 2, 3, 2000000L, "DravoNia · 2 běží · 3 čeká · 2 MB/s")]
        [InlineData(true, 0, 4, 0L, "DravoNia · 4 čeká na přenos")]
        [InlineData(true, 0, 0, 0L, "DravoNia · vše připraveno")]
        [InlineData(false, 0, 3, 0L, "DravoNia · Pozastaveno na neurčito · 3 čeká")]
        [InlineData(true, int.MaxValue, int.MaxValue, long.MaxValue, null)]
        public void TooltipFitsTheTrayIcon(bool running, int active, int waiting, long rate, string expected) {
            string text = new DesktopTransferStatus { Active = active, Waiting = waiting, BytesPerSecond = rate }.Tooltip(new Settings { Running = running });
            // The tray icon's text in Windows Forms allows at most 63 characters. The row with
            // maximum counts and rate checks only that the text stays within that range.
            Assert.InRange(text.Length, 1, 63);
            if (expected != null) Assert.Equal(expected, text);
        }

        [Theory]
        [InlineData(false, "", "", "", false, true, false, "Připoj svůj DravoNia")]
        [InlineData(true, "", "", "", false, false, false, "Vše je připravené")]
        [InlineData(true, "", "job", "", true, false, false, "Přenosy běží")]
        [InlineData(false, "Server neodpověděl", "job", "", true, true, true, "Účet se nepodařilo ověřit")]
        [InlineData(true, "", "", "Čeká na opakování: Fotky · časový limit", false, false, true, "Něco čeká na opakování")]
        [InlineData(true, "", "retry-version", "", true, false, true, "Něco čeká na opakování")]
        public void PanelWelcomeStateFollowsAccountAndSetup(bool signedIn, string error, string setup, string status, bool canStart, bool needsLogin, bool hasError, string title) {
            var settings = new Settings { Running = true }; var versions = new List<VersionRecord>();
            // "job" adds an enabled job. "retry-version" adds no job, only a pending version with
            // two attempts.
            if (setup.EndsWith("job")) settings.Jobs.Add(new BackupJob { Enabled = setup == "job" });
            if (setup == "retry-version") versions.Add(new VersionRecord { Status = "Pending", Attempts = 2 });
            var state = TrayViewState.Build(settings, versions, signedIn, error, status == "" ? new string[0] : new[] { status });
            Assert.Equal(new[] { canStart, needsLogin, hasError }, new[] { state.CanStart, state.NeedsLogin, state.HasError });
            // Detail is never empty. A given error becomes the detail word for word, and it
            // decides the title even when signed out.
            Assert.Equal(title, state.Title); Assert.False(string.IsNullOrEmpty(state.Detail));
            if (error != "") Assert.Equal(error, state.Detail);
        }

        [Fact]
        public void StableGridKeepsSelectedRowAcrossUpdates() {
            using (var form = new Form()) {
                var grid = (StableGrid)Ui.Grid("Soubor", "Stav"); form.Controls.Add(grid); form.Show();
                grid.UpdateItems(new[] { new StableGrid.Item("a", "a.txt", "Čeká"), new StableGrid.Item("b", "b.txt", "Čeká"), new StableGrid.Item("c", "c.txt", "Čeká") });
                Ui.RestoreSelection(grid, "b");
                // After the update, "new" is added first, "c" is dropped, and "a" and "b" are
                // updated in place. The selection on "b" must survive as the only selected row.
                grid.UpdateItems(new[] { new StableGrid.Item("new", "new.txt", "Čeká"), new StableGrid.Item("a", "a.txt", "Hotovo"), new StableGrid.Item("b", "b.txt", "Hotovo") });
                Assert.Equal(new[] { "new", "a", "b" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Tag));
                Assert.Equal("b", Ui.Selected(grid)); Assert.Equal(1, grid.SelectedRows.Count);
                Assert.Equal("Hotovo", grid.Rows[2].Cells[1].Value);
            }
        }
    }
}
