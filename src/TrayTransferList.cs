/*
 * A scrollable list of transfer rows that the control draws itself and hit tests itself.
 * UpdateItems compares each incoming activity against a cached Row model using a signature string,
 * so unchanged rows are neither reformatted nor repainted, and rebuilds the row order only when
 * rows arrive, leave or cross the Complete height. Painting, hit testing and accessibility bounds
 * all find a row's position the same way: they start at -scroll and add up row heights in list
 * order. Mouse, keyboard and accessibility actions all lead to FocusItem, ToggleDetails,
 * InvokeSolo or the Share callback. After any change to a row's height, contentHeight must be
 * summed again before ClampScroll runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SelnoLia {
    // Owner-drawn, resource-bounded transfer list. Unlike DataGridView, actions
    // are hit tested directly and the list never creates one control per row.
    public sealed class TrayTransferList : Control {
        /// <summary>
        /// Per-transfer view model. Most display strings are prepared in UpdateItems, so painting
        /// only formats sizes and chooses texts.
        /// </summary>
        private sealed class Row {
            public string Id, Name, Phase, Target, Direction, Updated, Status, Kind, Error, Diagnostic, Signature, SoloKey;
            public long Done, Total, Rate;
            public int? Percent;
            public bool Expanded, RateKnown, Slim;
            /// <summary>
            /// Complete rows are 52 px tall, and other rows are 68 px when slim or 74 px otherwise;
            /// expanding adds 58 px. For example, an expanded slim active row is 68 + 58 = 126 px.
            /// The details block in PaintRow starts at these same base heights.
            /// </summary>
            public int Height { get { return (Status == "Complete" ? 52 : (Slim ? 68 : 74)) + (Expanded ? 58 : 0); } }
        }
        /// <summary>
        /// Read only when a row's signature changes in UpdateItems, so toggling it restyles
        /// existing rows only on their next content change.
        /// </summary>
        public bool CompactRows { get; set; }
        /// <summary>
        /// Solo keys that are currently on; rows whose SoloKey is in this set draw a filled S box.
        /// Only SetSolo changes it.
        /// </summary>
        readonly HashSet<string> solo = new HashSet<string>();
        /// <summary>
        /// SoloToggle receives a row's SoloKey, while Share receives the row id.
        /// </summary>
        public Action<string> SoloToggle, Share;
        /// <summary>
        /// Models keyed by transfer id. They stay cached after leaving the list, so a row that
        /// returns keeps its Expanded flag; entries are trimmed once the cache passes 1000.
        /// </summary>
        readonly Dictionary<string, Row> cache = new Dictionary<string, Row>();
        /// <summary>
        /// Display order; the running sum of heights in this order gives every row's y position.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        readonly ToolTip tips = new ToolTip();
        readonly Font nameFont = new Font("Segoe UI Semibold", 8.6f), smallFont = new Font("Segoe UI", 8f), metricFont = new Font("Segoe UI Semibold", 8.1f);
        /// <summary>
        /// focused and hover hold row ids, with an empty string meaning no row.
        /// </summary>
        string empty = "Žádné probíhající přenosy", focused = "", hover = "";
        /// <summary>
        /// scroll is the pixel offset of the viewport's top into the content; dragY and dragOffset
        /// keep the mouse Y and the scroll value from the start of a thumb drag.
        /// </summary>
        int scroll, contentHeight, dragY, dragOffset;
        bool dragging;
        /// <summary>
        /// A null argument counts as an empty set; an unchanged set returns without repainting.
        /// </summary>
        public void SetSolo(IEnumerable<string> keys) {
            var next = new HashSet<string>(keys ?? new string[0]);
            if (solo.SetEquals(next)) return;
            solo.Clear(); solo.UnionWith(next); Invalidate();
        }
        /// <summary>
        /// Does nothing for an unknown id, when no handler is set, or when the row has no solo key.
        /// It does not change the solo set itself.
        /// </summary>
        internal void InvokeSolo(string id) { Row row; if (cache.TryGetValue(id, out row) && SoloToggle != null && !string.IsNullOrEmpty(row.SoloKey)) SoloToggle(row.SoloKey); }
        /// <summary>
        /// ModelsCreated counts Row allocations; ScrollOffset mirrors scroll after each clamp.
        /// </summary>
        internal int ModelsCreated; internal int ScrollOffset { get; private set; } internal string FocusedItemId { get { return focused; } }
        internal string[] RowIds { get { return rows.Select(r => r.Id).ToArray(); } }
        /// <summary>
        /// Unknown ids report false.
        /// </summary>
        internal bool Expanded(string id) { return cache.ContainsKey(id) && cache[id].Expanded; }
        public TrayTransferList() {
            // Opaque together with the empty OnPaintBackground means OnPaint must clear the whole
            // surface itself. Selectable lets the control take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White; TabStop = true; AccessibleName = "Přenosy souborů"; AccessibleRole = AccessibleRole.List;
        }
        /// <summary>
        /// Uses decimal steps of 1000 and clamps negative input to 0. Bytes get no decimals, and
        /// larger units get at most one. For example, 1536000 becomes 1536 KB, then 1.536 MB, shown
        /// as "1.5 MB" in the current culture. Values stop growing units at TB.
        /// </summary>
        public static string FormatSize(long bytes) {
            double value = Math.Max(0, bytes);
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            while (value >= 1000 && unit < units.Length - 1) { value /= 1000; unit++; }
            return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
        }
        public void UpdateItems(IEnumerable<TransferActivity> items, IDictionary<string, long> rates, string emptyText) {
            var next = items.ToList();
            var ids = new HashSet<string>(next.Select(i => i.Id));
            // Before anything changes, the code records which row sits at the top of the viewport
            // and how far into it the view starts, so the view can be restored after a rebuild.
            string anchor = ""; int anchorOffset = 0, y = 0;
            foreach (var row in rows) {
                // The anchor is the first row whose bottom lies below scroll. With two 74 px rows
                // and scroll 100, the first row ends at 74, so the second is the anchor with an
                // offset of 26.
                if (y + row.Height > scroll) { anchor = row.Id; anchorOffset = scroll - y; break; }
                y += row.Height;
            }
            // Equal counts with every current id still present means no row was added or removed,
            // so the existing order is kept.
            bool layoutChanged = rows.Count != next.Count || rows.Any(r => !ids.Contains(r.Id));
            var changed = new HashSet<string>();
            foreach (var item in next) {
                Row row;
                // A model is created only for an id never seen before; later updates reuse it,
                // which keeps Expanded.
                if (!cache.TryGetValue(item.Id, out row)) { row = new Row { Id = item.Id }; cache.Add(item.Id, row); ModelsCreated++; }
                // A missing rate leaves 0, and any status other than Active forces the rate to 0.
                long rate; rates.TryGetValue(item.Id, out rate);
                if (item.Status != "Active") rate = 0;
                // The signature covers the serialized item and the rate. When it matches the
                // stored one, the row is skipped: no fields are reassigned and nothing is
                // invalidated.
                var signature = Json.Encode(item) + "|" + rate;
                if (signature == row.Signature) continue;
                // Complete rows have their own fixed height, so a status change into or out of
                // Complete changes the layout.
                if (row.Status != item.Status && (row.Status == "Complete" || item.Status == "Complete")) layoutChanged = true;
                row.Slim = CompactRows; row.SoloKey = SharedTransferControls.SoloKey(item);
                row.Signature = signature; row.Name = item.Name; row.Diagnostic = item.Phase;
                row.Phase = TransferEstimate.Row(item, rate); row.Target = item.Target;
                row.Direction = TransferPresentation.Direction(item); row.Updated = Ui.LocalTime(item.UpdatedUtc);
                row.Status = item.Status; row.Kind = item.Kind; row.Error = item.Error; row.Done = item.Done; row.Total = item.Total;
                // RateKnown lets PaintRow show a measured rate even when that rate is 0.
                row.Percent = TransferPresentation.Percent(item); row.Rate = rate; row.RateKnown = item.SharedAt > 0 && item.SharedRate >= 0; changed.Add(row.Id);
            }
            if (layoutChanged) {
                // Preserve expanded state while rows are only updated. Rebuild
                // layout only when rows are added, removed, or a terminal row
                // changes its fixed height.
                var kept = rows.Where(r => ids.Contains(r.Id)).ToList();
                // Rows that remain keep their previous relative order.
                var existing = new HashSet<string>(kept.Select(r => r.Id));
                rows.Clear(); rows.AddRange(kept);
                // New ids are appended in incoming order, using the models that were just cached
                // above.
                rows.AddRange(next.Where(i => !existing.Contains(i.Id)).Select(i => cache[i.Id]));
                contentHeight = rows.Sum(r => r.Height);
                int top = 0;
                // The anchor row's new top plus the old offset becomes the new scroll; the offset
                // is capped inside the row in case the row shrank. If the anchor row is gone,
                // scroll is left as it was and only clamped.
                foreach (var r in rows) { if (r.Id == anchor) { scroll = top + Math.Min(anchorOffset, r.Height - 1); break; } top += r.Height; }
                // Focus is dropped when the focused row left the list.
                if (!rows.Any(r => r.Id == focused)) focused = "";
                ClampScroll(); Invalidate(); AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
            } else {
                // When the layout did not change, only the visible part of each changed row is
                // invalidated. The width leaves out the 9 px strip at the right edge where the
                // thumb sits.
                int top = -scroll;
                foreach (var row in rows) {
                    if (changed.Contains(row.Id)) {
                        var area = Rectangle.Intersect(ClientRectangle, new Rectangle(0, top, Width - 9, row.Height));
                        if (area.Width > 0 && area.Height > 0) Invalidate(area);
                    }
                    top += row.Height;
                }
            }
            // A new empty text only needs a repaint while there are no rows to cover it.
            if (empty != emptyText) { empty = emptyText; if (rows.Count == 0) Invalidate(); }
            // Bound memory for rows that disappeared.
            if (cache.Count > 1000) foreach (var key in cache.Keys.Where(id => !ids.Contains(id)).Take(cache.Count - 1000).ToArray()) cache.Remove(key);
        }
        /// <summary>
        /// Valid scroll values run from 0 to contentHeight - Height. For example, content 300 with
        /// Height 200 allows 0..100; content shorter than the control forces 0.
        /// </summary>
        void ClampScroll() { scroll = Math.Max(0, Math.Min(scroll, Math.Max(0, contentHeight - Height))); ScrollOffset = scroll; }
        /// <summary>
        /// Equal values return early; any other value is clamped before repainting.
        /// </summary>
        internal void ScrollTo(int value) { if (scroll == value) return; scroll = value; ClampScroll(); Invalidate(); }
        /// <summary>
        /// Works on any cached row, including one not currently displayed. contentHeight is summed
        /// again so the clamp sees the new height.
        /// </summary>
        internal void ToggleDetails(string id) { Row row; if (!cache.TryGetValue(id, out row)) return; row.Expanded = !row.Expanded; contentHeight = rows.Sum(r => r.Height); ClampScroll(); Invalidate(); AccessibilityNotifyClients(AccessibleEvents.StateChange, -1); }
        internal void FocusItem(string id) {
            focused = id; int y = 0;
            // Scrolls as little as needed. A row above the view is aligned to the top; a row below
            // is aligned to the bottom. For example, with Height 200, a row at y 250 with height
            // 74 gives scroll 124.
            foreach (var row in rows) { if (row.Id == id) { if (y < scroll) ScrollTo(y); else if (y + row.Height > scroll + Height) ScrollTo(y + row.Height - Height); break; } y += row.Height; }
            Invalidate();
        }
        Rectangle Thumb {
            get {
                // No thumb is shown when all content fits or the control is under 8 px tall.
                if (contentHeight <= Height || Height < 8) return Rectangle.Empty;
                // Thumb length is proportional to the visible fraction, with a minimum of 28 px.
                int size = Math.Max(28, Height * Height / contentHeight);
                // The thumb's top moves from 2 to Height - size - 2 as scroll goes from 0 to its
                // maximum. With Height 200 and content 400, size is 100, and scroll 200 puts the
                // top at 2 + 96 = 98.
                return new Rectangle(Width - 6, 2 + (Height - size - 4) * scroll / Math.Max(1, contentHeight - Height), 4, size);
            }
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); ClampScroll(); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.Clear(DesktopAppearance.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // The empty text draws only when there are no rows; the loop below then draws nothing.
            if (rows.Count == 0) PaintText(g, empty, smallFont, DesktopAppearance.Muted, new Rectangle(10, 12, Width - 24, 65));
            int y = -scroll;
            foreach (var row in rows) {
                // Rows entirely above or below the viewport are skipped.
                if (y + row.Height > 0 && y < Height) PaintRow(g, row, y);
                y += row.Height;
            }
            // The thumb uses the accent color while it is being dragged.
            var thumb = Thumb; if (!thumb.IsEmpty) using (var path = RoundPanel.Outline(thumb, 2f)) using (var brush = new SolidBrush(dragging ? DesktopAppearance.Accent : DesktopAppearance.Muted)) g.FillPath(brush, path);
        }
        /// <summary>
        /// Draws a single line, centered vertically, with an ellipsis when trimmed; null is drawn
        /// as empty text.
        /// </summary>
        static void PaintText(Graphics g, string value, Font font, Color color, Rectangle bounds, bool right = false) {
            using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, Alignment = right ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center })
            using (var brush = new SolidBrush(color)) g.DrawString(value ?? "", font, brush, bounds, format);
        }
        void PaintRow(Graphics g, Row row, int top) {
            // x 38 is the text column to the right of the 26 px icon; textWidth never drops below
            // 40.
            int x = 38, textWidth = Math.Max(40, Width - x - 15);
            var complete = row.Status == "Complete";
            using (var path = RoundPanel.Outline(new RectangleF(0, top + 2, Width - 10, row.Height - 5), 7f))
            using (var brush = new SolidBrush(row.Id == hover ? DesktopAppearance.Raised : DesktopAppearance.Card))
            using (var pen = new Pen(DesktopAppearance.Line)) { g.FillPath(brush, path); g.DrawPath(pen, path); }
            // Error rows use their own accent color for the progress fill, percent and error text.
            var accent = row.Status == "Error" ? Color.FromArgb(216, 179, 111) : DesktopAppearance.Accent;
            using (var icon = RoundPanel.Outline(new RectangleF(3, top + 10, 26, 26), 7f))
            using (var back = new SolidBrush(DesktopAppearance.Raised)) g.FillPath(back, icon);
            using (var pen = new Pen(accent, 1.2f)) {
                var mediaNames = new[] { ".mov", ".mp4", ".mxf", ".mkv", ".webm" };
                // Listed video extensions get a film glyph; every other file gets a document
                // glyph.
                bool video = mediaNames.Contains(Path.GetExtension(row.Name ?? "").ToLowerInvariant());
                if (video) { g.DrawRectangle(pen, x - 28, top + 16, 12, 9); g.DrawPolygon(pen, new Point[] { new Point(x - 24, top + 18), new Point(x - 20, top + 20), new Point(x - 24, top + 23) }); }
                else { g.DrawRectangle(pen, x - 26, top + 14, 8, 12); g.DrawLine(pen, x - 24, top + 19, x - 20, top + 19); g.DrawLine(pen, x - 24, top + 22, x - 20, top + 22); }
            }
            // The name is narrowed to make room for the right-hand buttons: 22 px for the chevron
            // only, 60 px when there is a solo box, and another 28 px when the row has a file id.
            PaintText(g, row.Name, nameFont, DesktopAppearance.Text, new Rectangle(x, top + 8, textWidth - (string.IsNullOrEmpty(row.SoloKey) ? 22 : 60) - (TransferSharing.FileId(row.Id) == "" ? 0 : 28), 21));
            // The share glyph is drawn only when a Share handler exists and the row has a file id,
            // which are the same conditions OnMouseDown checks for its share band.
            if (Share != null && TransferSharing.FileId(row.Id) != "") { using (var p = new Pen(DesktopAppearance.Accent, 1.4f)) { int sx = Width - 89, sy = top + 18; g.DrawEllipse(p, sx - 7, sy - 2, 5, 5); g.DrawEllipse(p, sx + 3, sy - 8, 5, 5); g.DrawEllipse(p, sx + 3, sy + 4, 5, 5); g.DrawLine(p, sx - 2, sy, sx + 3, sy - 5); g.DrawLine(p, sx - 2, sy + 1, sx + 3, sy + 6); } }
            if (!string.IsNullOrEmpty(row.SoloKey)) {
                // The box spans Width-72 to Width-47; its click band in OnMouseDown spans Width-72
                // to Width-43.
                var soloBox = new Rectangle(Width - 72, top + 7, 25, 23);
                bool soloOn = solo.Contains(row.SoloKey);
                using (var path = RoundPanel.Outline(soloBox, 5f))
                using (var brush = new SolidBrush(soloOn ? DesktopAppearance.Accent : DesktopAppearance.Card)) g.FillPath(brush, path);
                PaintText(g, "S", metricFont, soloOn ? Color.FromArgb(16, 24, 18) : DesktopAppearance.Muted, soloBox);
            }
            // The chevron points up when the row is expanded and down when it is collapsed.
            using (var pen = new Pen(DesktopAppearance.Muted, 1.2f)) { int cx = Width - 25, cy = top + 18; if (row.Expanded) g.DrawLines(pen, new[] { new Point(cx - 3, cy + 2), new Point(cx, cy - 1), new Point(cx + 3, cy + 2) }); else g.DrawLines(pen, new[] { new Point(cx - 3, cy - 1), new Point(cx, cy + 2), new Point(cx + 3, cy - 1) }); }
            // A 3 px progress track is drawn under the name, 3 px higher on slim rows.
            using (var path = RoundPanel.Outline(new RectangleF(x, top + (row.Slim ? 30 : 33), textWidth, 3), 1.5f))
            using (var brush = new SolidBrush(DesktopAppearance.Line)) g.FillPath(brush, path);
            // The percentage is clamped to 0..100 and the fill is at least 3 px wide. For example,
            // textWidth 200 at 45 % gives a 90 px fill. A percentage of 0 or no percentage draws
            // no fill.
            if (row.Percent.HasValue && row.Percent.Value > 0) using (var path = RoundPanel.Outline(new RectangleF(x, top + (row.Slim ? 30 : 33), Math.Max(3, (int)(textWidth * Math.Max(0, Math.Min(100, row.Percent.Value)) / 100.0)), 3), 1.5f))
            using (var brush = new SolidBrush(accent)) g.FillPath(brush, path);
            // Complete rows show a fixed text, rows with a known total show done and total sizes,
            // and all other rows show their status text.
            var left = complete ? "Ověřeno a uloženo" : row.Total > 0 ? FormatSize(row.Done) + " / " + FormatSize(row.Total) : StatusText(row);
            var right = row.Percent.HasValue ? row.Percent.Value + " %" : "";
            PaintText(g, left, metricFont, DesktopAppearance.Text, new Rectangle(x, top + (complete ? 34 : row.Slim ? 35 : 40), textWidth - 135, 18));
            PaintText(g, complete ? "100 %" : right, metricFont, accent, new Rectangle(x + textWidth - 43, top + (complete ? 34 : row.Slim ? 35 : 40), 43, 18), true);
            if (!complete) {
                // An active row shows a per-second rate when the rate is known or positive, and a
                // measuring placeholder otherwise; inactive rows show their status text.
                var rate = row.Status == "Active" && (row.RateKnown || row.Rate > 0) ? FormatSize(row.Rate) + "/s" : row.Status == "Active" ? "Měřím…" : StatusText(row);
                PaintText(g, rate, smallFont, row.Status == "Active" ? accent : DesktopAppearance.Muted, new Rectangle(x + textWidth - 133, top + (row.Slim ? 35 : 40), 83, 18), true);
                PaintText(g, string.IsNullOrEmpty(row.Phase) ? StatusText(row) : row.Phase, smallFont, DesktopAppearance.Muted, new Rectangle(x, top + (row.Slim ? 51 : 56), textWidth, 16));
            }
            if (row.Expanded) {
                // Details start right under the base height, matching the numbers used in
                // Row.Height.
                int y = top + (complete ? 52 : row.Slim ? 68 : 74);
                PaintText(g, row.Direction + " · " + row.Target, smallFont, DesktopAppearance.Muted, new Rectangle(x, y, textWidth, 18));
                PaintText(g, row.Updated, smallFont, DesktopAppearance.Muted, new Rectangle(x, y + 18, textWidth, 18));
                // An error, when present, replaces the diagnostic phase and is drawn in the accent
                // color.
                PaintText(g, string.IsNullOrEmpty(row.Error) ? row.Diagnostic : row.Error, smallFont, string.IsNullOrEmpty(row.Error) ? DesktopAppearance.Muted : accent, new Rectangle(x, y + 36, textWidth, 18));
            }
            // The focus outline is drawn only while the control itself has focus.
            if (Focused && row.Id == focused) using (var pen = new Pen(DesktopAppearance.Accent)) g.DrawRectangle(pen, 1, top + 1, Width - 11, row.Height - 3);
        }
        /// <summary>
        /// Any unrecognised status, including null, falls through to the queued text.
        /// </summary>
        static string StatusText(Row row) {
            if (row.Status == "Paused") return "Pozastaveno";
            if (row.Status == "Active") return "Probíhá";
            if (row.Status == "Error") return "Automaticky opakuji";
            if (row.Status == "Waiting") return "Čeká na opakování";
            return "Ve frontě";
        }
        /// <summary>
        /// Maps a client y to a row by the same height walk used in painting; returns null below
        /// the last row.
        /// </summary>
        Row At(int y) {
            int top = -scroll;
            foreach (var row in rows) { if (y >= top && y < top + row.Height) return row; top += row.Height; }
            return null;
        }
        /// <summary>
        /// A standard 120-unit wheel notch scrolls 60 px, and positive delta scrolls up.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ScrollTo(scroll - e.Delta * 60 / 120); }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus();
            var thumb = Thumb;
            // Clicks in the rightmost 11 px act on the scrollbar. Pressing the thumb starts a
            // captured drag; pressing above or below it pages by one control height.
            if (!thumb.IsEmpty && e.X >= Width - 11) {
                if (thumb.Contains(e.Location)) { dragging = true; dragY = e.Y; dragOffset = scroll; Capture = true; }
                else ScrollTo(scroll + (e.Y < thumb.Top ? -Height : Height));
                return;
            }
            // The row is focused first, then the right-edge bands are checked from left to right:
            // share at Width-102..Width-73, solo at Width-72..Width-43, chevron from Width-42.
            Row row = At(e.Y); if (row == null) return; focused = row.Id;
            if (e.X >= Width - 102 && e.X < Width - 73 && Share != null && TransferSharing.FileId(row.Id) != "") { Share(row.Id); return; }
            if (e.X >= Width - 72 && e.X < Width - 43 && !string.IsNullOrEmpty(row.SoloKey)) { InvokeSolo(row.Id); Invalidate(); return; }
            if (e.X >= Width - 42) ToggleDetails(row.Id);
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // Converts thumb movement into scroll by the ratio of scroll range to thumb travel.
            // With content 400, Height 200 and a 100 px thumb, travel is 96, so a 48 px drag moves
            // scroll by 100.
            if (dragging) { ScrollTo(dragOffset + (e.Y - dragY) * Math.Max(1, contentHeight - Height) / Math.Max(1, Height - Thumb.Height - 4)); return; }
            // The hand cursor covers the whole solo and chevron area of any row.
            Row row = At(e.Y); var h = row == null ? "" : row.Id; Cursor = row != null && e.X >= Width - 72 ? Cursors.Hand : Cursors.Default;
            // The tooltip is rebuilt only when the hovered row changes, so it shows that row as it
            // was at that moment.
            if (h != hover) { hover = h; Invalidate(); tips.SetToolTip(this, row == null ? "" : (TransferSharing.FileId(row.Id) == "" ? "" : "Sdílet odkaz: ikonka propojení / Ctrl+L\n") + (string.IsNullOrEmpty(row.SoloKey) ? "" : "S: Solo - pouze vybrane prenosy\n") + row.Name + "\n" + row.Direction + " · " + row.Target + "\n" + row.Phase); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover != "") { hover = ""; tips.SetToolTip(this, ""); Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
        /// <summary>
        /// Claiming these keys sends them to OnKeyDown instead of dialog focus navigation.
        /// </summary>
        protected override bool IsInputKey(Keys key) { return key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End || key == Keys.Left || key == Keys.Right || base.IsInputKey(key); }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e); if (rows.Count == 0) return;
            // With no focused row, keys act on the first row.
            int index = Math.Max(0, rows.FindIndex(r => r.Id == focused));
            if (e.KeyCode == Keys.Down) index = Math.Min(rows.Count - 1, index + 1);
            else if (e.KeyCode == Keys.Up) index = Math.Max(0, index - 1);
            else if (e.KeyCode == Keys.Home) index = 0;
            else if (e.KeyCode == Keys.End) index = rows.Count - 1;
            else {
                // Ctrl+L shares, S toggles solo, and Enter or Space toggles details. Right only
                // expands a collapsed row, and Left only collapses an expanded one.
                if (e.KeyCode == Keys.L && e.Control && Share != null && TransferSharing.FileId(rows[index].Id) != "") { Share(rows[index].Id); e.Handled = true; return; }
                if (e.KeyCode == Keys.S) { InvokeSolo(rows[index].Id); e.Handled = true; return; }
                // Details are toggled before FocusItem so that scrolling uses the row's new
                // height.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space || (e.KeyCode == Keys.Right && !rows[index].Expanded) || (e.KeyCode == Keys.Left && rows[index].Expanded)) { ToggleDetails(rows[index].Id); FocusItem(rows[index].Id); e.Handled = true; }
                return;
            }
            FocusItem(rows[index].Id); e.Handled = true;
        }
        /// <summary>
        /// Gaining focus with no focused row selects the first row.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); if (string.IsNullOrEmpty(focused) && rows.Count > 0) focused = rows[0].Id; Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override AccessibleObject CreateAccessibilityInstance() { return new ListAccessible(this); }
        /// <summary>
        /// Exposes one accessible child per displayed row; a new wrapper is created on every
        /// GetChild call.
        /// </summary>
        sealed class ListAccessible : ControlAccessibleObject {
            readonly TrayTransferList list; public ListAccessible(TrayTransferList control) : base(control) { list = control; }
            public override int GetChildCount() { return list.rows.Count; }
            public override AccessibleObject GetChild(int index) { return index < 0 || index >= list.rows.Count ? null : new RowAccessible(list, list.rows[index]); }
        }
        sealed class RowAccessible : AccessibleObject {
            readonly TrayTransferList list; readonly Row row; public RowAccessible(TrayTransferList control, Row value) { list = control; row = value; }
            public override AccessibleObject Parent { get { return list.AccessibilityObject; } }
            public override AccessibleRole Role { get { return AccessibleRole.ListItem; } }
            public override string Name { get { return row.Name + ", " + (row.Percent.HasValue ? row.Percent.Value + " procent, " : "") + row.Phase; } set { } }
            /// <summary>
            /// The solo button, when present, comes first, and the share button comes after it
            /// under the same conditions used for painting.
            /// </summary>
            public override int GetChildCount() { return (string.IsNullOrEmpty(row.SoloKey) ? 0 : 1) + (list.Share == null || TransferSharing.FileId(row.Id) == "" ? 0 : 1); }
            /// <summary>
            /// Share is index 1 when a solo button exists and index 0 otherwise; any other index
            /// returns null.
            /// </summary>
            public override AccessibleObject GetChild(int index) { if (index == 0 && !string.IsNullOrEmpty(row.SoloKey)) return new SoloAccessible(list, row); if (index != (string.IsNullOrEmpty(row.SoloKey) ? 0 : 1) || list.Share == null || TransferSharing.FileId(row.Id) == "") return null; return new ShareAccessible(list, row); }
            public override string DefaultAction { get { return row.Expanded ? "Sbalit podrobnosti" : "Rozbalit podrobnosti"; } }
            public override AccessibleStates State { get { return AccessibleStates.Selectable | AccessibleStates.Focusable | (row.Expanded ? AccessibleStates.Expanded : AccessibleStates.Collapsed) | (list.Focused && list.focused == row.Id ? AccessibleStates.Focused : AccessibleStates.None); } }
            /// <summary>
            /// Gives the on-screen rectangle of the row's visible part by repeating the height walk
            /// from -scroll.
            /// </summary>
            public override Rectangle Bounds { get { int y = -list.scroll; foreach (var item in list.rows) { if (item == row) break; y += item.Height; } return list.RectangleToScreen(Rectangle.Intersect(list.ClientRectangle, new Rectangle(0, y, list.Width - 9, row.Height))); } }
            /// <summary>
            /// Focuses the row before toggling, so any scroll FocusItem applies uses the row's
            /// height before the toggle.
            /// </summary>
            public override void DoDefaultAction() { list.FocusItem(row.Id); list.ToggleDetails(row.Id); }
        }
        sealed class ShareAccessible : AccessibleObject {
            readonly TrayTransferList list; readonly Row row; public ShareAccessible(TrayTransferList control, Row value) { list = control; row = value; }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override string Name { get { return "Sdílet odkaz: " + row.Name; } set { } }
            public override string DefaultAction { get { return "Vytvořit sdílený odkaz"; } }
            public override void DoDefaultAction() { if (list.Share != null) list.Share(row.Id); }
        }
        sealed class SoloAccessible : AccessibleObject {
            readonly TrayTransferList list; readonly Row row; public SoloAccessible(TrayTransferList control, Row value) { list = control; row = value; }
            public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
            public override string Name { get { return "Solo: " + row.Name; } set { } }
            /// <summary>
            /// The action text and the Pressed state both read the row's SoloKey from the shared
            /// solo set.
            /// </summary>
            public override string DefaultAction { get { return list.solo.Contains(row.SoloKey) ? "Vypnout Solo" : "Zapnout Solo"; } }
            public override AccessibleStates State { get { return (list.solo.Contains(row.SoloKey) ? AccessibleStates.Pressed : AccessibleStates.None) | AccessibleStates.Focusable; } }
            public override void DoDefaultAction() { list.InvokeSolo(row.Id); }
        }
        /// <summary>
        /// The tooltip and the three fonts belong to this control and are released with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { tips.Dispose(); nameFont.Dispose(); smallFont.Dispose(); metricFont.Dispose(); } base.Dispose(disposing); }
    }
}
