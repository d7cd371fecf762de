/*
 * Places a board payload's columns and cards in rectangles, and orders and words a list payload's
 * rows. Lay groups the query-matching cards by board and column, then walks boards top to bottom
 * and columns left to right, stacking cards and an optional add slot in each column. CardAt and
 * ColAt hit-test against those same rectangles. NativeCrmOrder filters and sorts row indices for
 * the list view and builds the status text.
 */
using System.Globalization;
using System.Windows.Forms;

namespace DesktopWin;

/// <summary>One Pipeline card, placed.</summary>
public sealed class NCLaidCard
{
    public NCCard Card = null!;
    public RectangleF R;
}

public sealed class NCLaidCol
{
    public int B, C;
    public NCBCol Col = null!;
    public RectangleF R, Head, Add;
}
public sealed class NCLaidBoard
{
    public int B;
    public RectangleF Head;
    public string[] H = Array.Empty<string>();
}

/// <summary>
/// A list, laid out: columns across the width, bands down it. The one place those numbers
/// live, so hit-testing can never disagree with painting.
/// </summary>
public sealed class NativeCrmLayout
{
    public const float Pad = 12, ColW = 264, ColGap = 10, HeadH = 46;
    public const float BoardHeadH = 30, CardGap = 8, CardPad = 7, LineH = 18, AddH = 30, BoardGap = 24;

    public readonly List<NCLaidCol> Cols = new();
    public readonly List<NCLaidBoard> Boards = new();
    public readonly List<NCLaidCard> Cards = new();
    public float W, H;

    /// <summary>
    /// A card with no lines still gets one line's height, and two lines give 7*2 + 2*18 = 50.
    /// </summary>
    public static float CardH(NCCard k) => CardPad * 2 + Math.Max(1, k.Lines.Count) * LineH;

    /// <summary>
    /// Lays a streamed payload out: one column per board column, every deal filtered by the
    /// search query, its '+ New deal' on every column that has one.
    /// </summary>
    public static NativeCrmLayout Lay(NativeCrmList L, string q)
    {
        var O = new NativeCrmLayout();
        float top = Pad;
        var Q = (q ?? "").Trim().ToLowerInvariant();

        // Cards keep their Cards order within each (board, column) bucket; a card whose B and C
        // match no board column is never placed.
        var by = new Dictionary<(int, int), List<NCCard>>();
        foreach (var k in L.Cards)
        {
            if (Q.Length > 0 && !k.H.Contains(Q, StringComparison.Ordinal)) continue;
            if (!by.TryGetValue((k.B, k.C), out var lst)) by[(k.B, k.C)] = lst = new();
            lst.Add(k);
        }
        for (int b = 0; b < L.Boards.Count; b++)
        {
            var board = L.Boards[b];
            var lb = new NCLaidBoard { B = b, H = board.H };
            if (board.H.Length > 0)
            {
                // The header spans every column of the board: three columns give 3*274 - 10 = 812
                // wide.
                lb.Head = new RectangleF(Pad, top, Math.Max(1, board.Cols.Count) * (ColW + ColGap) - ColGap, BoardHeadH);
                top += BoardHeadH;
            }
            O.Boards.Add(lb);

            float colBot = top;
            for (int c = 0; c < board.Cols.Count; c++)
            {
                float x = Pad + c * (ColW + ColGap);
                // Cards start below the column's header, inset 8 on each side and 8 apart.
                float y = top + HeadH;
                if (by.TryGetValue((b, c), out var cards))
                    foreach (var k in cards)
                    {
                        float h = CardH(k);
                        O.Cards.Add(new NCLaidCard { Card = k, R = new RectangleF(x + 8, y, ColW - 16, h) });
                        y += h + 8;
                    }
                var col = new NCLaidCol { B = b, C = c, Col = board.Cols[c], Head = new RectangleF(x, top, ColW, HeadH) };
                // col.Add stays an empty rectangle when the column has no add slot.
                if (board.Cols[c].Add) { col.Add = new RectangleF(x + 8, y, ColW - 16, AddH - 4); y += AddH; }
                col.R = new RectangleF(x, top, ColW, y - top + 8);
                O.Cols.Add(col);
                colBot = Math.Max(colBot, y + 8);
                O.W = Math.Max(O.W, x + ColW + Pad);
            }
            // Once every column is stacked, each is stretched to the board's deepest column, so
            // all columns of a board end on the same line.
            foreach (var col in O.Cols.Where(z => z.B == b))
                col.R = new RectangleF(col.R.X, col.R.Y, col.R.Width, colBot - col.R.Y);
            top = colBot + BoardGap;
        }
        // H includes a trailing BoardGap after the last board.
        O.H = top;
        return O;
    }

