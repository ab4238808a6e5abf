/*
 * Re-colours Windows Forms control trees between a dark and a light palette, and works out which
 * tray commands are available from settings and version records. Root controls are kept as weak
 * references. Use flips the shared Dark flag and re-runs Apply on each live root. Apply walks
 * children recursively, themes grids and menus, and sets the window caption through dwmapi. Each
 * control's own colours are remembered on first visit, so switching back to light restores them
 * instead of converting colours that were already darkened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelnoLia
{
    public static class DesktopAppearance
    {
        /// <summary>
        /// Read by every palette property and colour mapping below. Use sets it, and Caption reads
        /// it again when a form's handle is created.
        /// </summary>
        public static bool Dark = true;
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// Keyed weakly by control, so entries go away with their controls. It holds the colours
        /// the application chose, which the mappings read instead of the current, already themed
        /// values.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Colors> colors = new ConditionalWeakTable<Control, Colors>();
        /// <summary>
        /// Weak references stop registration from keeping closed forms alive; Use prunes the dead
        /// entries.
        /// </summary>
        private static readonly List<WeakReference> roots = new List<WeakReference>();
        /// <summary>
        /// Back and Fore hold the application's colours, the Last fields hold what Apply last
        /// wrote, and Painted marks that Apply has run once. Comparing a current colour with its
        /// Last value shows whether the application changed it since.
        /// </summary>
        private sealed class Colors { public Color Back, Fore, LastBack, LastFore, Fill, Border, LastFill, LastBorder; public bool Painted, ForeInherited, BackInherited; }
        /// <summary>
        /// Each palette property gives the dark colour while Dark is set and the light one
        /// otherwise, so reading them after Use yields the new scheme.
        /// </summary>
        public static Color Base { get { return Dark ? Color.FromArgb(16, 20, 24) : Color.FromArgb(245, 248, 240); } }
        public static Color Card { get { return Dark ? Color.FromArgb(28, 34, 40) : Color.White; } }
        public static Color Raised { get { return Dark ? Color.FromArgb(36, 44, 51) : Color.FromArgb(245, 247, 243); } }
        public static Color Line { get { return Dark ? Color.FromArgb(52, 63, 71) : Color.FromArgb(225, 231, 222); } }
        public static Color Text { get { return Dark ? Color.FromArgb(230, 234, 238) : Ui.Ink; } }
        public static Color Muted { get { return Dark ? Color.FromArgb(163, 173, 182) : Color.FromArgb(108, 121, 108); } }
        public static Color Accent { get { return Dark ? Color.FromArgb(177, 204, 134) : Ui.Accent; } }

        public static void Use(string value)
        {
            // Any value other than exactly "light", including null, selects the dark scheme.
            Dark = value != "light";
            // Loops over a copy because dead entries are removed from the list inside the loop.
            foreach (WeakReference reference in roots.ToArray())
            {
                Control root = reference.Target as Control;
                if (root == null || root.IsDisposed)
                {
                    roots.Remove(reference);
                    continue;
                }
                Apply(root);
            }
        }

        public static void Register(Control root)
        {
            // Comparing by reference keeps one entry per root, however often Register is called.
            if (!roots.Any(r => ReferenceEquals(r.Target, root)))
                roots.Add(new WeakReference(root));
            Apply(root);
            // Apply only sets the caption when the handle already exists, so a form registered
            // before it is shown gets its caption once the handle is created.
            Form form = root as Form;
            if (form != null)
                form.HandleCreated += (s, e) => Caption(form);
        }

        /// <summary>
        /// Maps an application foreground to the dark scheme; in light mode it is returned
        /// unchanged. Example: (200, 60, 40) has R over 110, R above 60 × 1.35 = 81, and B under
        /// 100, so it becomes (216, 179, 111).
        /// </summary>
        private static Color Fore(Color value, Color background)
        {
            if (!Dark)
                return value;
            // A light yellowish background such as (250, 220, 120) gets the accent as text,
            // because Back turns such backgrounds into a dark green.
            if (background.R > 180 && background.G > 180 && background.B < 160)
                return Accent;
            if (value == Ui.Ink)
                return Text;
            if (value.A == 0)
                return value;
            if (value.R > 110 && value.R > value.G * 1.35 && value.B < 100)
                return Color.FromArgb(216, 179, 111);
            if (value == Ui.Accent || (value.G > value.R * 1.25 && value.GetBrightness() < 0.6))
                return Accent;
            // The remaining colours are split by HSL lightness. (100, 100, 100) has 0.39 and
            // becomes Text; (150, 150, 150) has 0.59 and becomes Muted; brighter ones become Text.
            if (value.GetBrightness() < 0.4)
                return Text;
            return value.GetBrightness() < 0.8 ? Muted : Text;
        }

        /// <summary>
        /// Maps an application background to the dark scheme; light mode and transparent colours
        /// pass through. The checks run in order, so the yellowish case wins over the Form case,
        /// and a Form never reaches the lightness tests.
        /// </summary>
        private static Color Back(Control control, Color value)
        {
            if (!Dark || value.A == 0)
                return value;
            if (value.R > 180 && value.G > 180 && value.B < 160)
                return Color.FromArgb(55, 79, 53);
            if (control is Form)
                return control is TrayPanel ? Card : Base;
            if (value.GetBrightness() < 0.35)
                return Color.FromArgb(23, 29, 34);
            if (control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is ListBox)
                return Color.FromArgb(20, 26, 31);
            // Compared by ARGB because Color equality also compares names, so a named White would
            // not equal FromArgb(255, 255, 255).
            if (value.ToArgb() == Color.White.ToArgb())
                return Card;
            // Example: (240, 240, 240) has lightness 0.94, above 0.85, so it becomes Base; mid
            // tones become Raised.
            return value.GetBrightness() > 0.85 ? Base : Raised;
        }

        /// <summary>
        /// Tells whether a control takes its colour from its parent rather than having one set on
        /// it. On .NET, an unset ambient colour is one the property descriptor would not serialize.
        /// </summary>
        private static bool Inherited(Control control, string property)
        {
            if (Type.GetType("Mono.Runtime") == null)
                return !TypeDescriptor.GetProperties(control)[property].ShouldSerializeValue(control);
            // Mono reports a colour taken from a coloured parent as the control's own; the control's own value is the field Mono keeps.
            FieldInfo own = typeof(Control).GetField(property == "BackColor" ? "background_color" : "foreground_color", BindingFlags.Instance | BindingFlags.NonPublic);
            // An empty private field means the control has no colour of its own.
            return ((Color)own.GetValue(control)).IsEmpty;
        }

        public static void Apply(Control root)
        {
            if (root.IsDisposed)
                return;
            Colors saved;
            // On the first visit, record the application's colours and whether they are inherited,
            // and hook ControlAdded so children added later are themed too.
            if (!colors.TryGetValue(root, out saved))
            {
                saved = new Colors { Back = root.BackColor, Fore = root.ForeColor, ForeInherited = Inherited(root, "ForeColor"), BackInherited = Inherited(root, "BackColor") };
                colors.Add(root, saved);
                root.ControlAdded += (s, e) => Apply(e.Control);
            }
            // A current colour that differs from the one Apply last wrote was set by the
            // application since then, so it becomes the new saved original.
            if (saved.Painted)
            {
                if (root.BackColor != saved.LastBack) saved.Back = root.BackColor;
                if (root.ForeColor != saved.LastFore) saved.Fore = root.ForeColor;
            }
            // Inherited backgrounds on labels, panels, picture boxes and check boxes become
            // transparent, so the parent's themed colour shows through; inherited foregrounds take
            // Text.
            root.BackColor = root.Tag as string == "appearance-line" ? Line : (saved.BackInherited && (root is Label || root is Panel || root is PictureBox || root is CheckBox) ? Color.Transparent : Back(root, saved.Back));
            root.ForeColor = saved.ForeInherited ? Text : Fore(saved.Fore, saved.Back);
            // Recorded before the tag overrides below, which run last so they take precedence over
            // the mapped colours.
            saved.LastBack = root.BackColor;
            saved.LastFore = root.ForeColor;
            if (root.Tag as string == "appearance-sidebar")
                root.BackColor = Dark ? Color.FromArgb(23, 29, 34) : Color.White;
            if (root.Tag as string == "appearance-text")
                root.ForeColor = Text;
            if (root.Tag as string == "appearance-card")
            {
                root.BackColor = Card;
                root.ForeColor = Text;
            }
            if (root.Tag as string == "appearance-tab-selected")
            {
                root.BackColor = Card;
                root.ForeColor = Accent;
            }
            if (root.Tag as string == "appearance-tab")
            {
                root.BackColor = Raised;
                root.ForeColor = Muted;
            }
            // Rounded panels keep Fill and Border in the same record, with the same change
            // detection. Light mode restores the saved values, and the rail tag always gets
            // Raised.
            RoundPanel round = root as RoundPanel;
            if (round != null)
            {
                if (!saved.Painted || round.Fill != saved.LastFill) saved.Fill = round.Fill;
                if (!saved.Painted || round.Border != saved.LastBorder) saved.Border = round.Border;
                round.Fill = root.Tag as string == "appearance-rail" ? Raised : (Dark ? Card : saved.Fill);
                round.Border = Dark ? Line : saved.Border;
                saved.LastFill = round.Fill;
                saved.LastBorder = round.Border;
            }
            // Set only after all the Last values are written, so the next call compares against
            // this pass.
            saved.Painted = true;
            // Grid colours come straight from the palette on every pass and are not remembered.
            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                grid.BackgroundColor = Card;
                grid.GridColor = Line;
                grid.DefaultCellStyle.BackColor = Card;
                grid.DefaultCellStyle.ForeColor = Text;
                grid.DefaultCellStyle.SelectionBackColor = Dark ? Color.FromArgb(52, 69, 50) : Color.FromArgb(218, 238, 231);
                grid.DefaultCellStyle.SelectionForeColor = Text;
                grid.AlternatingRowsDefaultCellStyle.BackColor = Dark ? Color.FromArgb(31, 38, 44) : Color.FromArgb(249, 251, 247);
                grid.ColumnHeadersDefaultCellStyle.BackColor = Raised;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            }
            ToolStrip menu = root as ToolStrip;
            if (menu != null)
                Menu(menu);
            // Recursion covers the existing children; children added later arrive through the
            // ControlAdded hook.
            foreach (Control child in root.Controls)
                Apply(child);
            Form form = root as Form;
            if (form != null && form.IsHandleCreated)
                Caption(form);
            root.Invalidate();
        }

        /// <summary>
        /// Themes a tool strip and, recursively, every drop-down in it. Items without an image get
        /// one looked up from their text, and context menus show the image margin so those icons
        /// appear.
        /// </summary>
        public static void Menu(ToolStrip menu)
        {
            menu.BackColor = Card;
            menu.ForeColor = Text;
            ContextMenuStrip context = menu as ContextMenuStrip;
            if (context != null)
                context.ShowImageMargin = true;
            foreach (ToolStripItem item in menu.Items)
            {
                item.ForeColor = Text;
                if (item is ToolStripMenuItem && item.Image == null)
                    item.Image = StudioIcons.Image(StudioIcons.For(item.Text));
                item.Padding = new Padding(3, 5, 3, 5);
                ToolStripDropDownItem child = item as ToolStripDropDownItem;
                if (child != null && child.HasDropDownItems)
                    Menu(child.DropDown);
            }
        }

        /// <summary>
        /// Attribute 20 is tried first, and 19 only if that call returns nonzero; the value is 1
        /// for dark and 0 for light. A missing library or entry point is swallowed, so the caption
        /// simply stays as it is.
        /// </summary>
        private static void Caption(Form form)
        {
            try
            {
                int value = Dark ? 1 : 0;
                if (DwmSetWindowAttribute(form.Handle, 20, ref value, 4) != 0)
                    DwmSetWindowAttribute(form.Handle, 19, ref value, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
    /// <summary>
    /// Enabled states and toggle label for the tray menu commands, computed once by Build from
    /// settings and version records.
    /// </summary>
    public sealed class TrayCommandState
    {
        public bool Toggle;
        public bool Scan;
        public bool Retry;
        public bool History;
        public bool Folders;
        public bool Backup;
        public bool ConnectFolder;
        public bool Trash;
        public string ToggleText;
        public static TrayCommandState Build(Settings s, IList<VersionRecord> versions, IEnumerable<string> syncStatus = null)
        {
            // There is something to transfer when any job or sync rule is enabled, or when web
            // upload resumption is on with at least one root.
            bool anything = s.Jobs.Any(j => j.Enabled) ||
                s.SyncRules.Any(r => r.Enabled) || (s.ResumeWebUploads && s.WebUploadRoots.Count > 0);
            // Scan and Retry also need transfers to be running. Retry is offered for a pending
            // version already attempted, or for a sync status line starting with "Čeká" ignoring
            // case; a null status list counts as empty. ConnectFolder needs a cloud target, and
            // Trash needs a cloud or shared one.
            return new TrayCommandState
            {
                Toggle = anything,
                Scan = s.Running && anything,
                Retry = s.Running && (versions.Any(v => v.Status == "Pending" && v.Attempts > 0)
                    || (syncStatus ?? new string[0]).Any(v => v.StartsWith("Čeká", StringComparison.OrdinalIgnoreCase))),
                History = versions.Count > 0,
                Folders = s.SyncRules.Count > 0,
                Backup = s.Targets.Count > 0,
                ConnectFolder = s.Targets.Any(t => t.Kind == "cloud"),
                Trash = s.Targets.Any(t => t.Kind == "cloud" || t.Kind == "shared"),
                ToggleText = s.Running ? "Pozastavit přenosy" : "Pokračovat v přenosech"
            };
        }
    }
}
