/*
 * TEMPORARY: what the shell calls of the screens that are left out of the build until their
 * missing pieces exist (see DesktopWin.csproj). Each member here only says that its screen is
 * not in this build. The helper who brings a screen into the build deletes its class here.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace DesktopWin;

static class Pending { public static Exception Not(string what) => new NotSupportedException(what + " is not in this build yet."); }

internal sealed partial class Cad1745Model
{
    public Cad1745Model(params object[] a) => throw Pending.Not("Cad1745Model");
}

internal sealed partial class Cad1745SheetForm : Form
{
    public Cad1745SheetForm(params object[] a) => throw Pending.Not("Cad1745SheetForm");
}

internal sealed partial class NatWinTube1745
{
    public NatWinTube1745(params object[] a) => throw Pending.Not("NatWinTube1745");
    public void Handle(JsonObject o, Action<JsonNode, string> back) => back(null!, GetType().Name + " is not in this build yet");
}

internal sealed partial class Cad1745Model
{
    public bool Popped;
    public Action<string, string, string> OnSave;
    public Action<string, string, string, string> OnClose;
    public Action OnPop;
    public Cad1745State St = new(null);
    public void Release() { }
    public void Open(string json, string opts, double W, double H) { }
    public static NativeCadDrawing WarmCode(CadRulesWin r) => null;
    public static void WarmView(NativeCadDrawing nd) { }
}

internal sealed partial class CadRulesWin
{
    public static CadRulesWin FromFile(string path, string pre) => throw Pending.Not("CadRulesWin");
    public void Warm() { }
}

internal sealed partial class CadScreen1745 : NKScreen
{
    public CadScreen1745(params object[] a) => throw Pending.Not("CadScreen1745");
    protected override void Draw(Graphics g) { }
}
