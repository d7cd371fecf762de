// A one-page PDF (ASCII only) with a line of text and a drawn line, made for the tests; map, when
// given, holds the font's ToUnicode pairs (as "<41> <D83DDE00>").
using System.Text;

namespace DesktopWin.Tests;

static class Pdf
{
    public static string Make(string text, string map = "")
    {
        var stream = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET 72 600 m 300 600 l S";
        var cmap = $"1 beginbfchar {map} endbfchar";
        var objs = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /ToUnicode 6 0 R >>",
            $"<< /Length {cmap.Length} >>\nstream\n{cmap}\nendstream",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        for (int i = 0; i < objs.Length; i++) { at.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in at) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return sb.ToString();
    }
}
