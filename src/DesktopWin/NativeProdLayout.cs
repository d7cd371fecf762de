/*
 * Computes layout geometry for a production list, with every size multiplied by the scale k, so
 * callers pass the same k throughout. Filter yields row indices, which Board takes as ix to stack
 * cards into lanes. ColWidths and Panels size the table and the grouped panels. DropIndex, PlaceOf
 * and HitCard search the card boxes Board returns, so Board must run first. Status formats the
 * bottom line.
 */
namespace DesktopWin;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Call = System.Collections.Generic.List<int>;

// Pure layout arithmetic for the product list, kept apart from any window or renderer.
public static class NativeProdLayout
{
    public const float Pad = 16, LaneMin = 230, Gap = 10;

    // The filter is a substring over each row's search blob.
    public static int[] Filter(IList<NPRow> rows, string q)
    {
        // A null query counts as empty, and an empty needle keeps every row. Matching is ordinal,
        // so the lowercased needle is found only where H holds the same lowercase characters.
        var needle = (q ?? "").Trim().ToLowerInvariant();
        var keep = new Call(rows.Count);
        for (int i = 0; i < rows.Count; i++)
            if (needle.Length == 0 || rows[i].H.Contains(needle, StringComparison.Ordinal)) keep.Add(i);
        return keep.ToArray();
    }

    /// <summary>
    /// True when any cell of any row has S text or a part marked Sub. In that case every row gets
    /// the 50-unit height, not just those rows.
    /// </summary>
    public static bool TwoLine(NativeProdList L)
        => L.Rows.Any(r => r.Cells.Any(c => c.S.Length > 0 || c.P.Any(p => p.Sub)));
    public static float RowH(NativeProdList L, float k) => (TwoLine(L) ? 50 : 38) * k;
    public static float HeadH(float k) => 32 * k;

    public static float PanelsH(NativeProdList L, float k)
    {
        float h = 0;
        // Each panel adds a 30-unit caption, 42 per item and a gap, matching the rectangles Panels
        // builds. For example, one panel of three items at k=1 gives 30+126+10=166.
        foreach (var g in L.Panels) h += 30 * k + g.Items.Count * 42 * k + Gap * k;
        return h;
    }

    // Column widths: each column gets a share by its kind, and the shares split the available width.
    public static float[] ColWidths(NativeProdList L, float w, float k)
    {
        int n = L.Cols.Count;
        var share = new float[n];
        if (n == 0) return share;
        float total = 0;
        for (int i = 0; i < n; i++)
        {
            string t = L.Cols[i].Label.ToLowerInvariant();
            // Only the first 50 rows are checked for actions in column i, so actions on later rows
            // never widen it.
            bool code = L.Rows.Count > 0 && L.Rows.Take(50).Any(r => r.Acts.Any(a => a.C == i));
            share[i] = L.Cols[i].Num ? 1f
                : t == "order" ? 0.8f
                : (t == "project" || t == "customer" || t == "client" || t == "last update" || t == "items" || t == "delivery or pick-up") ? 1.6f
                : 1.25f;
            if (code) share[i] += 0.35f;     // room for the row's actions in this column
            total += share[i];
        }
        // Shares are normalized to the width minus 40, never below 120. For example, a numeric
        // column (1) and an order column (0.8) at w=500, k=1 split 460 into about 255.6 and 204.4.
        float floor = Math.Max(120 * k, w - 40 * k);
        for (int i = 0; i < n; i++) share[i] = (share[i] / total) * floor;
        return share;
    }

    /// <summary>
    /// Indices that don't apply stay -1. A card sets Row and Lane, a lane box only Lane, a panel
    /// caption only Panel, and a panel item Panel and Item.
    /// </summary>
    public sealed class Box
    {
        public RectangleF R;
        public int Row = -1, Lane = -1;
        public int Panel = -1, Item = -1;
    }

    // A panel is its caption row followed by one row per item.
    public static List<Box> Panels(NativeProdList L, float w, float k)
    {
        var boxes = new List<Box>();
        float y = 0;
        for (int p = 0; p < L.Panels.Count; p++)
        {
            boxes.Add(new Box { Panel = p, R = new RectangleF(Pad * k, y, w - 32 * k, 30 * k) });
            y += 30 * k;
            for (int i = 0; i < L.Panels[p].Items.Count; i++)
            {
                boxes.Add(new Box { Panel = p, Item = i, R = new RectangleF(Pad * k, y, w - 32 * k, 42 * k) });
                y += 42 * k;
            }
            y += Gap * k;
        }
        return boxes;
    }

