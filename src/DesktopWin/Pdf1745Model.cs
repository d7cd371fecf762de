/*
 * Keeps the open document's view state alongside Pdf1745Rules. Open passes selected setup keys to
 * Rules.Load, then reads the name, theme, panels, disabled set, menus, find state and key map. Act
 * applies tool or mode through Rules.Load, flips the theme or switches panels, then always calls
 * OnAct. Refresh replaces V with Rules.View.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

// 1745 PDF: rules-backed model. Loads a composition through Pdf1745Rules and
// keeps the ViewModel snapshot + client-side UI state.
//
// Act("tool"|"mode"|"theme"|"left"|"right") is handled HERE (rebind ViewModel /
// flip Dark / switch regions) and then OnAct still fires so the host can persist.
public sealed class Pdf1745Model {
	public readonly Pdf1745Rules Rules;
	public JsonNode? V = new JsonObject();            // ViewModel snapshot
	public JsonNode? Chrome = new JsonObject();        // ChromeTheme (Light/Dark subtrees)
	/// <summary>
	/// Open sets this false only when the setup's "light" reads true.
	/// </summary>
	public bool Dark = true;
	/// <summary>
	/// Open changes these only for non-empty ui.lp and ui.rt, while Act assigns arg as given.
	/// </summary>
	public string Left = "sheets", Right = "props";    // region switch values
	public string Name = "", Size = "", Zoom = "";
	public JsonObject? Find;                           // active find snapshot
	public JsonArray? Menus;
	public readonly HashSet<string> Off = new();
	/// <summary>
	/// Filled only while empty, so later Opens keep the first key map.
	/// </summary>
	public readonly Dictionary<string, string?> Keys = new(); // Keys.map
	public double OpenMs;                              // Open() cost

	/// <summary>
	/// The no-op default lets Act call it without a null check.
	/// </summary>
	public Action<string, string> OnAct = (_, _) => { }; // fires after built-ins

	public Pdf1745Model(Pdf1745Rules r) { Rules = r; Chrome = r.Chrome(); }

	public void Open(JsonObject set) {
		long sw = System.Diagnostics.Stopwatch.GetTimestamp();
		var block = new JsonObject();
		// DeepClone is required because a JsonNode can have only one parent, so adding set's nodes
		// directly would throw.
		foreach (string k in new[] { "beam", "sheet", "mode", "tool", "ui", "style", "m8", "flags" })
			if (set[k] != null) block[k] = set[k]!.DeepClone();
		V = Rules.Load(block);
		Name = NK.S(set["name"]);
		Dark = !NK.B(set["light"]);
		Size = NK.S(set["size"]);
		if (set["ui"] is JsonObject ui) {
			var lp = NK.S(ui["lp"]); if (lp?.Length > 0) Left = lp;
			var rt = NK.S(ui["rt"]); if (rt?.Length > 0) Right = rt;
		}
		Off.Clear();
		foreach (var o in NK.A(set["off"])) Off.Add(NK.S(o));
		// A missing or empty menus array keeps the previous Menus.
		if (set["menus"] is JsonArray mu && mu.Count > 0) Menus = mu.DeepClone() as JsonArray;
		// Replaced on every Open, becoming null when find is absent or not an object.
		Find = set["find"]?.DeepClone() as JsonObject;
		if (Keys.Count == 0 && Rules?.Keys() is JsonObject kk)
			foreach (var kv in kk) Keys[kv.Key] = NK.S(kv.Value);
		OpenMs = DTJs.Ms(sw);
	}

	// The rules engine mutates — re-read to reflect display ops.
	public void Refresh() { V = Rules.View(); }

	/// <summary>
	/// Falls back to "review" when the mode is absent or empty.
	/// </summary>
	public string Mode => NK.S(V["mode"]) is { Length: > 0 } m ? m : "review";
	public string? Tool => NK.S(V["tool"]);
	public JsonObject? Sheet => V["sheet"] as JsonObject;

	public void Act(string op, string arg) {
		switch (op) {
			case "tool":
				V = Rules.Load(new JsonObject { ["tool"] = arg });
				break;
			// Other mode arguments skip Rules, but OnAct still fires for them.
			case "mode" when arg == "review" || arg == "takeoff":
				V = Rules.Load(new JsonObject { ["mode"] = arg });
				break;
			case "theme":
				Dark = !Dark;
				break;
			case "left": Left = arg; break;
			case "right": Right = arg; break;
		}
		// Fires for every op, unknown ones included.
		OnAct(op, arg); // host persists
	}
}
