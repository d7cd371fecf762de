/*
 * Lets a page's marks be edited in place and drawn with their saved styling. A text box is laid
 * over a text, callout or dimension mark, PlaceEditor keeps it in place at each zoom, and
 * FinishEdit writes the text back, resizes callout boxes and reports the change. Saved state
 * arrives as JSON: Load4 reads the lock, layers and layer pictures, and SetCmp4 reads another
 * revision's picture and change boxes. UseTool4 stores a palette tool, and Stamp4 later copies its
 * line style, hatch, fill and subject onto new marks. While drawing, Style4 prepares a one-shot
 * dash and the hatch, LsPen4 puts the dash on the next pen, and After4 adds symbols along the
 * line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace DesktopWin {
    sealed partial class NativePdfCanvas : Control {
        // Opens a text box over the mark so its text can be typed on the page.
        void StartEdit(NativePdfMark m, bool isNew) {
            // Any open edit is closed and kept first, so only one text box is ever on the canvas.
            FinishEdit(true);
            // With no size on the mark, plain text edits at 14 and callouts and dimensions at 12;
            // PlaceEditor multiplies this by the zoom.
            double fs = m.Fs > 0 ? m.Fs : m.K == "text" ? 14 : 12;
            int weight = m.K == "callbox" ? 500 : 700;
            // Stored newlines become CRLF so the box shows the line breaks. Only callouts wrap,
            // because the callout box fixes their width.
            var tb = new TextBox {
                Multiline = m.K != "dim",
                AcceptsReturn = m.K != "dim",
                BorderStyle = m.K == "dim" ? BorderStyle.FixedSingle : BorderStyle.None,
                Text = (m.Text ?? "").Replace("\n", "\r\n"),
                ForeColor = Col(m.Color ?? "#E53935"),
                BackColor = System.Drawing.Color.White,
                WordWrap = m.K == "callbox",
                ScrollBars = ScrollBars.None
            };
            // Dimension boxes use a fixed colour and a 14-point font scaled only by screen DPI,
            // and PlaceEditor never resizes this font.
            if (m.K == "dim") {
                tb.TextAlign = HorizontalAlignment.Center;
                tb.PlaceholderText = "the length";
                tb.ForeColor = System.Drawing.Color.FromArgb(22, 32, 26);
                tb.Font = NativePdfFonts.Font(600, 14 * this.ScreenDpi() / 96d);
            }
            // The text held before editing is kept so FinishEdit can skip edits that changed
            // nothing.
            editing = (m, isNew, m.Text, tb);
            editFs = fs;
            editWeight = weight;
            Controls.Add(tb);
            // PlaceEditor reads editFs and editWeight, so both must be set before it runs.
            PlaceEditor();
            tb.Focus();
            tb.SelectAll();
            tb.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) {
                    e.SuppressKeyPress = true;
                    FinishEdit(false);
                    Focus();
                    return;
                }
                // Enter alone finishes a dimension. In text and callouts a plain Enter adds a
                // line, and only Ctrl+Enter finishes.
                if (e.KeyCode == Keys.Enter && (e.Control || m.K == "dim")) {
                    e.SuppressKeyPress = true;
                    FinishEdit(true);
                    Focus();
                }
            };
            // Each change re-places the box, so it grows with the typed text and the number of
            // lines.
            tb.TextChanged += (s, e) => PlaceEditor();
            // The check waits until focus has settled. It finishes only if this same box is still
            // being edited and lacks focus, so a late event cannot close a newer edit.
            tb.LostFocus += (s, e) => BeginInvoke(new Action(() => {
                if (editing.HasValue && editing.Value.Item4 == tb && !tb.Focused) FinishEdit(true);
            }));
            Say?.Invoke(m.K == "dim" ? "Type the dimension's own text (blank shows the length); Enter keeps it, Esc leaves it." : "Type on the sheet: Enter for a new line, Ctrl+Enter or click away to finish, Esc to leave it as it was.");
            Invalidate();
        }
        public void BeginEditSel() {
            if (Sel != null && (Sel.K == "text" || Sel.K == "callbox" || Sel.K == "dim")) StartEdit(Sel, false);
        }
        // Keeps the text box over its mark at the current zoom.
        void PlaceEditor() {
            if (!editing.HasValue) return;
            var (m, _, _, tb) = editing.Value;
            // The size follows the zoom but never drops below 6. For example, 12 at zoom 0.25
            // gives 6, not 3.
            float size = (float)Math.Max(6, editFs * z);
            Rectangle r;
            // The font is rebuilt only when the size moves by more than 0.01. The old font is
            // disposed unless it is the control's own Font.
            if (m.K != "dim" && Math.Abs(tb.Font.Size - size) > 0.01) {
                var old = tb.Font;
                tb.Font = NativePdfFonts.Font(editWeight, size);
                if (!ReferenceEquals(old, Font)) old.Dispose();
            }
            if (m.K == "callbox") {
                // The callout editor sits inside the box, inset by 4 page units. Its height is the
                // larger of the inner box height and the lines typed; three lines of a 20-pixel
                // font need 64.
                double[] b = CallB(m);
                PointF at = Scr(new[] { b[0] + 4, b[1] + 4 });
                double w = Math.Max(40, (b[2] - b[0] - 8) * z);
                // The line index at the end of the text, plus one, is the line count; it is at
                // least 1.
                int lines = Math.Max(1, tb.GetLineFromCharIndex(Math.Max(0, tb.TextLength)) + 1);
                r = new Rectangle((int)at.X, (int)at.Y, (int)w, (int)Math.Max((b[3] - b[1] - 8) * z, lines * tb.Font.Height + 4));
            } else if (m.K == "dim") {
                // The box is 140 pixels wide, centred on the midpoint of the two end points and
                // raised 30 pixels above it.
                PointF mid = Scr(new[] { (m.Pts[0][0] + m.Pts[1][0]) / 2, (m.Pts[0][1] + m.Pts[1][1]) / 2 });
                r = new Rectangle((int)mid.X - 70, (int)mid.Y - 30, 140, tb.PreferredHeight);
            } else {
                PointF at = Scr(m.Pts[0]);
                // Two extra spaces, or a placeholder phrase when the box is empty, keep the box
                // ahead of the caret. The box is lifted 0.8 font heights above the anchor point.
                Size sz = TextRenderer.MeasureText(tb.Text.Length > 0 ? tb.Text + "  " : "Type here  ", tb.Font);
                r = new Rectangle((int)at.X, (int)(at.Y - tb.Font.GetHeight() * 0.8), Math.Max(60, sz.Width + 8), Math.Max(tb.Font.Height + 4, sz.Height + 4));
            }
            // Bounds are set only when they differ.
            if (tb.Bounds != r) tb.Bounds = r;
        }
        // Closes the text box; keep stores the typed text on the mark.
        public void FinishEdit(bool keep) {
            if (!editing.HasValue) return;
            var (m, isNew, was, tb) = editing.Value;
            // The tuple is cleared before the box is removed, so any call made meanwhile returns
            // at once.
            editing = null;
            string text = tb.Text.Replace("\r\n", "\n");
            // Trailing whitespace is cut for text and callouts. Dimension text is trimmed later,
            // when it is stored.
            if (m.K != "dim") text = text.TrimEnd();
            Controls.Remove(tb);
            tb.Dispose();
            if (keep) {
                if (isNew) {
                    // A new mark left blank is never added to the sheet.
                    if (text.Trim().Length > 0) {
                        m.Text = text;
                        if (m.K == "callbox" && calloutAt != null) {
                            // Width is MaxLine's value times 12 times 0.58, plus 10, clamped to
                            // 60..240. A value of 20 gives 149.2. CallBox then places the box from
                            // the anchor and calloutAt.
                            double w = Math.Max(60, Math.Min(240, NativePdfMeasure.MaxLine(text) * 12 * 0.58 + 10));
                            double[] b = NativePdfMeasure.CallBox(m.Pts[0][0], m.Pts[0][1], calloutAt[0], calloutAt[1], NativePdfMeasure.MaxLine(text), Wrap(text, w - 8, 12).Count, 12);
                            // The points become the anchor, then CallBox's first pair, then its
                            // second pair.
                            m.Pts = new List<double[]> { m.Pts[0], new[] { b[0], b[1] }, new[] { b[2], b[3] } };
                        }
                        // The mark is added only after its text and box are final.
                        Add(m);
                    }
                } else if ((was ?? "") != text) {
                    // Clearing an existing text or callout is ignored and keeps the old text. A
                    // dimension can be cleared, and a blank value is stored as null.
                    if (m.K == "dim" || text.Length > 0) {
                        Push();
                        m.Text = m.K == "dim" ? (text.Trim().Length > 0 ? text.Trim() : null) : text;
                        // An edited callout grows downward when its wrapped text needs more height
                        // than the box has. The 0.5 margin absorbs rounding, and a box that is too
                        // tall is never shrunk.
                        if (m.K == "callbox") {
                            double[] b = CallB(m);
                            double fs = m.Fs > 0 ? m.Fs : 12;
                            double need = NativePdfEdit.CallNeed(Wrap(text, b[2] - b[0] - 8, fs).Count, fs);
                            if (b[3] - b[1] < need - 0.5)
                                m.Pts = new List<double[]> { m.Pts[0], new[] { b[0], b[1] }, new[] { b[2], b[1] + need } };
                        }
                        Changed?.Invoke();
                    }
                }
            }
            // calloutAt is cleared on every finish, kept or not, so a later callout cannot reuse
            // it.
            calloutAt = null;
            Invalidate();
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                settle.Dispose();
                low?.Dispose(); sharp?.Dispose(); overlay?.Dispose();
                cmp4?.Dispose(); cmp4 = null;
                foreach (var pic in lpics4) pic.png?.Dispose();
                lpics4.Clear();
                // The images are nulled after disposal so nothing later reaches a disposed bitmap.
                low = sharp = overlay = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the string value, or the node's JSON text when the node holds another type; a
        /// null node gives null.
        /// </summary>
        static string S4(JsonNode n) {
            try { return n?.GetValue<string>(); } catch { return n?.ToString(); }
        }
        /// <summary>
        /// Gives d when the node is missing or is not a number, such as a string.
        /// </summary>
        static double D4(JsonNode n, double d) {
            try { return n == null ? d : n.GetValue<double>(); } catch { return d; }
        }
        // Reads the lock, the layer list and the layer pictures saved with the page.
        void Load4(JsonNode o) {
            Req4 = o;
            try {
                // The page is locked only when locked4 is a boolean true; a missing or non-boolean
                // value leaves it unlocked.
                Locked4 = o?["locked4"] is JsonValue lv && lv.TryGetValue(out bool lk) && lk;
            } catch { }
            if (o?["layers4"] is JsonObject l4) {
                if (l4["list"] is JsonArray list) {
                    // Unnamed layers are skipped. A missing or non-boolean "on" means visible.
                    foreach (var n in list) {
                        string name = S4(n?["n"]);
                        if (string.IsNullOrEmpty(name)) continue;
                        bool on = true;
                        if (n["on"] is JsonValue ov && ov.TryGetValue(out bool ob)) on = ob;
                        Layers4.Add(new NativePdfLayer4 { N = name, On = on });
                    }
                }
                if (l4["pics"] is JsonArray pics) {
                    foreach (var k in pics) {
                        try {
                            // Each base64 PNG is copied into a new Bitmap so it outlives the
                            // stream. A missing width or height falls back to Wv or Hv, and a
                            // picture that fails to decode is skipped.
                            using (var ms = new MemoryStream(Convert.FromBase64String(S4(k["png"]) ?? "")))
                            using (var img = Image.FromStream(ms))
                                lpics4.Add((S4(k["n"]), new Bitmap(img), D4(k["w"], Wv), D4(k["h"], Hv)));
                        } catch { }
                    }
                }
            }
        }
        /// <summary>
        /// An empty or unmatched layer name gives null, so such a mark is never hidden or locked by
        /// a layer. When names repeat, the first layer wins.
        /// </summary>
        NativePdfLayer4 LayerOf4(string n) => string.IsNullOrEmpty(n) ? null : Layers4.FirstOrDefault(l => l.N == n);
        bool Gone4(NativePdfMark m) {
            var l = LayerOf4(m.Ml);
            return l != null && !l.On;
        }
        bool Shut4(NativePdfMark m) {
            // A locked page locks every mark, whatever its layer.
            if (Locked4) return true;
            var l = LayerOf4(m.Ml);
            return l != null && l.Lk;
        }
        /// <summary>
        /// A locked page never counts as dirty.
        /// </summary>
        public bool Dirty4() =>
            !Locked4 && (layersChanged4 || ChestAdd4.Count > 0 || Marks.Any(m => m.Id != null && Orig.TryGetValue(m.Id, out var o) && o.Status != m.Status) || z4.Count > 0);

        // Draws the saved pictures whose layer is not hidden.
        void DrawPics4(Graphics g) {
            foreach (var pic in lpics4) {
                var l = LayerOf4(pic.n);
                if (l != null && !l.On) continue;
                // Each picture is stretched from the origin to its saved size, so bicubic sampling
                // is used. The pixel offset is reset after each draw.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(pic.png, new RectangleF(0, 0, (float)pic.w, (float)pic.h));
                g.PixelOffsetMode = PixelOffsetMode.Default;
            }
        }
        // Draws the other version's image with its numbered change boxes.
        void DrawCmp4(Graphics g) {
            if (!CmpOn4 || cmp4 == null) return;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(cmp4, new RectangleF(0, 0, (float)cmpW4, (float)cmpH4));
            g.PixelOffsetMode = PixelOffsetMode.Default;
            // Each box gets a dashed red outline and its number, counted from 1, near its top-left
            // corner; pen and text sizes are scaled by Px.
            using (var p = new Pen(ColorTranslator.FromHtml("#E53935"), 2 * Px) { DashPattern = new float[] { 3, 2 } })
            for (int i = 0; i < CmpBoxes4.Count; i++) {
                var b = CmpBoxes4[i];
                g.DrawRectangle(p, (float)b[0], (float)b[1], (float)(b[2] - b[0]), (float)(b[3] - b[1]));
                Words(g, (i + 1).ToString(CultureInfo.InvariantCulture), (float)b[0] + 2 * Px, (float)b[1] + 13 * Px, 12 * Px, ColorTranslator.FromHtml("#E53935"), 800, true);
            }
        }
        // Loads the other version's image and change boxes for comparison.
        public void SetCmp4(System.Text.Json.Nodes.JsonNode r) {
            // Old comparison state is always cleared first, so a null input or a missing png just
            // turns comparison off.
            cmp4?.Dispose(); cmp4 = null;
            CmpBoxes4.Clear(); CmpAt4 = -1; CmpOn4 = false;
            if (r == null || r["png"] == null) { Invalidate(); return; }
            try {
                // A bad image leaves cmp4 null, and so comparison stays off at the end, though the
                // size, label and boxes are still read.
                using (var ms = new MemoryStream(Convert.FromBase64String(S4(r["png"])))) using (var img = Image.FromStream(ms)) cmp4 = new Bitmap(img);
            } catch { cmp4 = null; }
            cmpW4 = D4(r["w"], Wv); cmpH4 = D4(r["h"], Hv);
            // The !(x > 0) test also catches NaN, so zero, negative or NaN sizes fall back to Wv
            // and Hv.
            if (!(cmpW4 > 0)) cmpW4 = Wv; if (!(cmpH4 > 0)) cmpH4 = Hv;
            CmpLabel4 = S4(r["label"]) ?? "";
            var bx = r["boxes"] as JsonArray;
            // Arrays with fewer than four items are skipped. Extra items are ignored, and
            // non-numbers read as 0.
            if (bx != null) foreach (var n in bx) if (n is JsonArray a && a.Count >= 4) CmpBoxes4.Add(new double[] { D4(a[0], 0), D4(a[1], 0), D4(a[2], 0), D4(a[3], 0) });
            CmpOn4 = cmp4 != null; Invalidate();
        }
        public void CmpNext4() {
            if (CmpBoxes4.Count == 0) return;
            // CmpAt4 starts at -1, so the first call shows box 0. With 3 boxes the calls go 0, 1,
            // 2, 0.
            CmpAt4 = (CmpAt4 + 1) % CmpBoxes4.Count;
            if (Page != sheetPage) GoTo(sheetPage);
            Show(CmpBoxes4[CmpAt4]);
        }

        void Style4(Graphics g, NativePdfMark m) {
            // the dash the line style asks for only applies to the very next line drawn
            lsDash4 = null; lsFirst4 = false;
            if (m.Ls != null) {
                try {
                    var lsj = JsonNode.Parse(m.Ls);
                    if (lsj is JsonObject lso && lso["dash"] is JsonArray da && da.Count > 0) {
                        // Non-numeric dash entries count as 1, and DashOf gets the line width, or
                        // 2 when it is unset.
                        lsDash4 = NativePdfPanels.DashOf(da.Select(x => D4(x, 1)).ToArray(), m.W > 0 ? m.W : 2);
                        lsFirst4 = true;
                    }
                } catch { }
            }
            if (m.Hatch != null) DrawHatch4(g, m);
        }
        // Applies the pending dash to the pen once, scaled by the pen's width.
        void LsPen4(Pen pen, double w) {
            if (!lsFirst4 || lsDash4 == null) return;
            // The flag drops first, so every later pen for the same mark stays solid.
            lsFirst4 = false;
            double pw = Math.Max(1e-6, pen.Width);
            // A pen's dash lengths are multiples of its width, so each length is divided by the
            // width; a dash of 6 with width 2 becomes 3. The floors avoid division by zero and
            // zero-length dashes.
            pen.DashPattern = lsDash4.Select(v => (float)Math.Max(0.001, v / pw)).ToArray();
        }
        // Draws the symbols the line style asks for along the mark's line.
        void After4(Graphics g, NativePdfMark m) {
            // The pending dash is cancelled even if no pen took it, so it cannot pass to the next
            // mark.
            lsFirst4 = false;
            if (m.Ls == null) return;
            JsonNode lsj;
            try { lsj = JsonNode.Parse(m.Ls); } catch { return; }
            string sym = S4(lsj?["sym"]);
            if (string.IsNullOrEmpty(sym) || m.Pts.Count < 2) return;
            Color col = Col(m.Color ?? "#000000");
            double w = m.W > 0 ? m.W : 2;
            // Area, polygon and perimeter marks count as closed. Symbols are spaced every 40 units
            // unless "every" says otherwise.
            bool closed = m.K == "area" || m.K == "polygon" || m.K == "perim";
            foreach (var sp in NativePdfPanels.LineSyms(m.P, closed, D4(lsj["every"], 40))) {
                double x = sp[0], y = sp[1];
                // Crosses and circles have a half-size of 3 plus the width, so width 2 gives a
                // shape 10 units across.
                if (sym == "x") { // a cross: two lines
                    using (var p = new Pen(col, (float)(w * 0.8)))
                    { g.DrawLine(p, (float)(x - 3 - w), (float)(y - 3 - w), (float)(x + 3 + w), (float)(y + 3 + w)); g.DrawLine(p, (float)(x - 3 - w), (float)(y + 3 + w), (float)(x + 3 + w), (float)(y - 3 - w)); }
                    continue;
                }
                if (sym == "o") { // a circle
                    using (var b = new SolidBrush(Col("#FFFFFF")))
                    using (var p = new Pen(col, (float)(w * 0.8)))
                    { double r = 3 + w; g.FillEllipse(b, (float)(x - r), (float)(y - r), (float)(2 * r), (float)(2 * r)); g.DrawEllipse(p, (float)(x - r), (float)(y - r), (float)(2 * r), (float)(2 * r)); }
                    continue;
                }
                double ang = sp[2]; if (ang > 90 || ang < -90) ang += 180; // text upright on the page whatever the angle
                var st = g.Save();
                g.TranslateTransform((float)x, (float)y); g.RotateTransform((float)ang);
                // Any other symbol shows its first two characters on a white patch, turned to the
                // line's angle, in a font of size 10 plus twice the width.
                using (var bg = new SolidBrush(Col("#FFFFFF"))) g.FillRectangle(bg, (float)(-5 - w * 2), (float)(-6 - w), (float)(10 + w * 4), (float)(12 + w * 2));
                string lb = sym.Length > 2 ? sym.Substring(0, 2) : sym;
                double fps = 10 + w * 2;
                using (var f = NativePdfFonts.Font(700, fps)) {
                    var sz = g.MeasureString(lb, f, PointF.Empty, StringFormat.GenericTypographic);
                    using (var b = new SolidBrush(col)) g.DrawString(lb, f, b, (float)(-sz.Width / 2), (float)(4 + w / 2 - fps * 0.93), StringFormat.GenericTypographic);
                }
                g.Restore(st);
            }
        }
        // The closed outline of a mark that can be hatched, or null.
        static GraphicsPath Outline4(NativePdfMark m) {
            var p = m.Pts;
            if (p.Count < 2) return null;
            var path = new GraphicsPath();
            // These kinds use the box between the first two points, in either order; a cloud is
            // hatched as its plain rectangle.
            if (m.K == "rect" || m.K == "cloud" || m.K == "ellipse") {
                float x = (float)Math.Min(p[0][0], p[1][0]);
                float y = (float)Math.Min(p[0][1], p[1][1]);
                float w = (float)Math.Abs(p[1][0] - p[0][0]);
                float h = (float)Math.Abs(p[1][1] - p[0][1]);
                if (m.K == "ellipse") path.AddEllipse(x, y, w, h);
                else path.AddRectangle(new RectangleF(x, y, w, h));
                return path;
            }
            // Area kinds need at least three points. Otherwise the unused path is freed, null is
            // returned, and the caller draws no hatch.
            if ((m.K == "area" || m.K == "polygon" || m.K == "perim") && p.Count > 2) {
                path.AddPolygon(Pts(p));
                return path;
            }
            path.Dispose();
            return null;
        }
        // Fills the mark's outline with its hatch pattern, tile by tile.
        void DrawHatch4(Graphics g, NativePdfMark m) {
            JsonNode h;
            try { h = JsonNode.Parse(m.Hatch); } catch { return; }
            using (var path = Outline4(m)) {
                if (path == null) return;
                RectangleF bb = path.GetBounds();
                string pat = S4(h?["p"]) ?? "Diagonal";
                double sc = NativePdfPanels.HatchScale(D4(h?["sc"], 1));
                double ang = D4(h?["ang"], 0);
                Color col = Col(S4(h?["col"]) ?? m.Color ?? "#000000");
                // The loops below use rg[0]..rg[1] and rg[2]..rg[3] as tile index ranges and rg[4]
                // as the tile step.
                double[] rg = NativePdfPanels.HatchRange(sc, ang, bb.Left, bb.Top, bb.Right, bb.Bottom);
                double step = rg[4];
                // Over 60000 tiles draws no hatch at all. Ranges 0..299 and 0..199 give exactly
                // 60000 and still draw.
                if ((rg[1] - rg[0] + 1) * (rg[3] - rg[2] + 1) > 60000) return;
                double[][] tile = HatchTile4(pat);
                var st = g.Save();
                // The clip is set before the rotation, so the rotated tiles stay inside the mark's
                // unrotated outline.
                g.SetClip(path, CombineMode.Intersect);
                g.RotateTransform((float)ang);
                // The width works out to 0.6 plus 0.2 times sc, so it is 0.8 at sc 1.
                using (var pen = new Pen(col, (float)((0.6 / sc + 0.2) * sc)))
                using (var br = new SolidBrush(col)) {
                    for (double i = rg[0]; i <= rg[1]; i++) {
                        for (double j = rg[2]; j <= rg[3]; j++) {
                            double ox = i * step, oy = j * step;
                            foreach (var t in tile) {
                                if (t.Length == 4) {
                                    g.DrawLine(pen, (float)(ox + t[0] * sc), (float)(oy + t[1] * sc), (float)(ox + t[2] * sc), (float)(oy + t[3] * sc));
                                } else {
                                    double r = t[2] * sc;
                                    g.FillEllipse(br, (float)(ox + t[0] * sc - r), (float)(oy + t[1] * sc - r), (float)(2 * r), (float)(2 * r));
                                }
                            }
                        }
                    }
                }
                // Restore undoes both the clip and the rotation.
                g.Restore(st);
            }
        }
        // One 8x8 tile of a pattern: four numbers are a line, three a dot (x, y, radius).
        static double[][] HatchTile4(string p) {
            switch (p) {
                case "Cross-hatch": return new[] { new double[] { 0, 0, 8, 8 }, new double[] { 0, 8, 8, 0 } };
                case "Horizontal": return new[] { new double[] { 0, 4, 8, 4 } };
                case "Vertical": return new[] { new double[] { 4, 0, 4, 8 } };
                case "Grid": return new[] { new double[] { 0, 4, 8, 4 }, new double[] { 4, 0, 4, 8 } };
                case "Brick": return new[] { new double[] { 0, 0, 8, 0 }, new double[] { 0, 4, 8, 4 }, new double[] { 0, 0, 0, 4 }, new double[] { 4, 4, 4, 8 } };
                case "Dots": return new[] { new double[] { 4, 4, 1 } };
                case "Concrete": return new[] { new double[] { 2, 2, 0.7 }, new double[] { 6, 5, 0.5 }, new double[] { 4, 7, 5.5, 5 }, new double[] { 5.5, 5, 6.5, 7 }, new double[] { 6.5, 7, 4, 7 } };
                case "Earth": return new[] { new double[] { 0, 2, 8, 2 }, new double[] { 0, 5, 4, 5 } };
                case "Insulation": return new[] { new double[] { 0, 4, 2, 0 }, new double[] { 2, 0, 4, 8 }, new double[] { 4, 8, 6, 0 }, new double[] { 6, 0, 8, 4 } };
                case "Steel": return new[] { new double[] { 0, 0, 8, 8 }, new double[] { 0, 4, 4, 8 }, new double[] { 4, 0, 8, 4 } };
                // Unknown names, including "Diagonal", get a single diagonal line.
                default: return new[] { new double[] { 0, 0, 8, 8 } };
            }
        }
        // Picks up a tool from the tool box with its colour, width and stamp text.
        public bool UseTool4(JsonObject c) {
            string k = S4(c?["k"]);
            // An unknown kind changes nothing and returns false.
            if (k == null || !NativePdfMarkKinds.Contains(k)) return false;
            ChestId4 = S4(c["id"]);
            ChestTool4 = c;
            string col = S4(c["color"]);
            // Colour, width and stamp text change only when given as non-empty or positive values.
            if (!string.IsNullOrEmpty(col)) Color = col;
            double w = D4(c["w"], 0);
            if (w > 0) LineW = w;
            if (k == "stamp") {
                string t = S4(c["text"]);
                if (t != null && t.Length > 0) StampText = t;
            }
            SetTool(k);
            // The tool's id and object are assigned again after SetTool, so they hold this tool
            // whatever SetTool did to them.
            ChestId4 = S4(c["id"]);
            ChestTool4 = c;
            ToolChanged?.Invoke();
            return true;
        }
        // Gives a newly drawn mark the line style, hatch, fill and subject of the tool it was drawn with.
        void Stamp4(NativePdfMark m) {
            // Only fresh marks are styled; marks with a Src or an Id are left as they are.
            if (ChestTool4 == null || m.Src != null || m.Id != null) return;
            // Once the current tool differs from the stored tool's kind, the stored tool is
            // dropped, so later marks get none of its style.
            if (Tool != S4(ChestTool4["k"])) {
                ChestTool4 = null;
                ChestId4 = null;
                return;
            }
            m.Chest = ChestId4;
            // A line style applies to every kind, but a hatch applies only to the kinds Outline4
            // can outline.
            if (ChestTool4["ls1570"] is JsonObject ls) m.Ls = ls.ToJsonString();
            if (ChestTool4["hatch1570"] is JsonObject hatch && (m.K == "rect" || m.K == "ellipse" || m.K == "cloud" || m.K == "area" || m.K == "polygon" || m.K == "perim"))
                m.Hatch = hatch.ToJsonString();
            string fill = S4(ChestTool4["fill"]);
            // A fill of "none" is skipped. The opacity is 0.25 when fillOp is missing or not a
            // number.
            if (fill != null && fill != "none" && (m.K == "rect" || m.K == "ellipse" || m.K == "cloud" || m.K == "polygon" || m.K == "callbox")) {
                m.Fill = fill;
                m.FillOp = ChestTool4["fillOp"] == null ? 0.25 : D4(ChestTool4["fillOp"], 0.25);
            }
            string subject = S4(ChestTool4["subject"]);
            if (subject != null && subject.Length > 0) m.Subject = subject;
        }
    }
}