    // The board: lanes side by side, wrapping when they don't fit, cards stacked in each lane.
    public static float CardH(NPRow r, float k)
    {
        float h = 60;
        // Heights stay unscaled until the final multiply by k. A negative Bar leaves out the time
        // bar's gap.
        if (r.Bar >= 0) h += Gap;                               // the time bar
        if (r.Cells.Length > 3 && r.Cells[3].T.Length > 0) h += 24;
        if (r.Acts.Any(a => a.C == 4)) h += 34;
        return h * k;
    }

    public static List<Box> Board(NativeProdList L, int[] ix, float w, float k,
                                  out List<Box> lanes, out float height)
    {
        lanes = new List<Box>();
        var cards = new List<Box>();
        int n = L.Lanes.Count;
        height = 0;
        if (n == 0) return cards;
        // Lanes per band are how many LaneMin lanes with gaps fit, clamped to 1..n, with three cut
        // to two. At w=800, k=1, floor(790/240)=3 becomes 2 lanes of (800-30)/2=385.
        int per = Math.Max(1, Math.Min(n, (int)Math.Floor((w - Gap * k) / (LaneMin * k + Gap * k))));
        if (per == 3) per = 2;
        float colW = (w - Gap * k * (per + 1)) / per;
        float top = Gap * k;
        for (int li0 = 0; li0 < n; li0 += per)
        {
            float lane = 0;
            for (int li = li0; li < Math.Min(n, li0 + per); li++)
            {
                float x = Gap * k + (li - li0) * (colW + Gap * k);
                float y = top + 34 * k;                          // rail
                // Cards follow the order of ix. A row whose Lane is outside 0..n-1 gets no card.
                foreach (int s in ix)
                {
                    var row = L.Rows[s];
                    if (row.Lane != li) continue;
                    float h = CardH(row, k);
                    cards.Add(new Box { Row = s, Lane = li, R = new RectangleF(x + 8 * k, y, colW - Pad * k, h) });
                    y += h + 8 * k;
                }
                // Scans all cards placed so far. A lane without any card gets 30 units for the
                // hint.
                if (cards.All(c => c.Lane != li)) y += 30 * k;     // the empty hint
                float ch = y - top + 4 * k;                        // the lane's own height
                lanes.Add(new Box { Lane = li, R = new RectangleF(x, top, colW, ch) });
                lane = Math.Max(lane, ch);
            }
            // Every lane in the band is stretched to the tallest one, and the next band starts
            // below it.
            foreach (var b in lanes.Where(b => b.Lane >= li0 && b.Lane < li0 + per))
                b.R = new RectangleF(b.R.X, b.R.Y, b.R.Width, lane);   // one height across
            top += lane + Gap * k;
        }
        height = top;
        return cards;
    }

    // Where a card would land if it were dropped at this height, and where it stands now.
    // -1 when the row has no card.
    public static int DropIndex(List<Box> cards, int row, float midY)
    {
        var me = cards.FirstOrDefault(c => c.Row == row);
        if (me == null) return -1;
        // Returns the slot before the first other card in the lane whose vertical midpoint lies
        // below midY, or the lane's end.
        var others = cards.Where(c => c.Lane == me.Lane && c.Row != row).ToList();
        for (int i = 0; i < others.Count; i++)
            if (midY < others[i].R.Y + others[i].R.Height / 2) return i;
        return others.Count;
    }
    public static int PlaceOf(List<Box> cards, int row)
    {
        var me = cards.FirstOrDefault(c => c.Row == row);
        // Counts the card among all cards in its lane, itself included.
        return me == null ? -1 : cards.Where(c => c.Lane == me.Lane).ToList().IndexOf(me);
    }
    /// <summary>
    /// Returns the first card containing the point, or null.
    /// </summary>
    public static Box? HitCard(List<Box> cards, float x, float y) => cards.FirstOrDefault(c => c.R.Contains(x, y));

    // The status line: counts, frame time and memory.
    public static string Status(int shown, int all, string what, double frameMs, int memMB, int memBeforeMB)
    {
        // A filtered count always takes the plural: 5 of 12 with "order" gives "5 of 12 orders".
        // An unfiltered count of 1 gives "1 order".
        var head = shown != all ? $"{shown:N0} of {all:N0} {what}s" : $"{all:N0} {what}{(all == 1 ? "" : "s")}";
        // Frame time is written with invariant culture. View memory growth is clamped at 0 when
        // memory has dropped.
        return $"{head} · frame {frameMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms"
             + $" · this view +{Math.Max(0, memMB - memBeforeMB)} MB (whole program {memMB} MB)";
    }
}