    /// <summary>
    /// Returns the first card whose rectangle holds the point, in Cards order.
    /// </summary>
    public NCLaidCard? CardAt(PointF p) { foreach (var k in Cards) if (k.R.Contains(p)) return k; return null; }
    public NCLaidCol? ColAt(PointF p) { foreach (var c in Cols) if (c.R.Contains(p) || c.Head.Contains(p)) return c; return null; }
}

public static class NativeCrmOrder
{
    /// <summary>
    /// A single non-empty S in any cell of any row is enough to return true.
    /// </summary>
    public static bool TwoLine(IList<NCRow> rows) => rows.Any(r => r.Cells.Any(c => c.S.Length > 0));

    /// <summary>The search-then-sort order over PAYLOAD indices. dir -1/+1/0.</summary>
    public static int[] Order(IList<NCRow> rows, int col, int dir, string q)
    {
        var Q = (q ?? "").Trim().ToLowerInvariant();
        var ix = new List<int>(rows.Count);
        // Indices point into rows as given, and an empty query keeps every row.
        for (int i = 0; i < rows.Count; i++)
            if (Q.Length == 0 || rows[i].H.Contains(Q, StringComparison.Ordinal)) ix.Add(i);
        if (col >= 0 && dir != 0)
            ix.Sort((a, b) =>
            {
                // A row with fewer cells than col has no cell there and is handled like a cell
                // with neither value nor text.
                var A = col < rows[a].Cells.Length ? rows[a].Cells[col] : null;
                var B = col < rows[b].Cells.Length ? rows[b].Cells[col] : null;
                int c;
                // a missing value sorts last, whichever way the click is
                bool av = A != null && A.HasV, bv = B != null && B.HasV;
                // With values 3, missing and 1 under dir -1, the order is 3, 1, missing, because
                // dir flips only the two-value and text cases.
                if (av && bv) c = A!.V.CompareTo(B!.V) * dir;
                else if (av != bv) c = av ? -1 : 1;
                else c = string.CompareOrdinal((A?.T ?? "").ToLowerInvariant(), (B?.T ?? "").ToLowerInvariant()) * dir;
                // Equal keys fall back to Web, the arrival order, so ties keep a fixed order from
                // one sort to the next.
                return c != 0 ? c : rows[a].Web.CompareTo(rows[b].Web);
            });
        return ix.ToArray();
    }

    /// <summary>
    /// The title's line: "N of M <noun>s", beside the frame's cost and the size of what the
    /// program is holding.
    /// </summary>
    public static string Status(int shown, int all, string what, double frameMs, int memMB, int memBeforeMB)
    {
        // Counts are grouped by the current culture, so 5 shown of 1200 reads "5 of 1,200 deals"
        // in an English culture; all == 1 with nothing hidden drops the plural s.
        var ofM = shown != all ? $"{shown:N0} of {all:N0} {what}s" : $"{all:N0} {what}{(all == 1 ? "" : "s")}";
        // The window's share is clamped to 0 MB when memMB is below memBeforeMB.
        return $"{ofM} · frame {frameMs.ToString("0.0", CultureInfo.InvariantCulture)} ms · this window +{Math.Max(0, memMB - memBeforeMB)} MB (whole program {memMB} MB)";
    }

    /// <summary>
    /// A board always counts deals, and list pages other than orgs and people also fall back to
    /// deal.
    /// </summary>
    public static string What(NativeCrmList L)
        => L.IsBoard ? "deal" : L.Pg == "orgs" ? "organisation" : L.Pg == "people" ? "contact" : "deal";
}
