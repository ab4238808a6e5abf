/*
 * Shows a borderless tray popup with an account line, then either a welcome card or a transfer
 * dashboard with tabbed transfer lists, pause controls and footer links. The constructor places
 * every control at fixed pixel positions and wires buttons to the injected actions. A one-second
 * timer calls UpdateState and CheckAccount. UpdateState rebuilds visibility, layout, texts and
 * list contents from the store, sync engine, on-demand manager and rate meter. CheckAccount reads
 * the signed-in user on a worker thread and leaves its result in the me and accountError fields,
 * which UpdateState reads. The checking, dialogOpen and menuOpen flags keep the panel open on
 * Deactivate while a check, modal dialog or menu is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelnoLia {
  public sealed class TrayPanel : Form {
    /// <summary>
    /// Static palette and fonts are shared by all instances; appearance-tagged controls may be
    /// recoloured later through DesktopAppearance.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(38, 51, 43);
    private static readonly Color Lime = Color.FromArgb(215, 237, 99);
    private static readonly Color Muted = Color.FromArgb(103, 115, 106);
    private static readonly Color Surface = Color.FromArgb(246, 248, 244);
    private static readonly Font BodyFont = new Font("Segoe UI", 9.3f);
    private static readonly Font SmallFont = new Font("Segoe UI", 8.5f);
    private static readonly Font BoldFont = new Font("Segoe UI Semibold", 10f);
    private static readonly Font TitleFont = new Font("Segoe UI Semibold", 12.5f);
    private readonly Store store;
    private readonly Engine engine;
    private readonly SyncEngine sync;
    private readonly OnDemandManager virtualFiles;
    private readonly Action settingsAction;
    private readonly Action loginAction;
    private readonly Action folderAction;
    private readonly Action pauseAction;
    private readonly Action exitAction;
    private readonly Action transfersAction;
    private readonly Action homeAction;
    private readonly Action<string> appearanceAction;
    /// <summary>
    /// One meter instance lives for the panel's lifetime and is fed each UpdateState with the
    /// current rows and a timestamp; its Rates dictionary, keyed by transfer id, supplies per-row
    /// speeds and the upload total.
    /// </summary>
    private readonly ActivityRateMeter rates = new ActivityRateMeter();
    private readonly Label account = LabelAt("Nepřihlášeno", 70, 39, 254, 20, SmallFont, Color.FromArgb(210, 222, 210));
    private readonly Label heading = LabelAt("Připoj svůj DravoNia", 20, 90, 350, 24, TitleFont, Ink);
    private readonly Label detail = LabelAt("", 20, 116, 350, 36, SmallFont, Muted);
    private readonly TraySummary metrics = new TraySummary();
    private readonly RoundPanel tabRail = new RoundPanel();
    private readonly RoundPanel hero = new RoundPanel();
    private readonly TrayTransferList activity = new TrayTransferList();
    private readonly Label heroTitle;
    private readonly Label heroText;
    private readonly Label activityTitle;
    private readonly Label totalTime = LabelAt("", 20, 128, 380, 17, SmallFont, Muted);
    private readonly Label totalCaption = LabelAt("Celkem upload", 288, 82, 110, 16, SmallFont, Muted);
    private readonly Label totalSpeed = LabelAt("0 B/s", 274, 98, 124, 23, BoldFont, Ink);
    private readonly Label watchSummary = LabelAt("", 20, 608, 380, 16, SmallFont, Muted);
    private readonly Button soloClear;
    private readonly Button recover;
    private readonly Button queueTab;
    private readonly Button issuesTab;
    private readonly Button historyTab;
    private readonly Button advanced;
    private readonly Button allTransfers;
    private readonly Button pauseDuration;
    /// <summary>
    /// Holds "queue", "issues" or "history" and decides both the selected tab styling and the
    /// filter in UpdateState; any other value falls through to the queue filter.
    /// </summary>
    private string view = "queue";
    /// <summary>
    /// Last appearance string applied; DesktopAppearance.Apply runs only when settings.Appearance
    /// differs from it.
    /// </summary>
    private string appearanceSignature = "";
    private readonly Button primary;
    private readonly Button pause;
    private readonly Button openFolder;
    private readonly Button online;
    private readonly Button trash;
    /// <summary>
    /// Windows Forms timer, so Tick runs on the UI thread; it is started only when the panel is not
    /// a preview.
    /// </summary>
    private readonly Timer timer = new Timer() { Interval = 1000 };
    private readonly ToolTip tips = new ToolTip();
    private readonly ContextMenuStrip settingsMenu;
    /// <summary>
    /// Clock passed to the rate meter; internal and replaceable within the assembly, and defaults
    /// to UTC now.
    /// </summary>
    internal Func<DateTime> MeterNow = () => DateTime.UtcNow;
    private readonly PictureBox logo;
    private readonly PictureBox heroLogo;
    /// <summary>
    /// Null means the account is not verified; UpdateState uses it to pick the account text and the
    /// primary button's action.
    /// </summary>
    private CloudMe me;
    private string accountError = "";
    /// <summary>
    /// True while an account request is in flight; it blocks overlapping checks and keeps
    /// Deactivate from hiding the panel.
    /// </summary>
    private bool checking;
    private bool dialogOpen;
    private bool menuOpen;
    /// <summary>
    /// Earliest UTC time for the next unforced account check; CheckAccount pushes it 60 seconds
    /// ahead on each real request.
    /// </summary>
    private DateTime nextAccount;
    /// <summary>
    /// Concatenation of the target's Id, ServerUrl and ProtectedSession from the last check; a
    /// different value forces a fresh check and clears the old user.
    /// </summary>
    private string authSignature = "";
    /// <summary>
    /// The transfers and overview actions are optional and fall back to the settings action; the
    /// appearance action falls back to a handler that stores and applies the choice.
    /// </summary>
    public TrayPanel(Store s, Engine e, SyncEngine fullSync, OnDemandManager onDemand, Action settings, Action login, Action folder, Action toggle, Action exit, bool preview = false, Action transfers = null, Action overview = null, Action<string> appearance = null) {
      store = s; engine = e; sync = fullSync; virtualFiles = onDemand;
      settingsAction = settings; loginAction = login; folderAction = folder; pauseAction = toggle; exitAction = exit;
      transfersAction = transfers ?? settings; homeAction = overview ?? settings;
      // The default appearance handler reads settings, stores the new Appearance, saves, applies
      // it and then refreshes the panel so its texts and colours match.
      if (appearance == null) {
        appearance = value => {
          Settings current = store.GetSettings();
          current.Appearance = value;
          store.SaveSettings(current);
          DesktopAppearance.Use(value);
          UpdateState();
        };
      }
      appearanceAction = appearance;
      // Client size is fixed at 420 by 694, and every child bound below is an absolute pixel
      // position inside it.
      Text = "DravoNia"; ClientSize = new Size(420, 694); DoubleBuffered = true;
      FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; BackColor = Surface; Font = BodyFont;
      Icon = Ui.Logo; KeyPreview = true; StartPosition = FormStartPosition.Manual;
      var header = new Panel() { Bounds = new Rectangle(0, 0, 420, 66), BackColor = Color.White, Tag = "appearance-card" };
      logo = new PictureBox() { Image = Ui.LogoImage, Bounds = new Rectangle(20, 18, 38, 38), SizeMode = PictureBoxSizeMode.Zoom };
      header.Controls.Add(logo);
      header.Controls.Add(new BrandWordmark() { Tag = "appearance-text", Bounds = new Rectangle(70, 14, 205, 28), Font = new Font("Segoe UI Semibold", 13.5f), ForeColor = Color.White });
      header.Controls.Add(account);
      account.Width = 195; account.ForeColor = Muted;
      // Hiding only hides the form; the timer keeps ticking, so state keeps refreshing in the
      // background.
      Button hide = ButtonAt("—", 276, 17, 34, 34, () => Hide(), Ink, Color.White);
      hide.AccessibleName = "Schovat panel";
      tips.SetToolTip(hide, "Schovat k hodinám · přenosy běží dál");
      hide.Tag = "appearance-card";
      header.Controls.Add(hide);
      // The cast holds because ButtonAt always creates a SoftButton, which is what exposes Glyph,
      // Outline and Underline.
      var home = (SoftButton)ButtonAt("", 314, 17, 36, 34, () => Run(homeAction), Ink, Color.White);
      home.Glyph = ButtonGlyph.Home;
      home.AccessibleName = "Otevřít hlavní přehled";
      tips.SetToolTip(home, "Otevřít hlavní přehled DravoNiau");
      home.Tag = "appearance-card";
      header.Controls.Add(home);
      var settingsButton = (SoftButton)ButtonAt("", 360, 17, 42, 34, () => SettingsMenu(), Ink, Color.White);
      settingsButton.Glyph = ButtonGlyph.Settings;
      settingsButton.AccessibleName = "Nastavení a historie";
      tips.SetToolTip(settingsButton, "Nastavení a historie");
      settingsButton.Tag = "appearance-card";
      header.Controls.Add(settingsButton);
      Controls.Add(header); Controls.Add(heading); Controls.Add(detail);
      metrics.Bounds = new Rectangle(12, 76, 396, 79);
      Controls.Add(metrics);
      hero.Bounds = new Rectangle(16, 162, 388, 282);
      heroLogo = new PictureBox() { Image = Ui.LogoImage, Bounds = new Rectangle(158, 20, 72, 72), SizeMode = PictureBoxSizeMode.Zoom };
      hero.Controls.Add(heroLogo);
      heroTitle = LabelAt("Tvůj cloud, přímo v počítači", 18, 108, 352, 42, TitleFont, Ink);
      heroTitle.TextAlign = ContentAlignment.MiddleCenter;
      heroText = LabelAt("Propoj svůj účet s webem. Uvidíš společné přenosy bez výběru úložiště.", 24, 155, 340, 46, BodyFont, Muted);
      heroText.TextAlign = ContentAlignment.MiddleCenter;
      // PrimaryAction decides at click time between login and opening transfers, depending on
      // whether an account is verified.
      primary = ButtonAt("Přihlásit se", 98, 222, 192, 38, PrimaryAction, Lime, Ink);
      primary.Font = BoldFont;
      primary.FlatAppearance.BorderSize = 0;
      hero.Controls.AddRange(new Control[] { heroTitle, heroText, primary });
      Controls.Add(hero);
      activityTitle = LabelAt("AKTIVITA", 22, 465, 330, 20, new Font("Segoe UI Semibold", 8.5f), Muted);
      Controls.Add(activityTitle);
      activity.Bounds = new Rectangle(16, 491, 388, 70);
      Controls.Add(activity);
      pause = ButtonAt("Pozastavit", 20, 568, 180, 30, () => PauseControls(false), Surface, Ink);
      pause.FlatAppearance.BorderSize = 0;
      pause.Tag = "appearance-card";
      ((SoftButton)pause).Outline = true;
      Controls.Add(pause);
      // Sits on the same row as the dashboard position of the pause button (moved to y 207 in
      // UpdateState) and is visible only outside the welcome layout.
      pauseDuration = ButtonAt("Délka pauzy ▾", 230, 207, 174, 30, () => PauseControls(true), Surface, Ink);
      pauseDuration.Font = SmallFont;
      pauseDuration.Tag = "appearance-card";
      ((SoftButton)pauseDuration).Outline = true;
      Controls.Add(pauseDuration);
      allTransfers = ButtonAt("Otevřít všechny přenosy ›", 16, 626, 388, 28, () => Run(transfersAction), Surface, Ink);
      allTransfers.Tag = "appearance-card";
      ((SoftButton)allTransfers).Outline = true;
      Controls.Add(allTransfers);
      // Tabs are created in form coordinates and converted below to rail-relative ones by
      // subtracting the rail's location: for example queueTab at (18,163) minus the rail's
      // (12,158) becomes (6,5).
      queueTab = ButtonAt("Fronta", 18, 163, 126, 34, () => SetView("queue"), Surface, Ink);
      issuesTab = ButtonAt("K vyřešení", 146, 163, 128, 34, () => SetView("issues"), Surface, Ink);
      historyTab = ButtonAt("Historie", 276, 163, 126, 34, () => SetView("history"), Surface, Ink);
      tabRail.Bounds = new Rectangle(12, 158, 396, 43);
      tabRail.Tag = "appearance-rail";
      tabRail.Fill = Color.FromArgb(245, 247, 243);
      tabRail.Border = Color.FromArgb(225, 231, 222);
      Controls.Add(tabRail);
      // Sends the rail behind the other form-level controls so overlapping controls draw over it;
      // the tabs themselves are its children.
      tabRail.SendToBack();
      foreach (Button tab in new[] { queueTab, issuesTab, historyTab }) {
        tab.Font = SmallFont;
        tab.Location = new Point(tab.Left - tabRail.Left, tab.Top - tabRail.Top);
        tabRail.Controls.Add(tab);
        tab.BringToFront();
      }
      // Opening the dialog through ModalAction sets dialogOpen, so losing focus to the dialog does
      // not hide the panel.
      advanced = ButtonAt("Pokročilá nastavení", 16, 243, 388, 31, () => ModalAction(() => {
        using (var dialog = new TransferControlsDialog(store)) { dialog.ShowDialog(this); }
      }), Surface, Ink);
      soloClear = ButtonAt("Solo", 300, 243, 104, 31, () => SharedTransferControls.ClearSolo(store), Surface, Ink);
      Controls.Add(soloClear);
      advanced.Tag = "appearance-card";
      advanced.Font = SmallFont;
      advanced.TextAlign = ContentAlignment.MiddleLeft;
      Controls.Add(advanced);
      // Initial width for the layout with solo keys; UpdateState switches between 242 and 344 on
      // each refresh.
      advanced.Width = 242;
      recover = ButtonAt("↻", 260, 243, 34, 31, () => store.RequestTransferRecovery(), Surface, Ink);
      recover.AccessibleName = "Obnovit zaseknuté přenosy";
      recover.Tag = "appearance-card";
      tips.SetToolTip(recover, "Obnovit zaseknuté přenosy · potvrzené části zůstanou zachované");
      Controls.Add(recover);
      totalCaption.TextAlign = totalSpeed.TextAlign = ContentAlignment.MiddleRight;
      Controls.AddRange(new Control[] { totalCaption, totalSpeed, watchSummary, totalTime });
      watchSummary.Visible = false;
      var footer = new Panel() { Bounds = new Rectangle(0, 656, 420, 38), BackColor = Color.FromArgb(236, 241, 231) };
      openFolder = ButtonAt("▱  Složka", 0, 0, 140, 38, OpenFolder, footer.BackColor, Ink);
      online = ButtonAt("↗  Web", 140, 0, 150, 38, () => OpenOnline(false), footer.BackColor, Ink);
      trash = ButtonAt("▢  Koš", 290, 0, 130, 38, () => OpenOnline(true), footer.BackColor, Ink);
      foreach (Button button in new[] { openFolder, online, trash }) {
        button.FlatAppearance.BorderSize = 0;
        button.Font = SmallFont;
        footer.Controls.Add(button);
      }
      Controls.Add(footer);
      // Rebuilds the window region as a rounded rectangle with radius 14 on every resize, then
      // disposes the replaced region.
      SizeChanged += (sender, args) => {
        using (GraphicsPath outline = RoundPanel.Outline(new RectangleF(0f, 0f, Width, Height), 14f)) {
          Region old = Region;
          Region = new Region(outline);
          if (old != null) old.Dispose();
        }
      };
      settingsMenu = BuildSettingsMenu();
      // Inserted at index 0 so the recovery item is at the top, above the items added by
      // BuildSettingsMenu.
      settingsMenu.Items.Insert(0, new ToolStripMenuItem("Obnovit zaseknuté přenosy", null, (sender, args) => store.RequestTransferRecovery()));
      KeyDown += (sender, args) => { if (args.KeyCode == Keys.Escape) Hide(); };
      // Clicking outside hides the panel unless an account check, modal dialog or menu is active,
      // since each of those takes focus away from the form.
      Deactivate += (sender, args) => { if (!checking && !dialogOpen && !menuOpen) Hide(); };
      // Each tick refreshes the view and runs an unforced account check, which returns early
      // unless 60 seconds have passed or the target's credentials changed.
      timer.Tick += (sender, args) => { UpdateState(); CheckAccount(false); };
      if (!preview) timer.Start();
      DesktopAppearance.Register(this);
      UpdateState();
      // Runs the region handler once, because ClientSize was set before the SizeChanged handler
      // was attached.
      OnSizeChanged(EventArgs.Empty);
    }
    /// <summary>
    /// The border path is inset by half a pixel and shrunk by one so the one-pixel stroke stays
    /// inside the client area. The separators are at y 66 (bottom of the 66-pixel header), 277 and
    /// 655 (just above the footer at 656).
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using (GraphicsPath outline = RoundPanel.Outline(new RectangleF(0.5f, 0.5f, ClientSize.Width - 1, ClientSize.Height - 1), 14f))
      using (var border = new Pen(DesktopAppearance.Line)) {
        e.Graphics.DrawPath(border, outline);
      }
      using (var line = new Pen(DesktopAppearance.Line)) {
        e.Graphics.DrawLine(line, 1, 66, Width - 2, 66);
        e.Graphics.DrawLine(line, 1, 277, Width - 2, 277);
        e.Graphics.DrawLine(line, 1, 655, Width - 2, 655);
      }
    }
    public void ShowPanel() {
      // Anchors the panel 12 pixels inside the bottom-right corner of the working area on the
      // screen under the cursor; with a working area whose right edge is 1920 and bottom is 1040,
      // it lands at (1488, 334).
      Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
      Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
      Show();
      Activate();
      UpdateState();
      CheckAccount(false);
    }
    /// <summary>
    /// Labels are transparent over their parent and truncate with an ellipsis instead of wrapping
    /// beyond their fixed bounds.
    /// </summary>
    private static Label LabelAt(string text, int x, int y, int width, int height, Font font, Color color) {
      return new Label() { Text = text, Bounds = new Rectangle(x, y, width, height), Font = font, ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true };
    }
    /// <summary>
    /// Every click runs inside try/catch and routes exceptions to Ui.Error, so errors such as
    /// OpenFolder's IOException surface to the user instead of escaping the event handler.
    /// </summary>
    private static Button ButtonAt(string text, int x, int y, int width, int height, Action action, Color background, Color foreground) {
      var button = new SoftButton() { Text = text, Bounds = new Rectangle(x, y, width, height), BackColor = background, ForeColor = foreground, Font = BodyFont };
      button.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 214);
      button.Click += (sender, args) => {
        try { action(); }
        catch (Exception error) { Ui.Error(error); }
      };
      return button;
    }
    private static void Run(Action action) {
      try { action(); }
      catch (Exception error) { Ui.Error(error); }
    }
    /// <summary>
    /// Prefers the first configured cloud connection, then the first target whose Kind is "shared";
    /// it returns null when neither exists, which the callers treat as not connected.
    /// </summary>
    private Destination CloudTarget() {
      return CloudConnections.First(store.GetSettings()) ?? store.GetSettings().Targets.FirstOrDefault(t => t.Kind == "shared");
    }
    /// <summary>
    /// Clearing nextAccount and passing force skips the 60-second throttle, so a check starts at
    /// once unless one is already running.
    /// </summary>
    public void RefreshAccount() {
      nextAccount = DateTime.MinValue;
      CheckAccount(true);
    }
    /// <summary>
    /// async void runs on the UI synchronization context, so the code after the await resumes on
    /// the UI thread and can set fields and controls without locking.
    /// </summary>
    private async void CheckAccount(bool force) {
      if (checking || IsDisposed) return;
      Destination target = CloudTarget();
      // With no target, it clears the account state and returns without touching nextAccount or
      // authSignature.
      if (target == null) { me = null; accountError = ""; return; }
      string signature = string.Concat(target.Id, target.ServerUrl, target.ProtectedSession);
      bool changed = signature != authSignature;
      // Unforced calls with unchanged credentials return until nextAccount passes.
      if (!force && !changed && DateTime.UtcNow < nextAccount) return;
      authSignature = signature;
      // The next time is set before the request, so a failed request also waits 60 seconds before
      // an unforced retry.
      nextAccount = DateTime.UtcNow.AddSeconds(60);
      checking = true;
      // Changed credentials discard the previous user and error, so the old username is not shown
      // for the new target.
      if (changed) { me = null; accountError = ""; }
      // Refreshes at once so the account line and the primary button show the verifying text while
      // checking is true.
      UpdateState();
      try {
        try {
          // Task.Run keeps the blocking /api/me read off the UI thread.
          CloudMe result = await Task.Run(() => new CloudClient(target).Read<CloudMe>("/api/me"));
          // The form can be disposed while the read is awaited; the IsDisposed guards then skip
          // touching its fields and controls.
          if (!IsDisposed) { me = result; accountError = ""; }
        } catch (Exception error) {
          if (!IsDisposed) { me = null; accountError = error.Message; }
        }
      } finally {
        // Reset in finally so a failed request does not leave checks blocked and Deactivate
        // suppressed.
        checking = false;
        if (!IsDisposed) UpdateState();
      }
    }
    public void UpdateState() {
      if (IsDisposed) return;
      Settings settings = store.GetSettings();
      List<VersionRecord> versions = store.Versions();
      List<HydrationActivity> hydration = virtualFiles.Activity();
      // Combines sync and on-demand status texts with one retry entry for each hydration that has
      // an error and is not finished; TrayViewState.Build uses them with settings and versions.
      string[] statuses = sync.Status.Values.Concat(virtualFiles.Status.Values)
        .Concat(hydration.Where(h => !string.IsNullOrEmpty(h.Error) && !h.Finished).Select(h => "Čeká na opakování")).ToArray();
      TrayViewState state = TrayViewState.Build(settings, versions, me != null, accountError, statuses);
      account.Text = me == null ? (CloudTarget() == null ? "Nepřihlášeno" : checking ? "Ověřuji připojení…" : "Připojení není ověřené") : me.username;
      heading.ForeColor = state.HasError ? Color.FromArgb(216, 179, 111) : DesktopAppearance.Text;
      // The welcome layout appears only when nothing can start and no web upload is unfinished, so
      // a running web upload switches to the dashboard even without local setup.
      bool welcome = !state.CanStart && !store.Activity.Snapshot().Any(i => i.Kind == "web-upload" && i.Status != "Complete");
      hero.Visible = welcome;
      metrics.Visible = !welcome;
      heading.Visible = detail.Visible = welcome;
      if (state.NeedsLogin) {
        heroTitle.Text = "Tvůj cloud, přímo v počítači";
        heroText.Text = "Propoj svůj účet s webem. Uvidíš společné přenosy bez výběru úložiště.";
        primary.Text = checking ? "Ověřuji připojení…" : "Přihlásit se";
        primary.Enabled = !checking;
      } else {
        heroTitle.Text = "Účet je propojený.";
        heroText.Text = "Webové přenosy uvidíš i zde. Zálohu nebo složku v PC si můžeš přidat kdykoli.";
        primary.Text = "Zobrazit přenosy";
        primary.Enabled = true;
      }
      // Each layout switch reassigns bounds, so the welcome and dashboard positions are both
      // restored from constants rather than from earlier state.
      heading.Bounds = welcome ? new Rectangle(20, 90, 370, 24) : new Rectangle(20, 78, 245, 24);
      detail.Bounds = welcome ? new Rectangle(20, 116, 370, 36) : new Rectangle(20, 103, 245, 21);
      activityTitle.Visible = welcome;
      activityTitle.Top = 465;
      activity.CompactRows = true;
      // In the welcome layout the list is a 70-pixel strip limited to one row (see below); the
      // dashboard gives it 340 pixels.
      activity.Bounds = welcome ? new Rectangle(16, 491, 388, 70) : new Rectangle(13, 280, 394, 340);
      foreach (Control control in new Control[] { tabRail, queueTab, issuesTab, historyTab, advanced, totalCaption, totalSpeed, watchSummary, pauseDuration }) control.Visible = !welcome;
      pause.Bounds = welcome ? new Rectangle(20, 568, 180, 30) : new Rectangle(16, 207, 202, 30);
      List<TransferActivity> rows = TransferPresentation.Rows(store);
      // While paused, active and queued rows are relabelled Paused with the pause description
      // before counting, so the status, tab counts and list all show the pause.
      if (!settings.Running) {
        foreach (TransferActivity item in rows.Where(i => i.Status == "Active" || i.Status == "Queued")) {
          item.Status = "Paused";
          item.Phase = SharedTransferControls.PauseDescription(settings);
        }
      }
      DesktopTransferStatus status = DesktopTransferStatus.Build(rows);
      status.BytesPerSecond = rates.Update(rows, MeterNow());
      int active = status.Active, waiting = status.Waiting;
      activityTitle.Text = settings.Running ? "AKTIVITA · " + active + " běží · " + waiting + " čeká" : "PŘENOSY POZASTAVENÉ";
      // Metadata, watch, notice and snapshot rows are excluded from the tab counts and the list,
      // though the rate meter and status still see all rows.
      List<TransferActivity> transfers = rows.Where(i => i.Kind != "metadata" && i.Kind != "watch" && i.Kind != "notice" && i.Kind != "snapshot").ToList();
      // The queue count covers anything neither Complete nor Error, so Paused rows are counted as
      // queued.
      queueTab.Text = "Fronta  " + transfers.Count(i => i.Status != "Complete" && i.Status != "Error");
      issuesTab.Text = "K vyřešení  " + transfers.Count(i => i.Status == "Error");
      historyTab.Text = "Nedávné  " + transfers.Count(i => i.Status == "Complete");
      StyleTab(queueTab, view == "queue");
      StyleTab(issuesTab, view == "issues");
      StyleTab(historyTab, view == "history");
      // Applies the current tab's filter and keeps at most 100 rows.
      List<TransferActivity> shown = transfers.Where(i => view == "history" ? i.Status == "Complete" : view == "issues" ? i.Status == "Error" : i.Status != "Complete" && i.Status != "Error").Take(100).ToList();
      if (welcome) shown = shown.Take(1).ToList();
      // A persistence error from the activity store replaces the tab's empty-list message.
      string emptyText = string.IsNullOrEmpty(store.Activity.PersistenceError)
        ? (view == "history" ? "Zatím žádné dokončené přenosy" : view == "issues" ? "Žádné chyby k vyřešení" : "Žádné probíhající přenosy")
        : store.Activity.PersistenceError;
      // With solo keys set, advanced shrinks to 242 and recover moves to 260, leaving room for
      // soloClear at 300; otherwise advanced is 344 wide (ending at 360) and recover sits at 370.
      advanced.Width = settings.TransferSolo.Count > 0 ? 242 : 344;
      recover.Left = settings.TransferSolo.Count > 0 ? 260 : 370;
      soloClear.Visible = settings.TransferSolo.Count > 0;
      soloClear.Text = "Solo (" + settings.TransferSolo.Count + ") x";
      // The callbacks are reassigned on every refresh; they capture only the store and this panel.
      activity.Share = id => TransferSharing.Show(store, this, id);
      activity.SoloToggle = key => SharedTransferControls.ToggleSolo(store, key);
      activity.SetSolo(settings.TransferSolo);
      activity.UpdateItems(shown, rates.Rates, emptyText);
      heading.Font = welcome ? TitleFont : BoldFont;
      heading.Text = welcome ? state.Title : "Přenosy souborů";
      if (welcome) detail.Text = state.Detail;
      else detail.Text = !settings.Running ? SharedTransferControls.PauseDescription(settings) : active + " běží · " + waiting + " čeká";
      // Sums the meter rates of upload rows only, counting ids missing from Rates as zero; with
      // two uploads at 500 and 300 bytes per second it formats 800 bytes followed by "/s".
      totalSpeed.Text = settings.Running
        ? TrayTransferList.FormatSize(rows.Where(i => i.Direction == "upload").Sum(i => rates.Rates.ContainsKey(i.Id) ? rates.Rates[i.Id] : 0L)) + "/s"
        : "Pozastaveno";
      totalSpeed.ForeColor = settings.Running ? DesktopAppearance.Accent : DesktopAppearance.Muted;
      watchSummary.Visible = false;
      // These four labels stay hidden after every refresh; the speed and time texts are still
      // computed because metrics.Update displays them.
      totalTime.Visible = totalCaption.Visible = totalSpeed.Visible = false;
      totalTime.Text = TransferEstimate.Summary(store, rows, rates.Rates);
      metrics.Update(totalSpeed.Text, active, waiting, totalTime.Text, settings.Running);
      totalCaption.ForeColor = watchSummary.ForeColor = detail.ForeColor = DesktopAppearance.Muted;
      advanced.Text = "⚙  Limity a souběh · " + settings.ConcurrentUploads + " současně · " + (settings.UploadRate > 0L ? TrayTransferList.FormatSize(settings.UploadRate) + "/s" : "bez limitu");
      advanced.BackColor = DesktopAppearance.Card;
      advanced.ForeColor = DesktopAppearance.Muted;
      watchSummary.Text = status.Watches > 0 ? "Složky a synchronizace · " + status.Watches + " sledovaných · podrobnosti v přehledu" : "Zálohy, synchronizace i web · společná aktivita";
      pause.Text = settings.Running ? "Ⅱ  Pozastavit vše" : "▶  Pokračovat vše";
      // Pause stays enabled when something can start, any transfer is unfinished or a cloud target
      // exists.
      pause.Enabled = state.CanStart || transfers.Any(i => i.Status != "Complete") || CloudTarget() != null;
      openFolder.Enabled = settings.SyncRules.Any();
      trash.Enabled = CloudTarget() != null;
      // Apply runs only when the stored appearance string changes, not on every tick.
      if (appearanceSignature != settings.Appearance) {
        appearanceSignature = settings.Appearance;
        DesktopAppearance.Apply(this);
      }
      tips.SetToolTip(openFolder, openFolder.Enabled ? "Otevřít připojenou složku v Průzkumníku" : "Nejdřív připoj cloudovou složku.");
    }
    private void StyleTab(Button tab, bool selected) {
      ((SoftButton)tab).Underline = selected;
      tab.Tag = selected ? "appearance-tab-selected" : "appearance-tab";
      tab.BackColor = selected ? DesktopAppearance.Card : DesktopAppearance.Raised;
      tab.ForeColor = selected ? DesktopAppearance.Accent : DesktopAppearance.Muted;
    }
    private void SetView(string value) {
      view = value;
      UpdateState();
    }
    internal TrayTransferList TransferList { get { return activity; } }
    /// <summary>
    /// Without a duration choice it toggles: it resumes when stopped, and otherwise pauses with 0,
    /// the same value the menu labels as indefinite. With a duration choice it builds a fresh menu.
    /// </summary>
    private void PauseControls(bool chooseDuration = false) {
      if (!chooseDuration) {
        if (!store.GetSettings().Running) SharedTransferControls.Resume(store);
        else SharedTransferControls.Pause(store, 0d);
        UpdateState();
        return;
      }
      var menu = new ContextMenuStrip() { Renderer = new CloudMenuRenderer() };
      // Durations are hours, and 0 is the indefinite entry; each handler captures its own loop
      // value, because a foreach variable is scoped per iteration.
      foreach (double duration in new[] { 1d, 2d, 4d, 8d, 0d }) {
        menu.Items.Add(duration > 0 ? "Pozastavit na " + duration + " h" : "Pozastavit na neurčito", null, (sender, args) => {
          SharedTransferControls.Pause(store, duration); UpdateState();
        });
      }
      menu.Items.Add("Pauza a limity…", null, (sender, args) => ModalAction(() => {
        using (var dialog = new TransferControlsDialog(store)) { dialog.ShowDialog(this); }
      }));
      // menuOpen keeps Deactivate from hiding the panel while this menu has focus.
      menu.Opening += (sender, args) => { menuOpen = true; };
      // Disposal is posted with BeginInvoke so the menu is not disposed inside its own Closed
      // event; a new menu is created each time.
      menu.Closed += (sender, args) => { menuOpen = false; BeginInvoke(new Action(() => menu.Dispose())); };
      DesktopAppearance.Menu(menu);
      menu.Show(pauseDuration, new Point(0, pauseDuration.Height));
    }
    /// <summary>
    /// dialogOpen stays set for the whole modal call and is reset in finally, followed by a
    /// refresh, so settings changed in the dialog show at once.
    /// </summary>
    private void ModalAction(Action action) {
      dialogOpen = true;
      try { Run(action); }
      finally { dialogOpen = false; UpdateState(); }
    }
    private void PrimaryAction() {
      // The action is chosen when the button is clicked: login when no account is verified,
      // otherwise the transfers view.
      ModalAction(me == null ? loginAction : transfersAction);
    }
    private void OpenFolder() {
      // Prefers an enabled rule whose folder exists, then any rule whose folder exists; the button
      // is enabled whenever rules exist, so rules whose folders are all missing still reach the
      // exception.
      SyncRule rule = store.GetSettings().SyncRules.FirstOrDefault(r => r.Enabled && Directory.Exists(r.LocalFolder))
        ?? store.GetSettings().SyncRules.FirstOrDefault(r => Directory.Exists(r.LocalFolder));
      if (rule == null) throw new IOException("Nejdřív připoj složku.");
      // The local path is passed through RcloneTransport.Quote before it goes to explorer as its
      // argument.
      Process.Start("explorer.exe", RcloneTransport.Quote(rule.LocalFolder));
    }
    private void OpenOnline(bool recycle) {
      Destination target = CloudTarget();
      // Without a target a fixed fallback origin is used; otherwise the server URL is validated
      // and cut down to scheme, host and port, dropping any path, query or fragment.
      string origin = target == null ? "https://cloud.example" : CloudClient.ValidateOrigin(target.ServerUrl).GetLeftPart(UriPartial.Authority);
      Process.Start(origin + (recycle ? "/#view=trash" : "/#view=files"));
    }
    internal ContextMenuStrip SettingsActions { get { return settingsMenu; } }
    /// <summary>
    /// Built once and reused; each Opening sets menuOpen, refreshes the check marks from the stored
    /// setting and restyles the menu, treating any value other than "light" as dark.
    /// </summary>
    private ContextMenuStrip BuildSettingsMenu() {
      var menu = new ContextMenuStrip() { Renderer = new CloudMenuRenderer() };
      var appearanceItem = new ToolStripMenuItem("Vzhled aplikace");
      var dark = new ToolStripMenuItem("Tmavý", null, (sender, args) => appearanceAction("dark"));
      var light = new ToolStripMenuItem("Světlý", null, (sender, args) => appearanceAction("light"));
      appearanceItem.DropDownItems.Add(dark);
      appearanceItem.DropDownItems.Add(light);
      menu.Items.Add(appearanceItem);
      menu.Items.Add("Pauza a limity přenosů…", null, (sender, args) => ModalAction(() => {
        using (var dialog = new TransferControlsDialog(store)) { dialog.ShowDialog(this); }
      }));
      menu.Items.Add("Nastavení a historie", null, (sender, args) => Run(settingsAction));
      menu.Items.Add("Přenosy a historie", null, (sender, args) => Run(transfersAction));
      menu.Items.Add("Připojit účet", null, (sender, args) => ModalAction(loginAction));
      menu.Items.Add("Připojit složku", null, (sender, args) => ModalAction(folderAction));
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("Ukončit DravoNia", null, (sender, args) => Run(exitAction));
      menu.Opening += (sender, args) => {
        menuOpen = true;
        dark.Checked = store.GetSettings().Appearance != "light";
        light.Checked = !dark.Checked;
        DesktopAppearance.Menu(menu);
      };
      menu.Closed += (sender, args) => { menuOpen = false; };
      return menu;
    }
    private void SettingsMenu() {
      // Opens 190 pixels in from the right edge, just under the 66-pixel header.
      settingsMenu.Show(this, new Point(Width - 190, 62));
    }
    /// <summary>
    /// Releases the timer, the shared settings menu, the tooltip component and both logo images
    /// along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        timer.Dispose(); settingsMenu.Dispose(); tips.Dispose();
        logo.Image.Dispose(); heroLogo.Image.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
