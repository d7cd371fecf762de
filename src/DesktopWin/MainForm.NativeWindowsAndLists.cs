/*
 * Routes messages from embedded browser pages to native windows and list hosts. Each handler reads
 * the message as a string and skips it unless it contains its own key, then parses it as JSON. It
 * then checks that the sender's host matches ed.Host or passes IsSite, switches on "op", and
 * answers through a local Back that tags the reply with the request id. The fold handler keeps one
 * window in nativeFoldWin, nest stages sheets in nativeNestPending before a show or swap, and PDF
 * windows call back into the page through numbered callbacks. PROD stages a chunked list by
 * sequence and lays a native view over the page.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

public sealed partial class MainForm
{
	// Native fold window messages.
	internal void OnNativeFoldMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
	{
		string? raw;
		// A message that isn't a string makes this call throw; the handler then ignores it and
		// sends no reply.
		try { raw = e.TryGetWebMessageAsString(); } catch { return; }
		// A cheap substring test, so messages carrying other keys are dropped before any JSON
		// parse.
		if (raw is null || raw.IndexOf("\"dtNativeFold\"", StringComparison.Ordinal) < 0) return;
		JsonNode? msg;
		try { msg = JsonNode.Parse(raw); } catch { return; }
		JsonNode? o = msg?["dtNativeFold"];
		if (o is null) return;
		// The request id is echoed in every reply so the page can match answers to requests; a
		// missing id becomes the empty string.
		string rq = msg?["rq"]?.ToString() ?? "";
		// A reply carries either "error" or "result", never both; a failed post, such as to a
		// closed view, is swallowed.
		void Back(JsonNode? result, string? error)
		{
			JsonObject reply = new() { ["dtNativeFoldBack"] = rq };
			if (error is not null) reply["error"] = error; else reply["result"] = result;
			try { from.PostWebMessageAsJson(reply.ToJsonString()); } catch { }
		}
		try
		{
			// The source must parse as an absolute URI whose host equals ed.Host, ignoring case,
			// or is accepted by IsSite; anything else gets an error and no action.
			if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? src) || (!string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) && !IsSite(src))) { Back(null, "not this page"); return; }
			// A disposed window counts as none, so step, did and close then do nothing and
			// "step"/"did" answer ok false.
			NativeFoldWindow? w = nativeFoldWin is not null && !nativeFoldWin.IsDisposed ? nativeFoldWin : null;
			switch ((N3J.Str(o["op"]) ?? ""))
			{
				case "open":
				{
					// Memory and time are sampled before the old window closes and the new one is
					// built, so the window can report what opening it cost.
					int memBefore = NativeMemMB();
					long t0 = Stopwatch.GetTimestamp();
					// Only one fold window exists at a time, so any open one is closed first.
					w?.CloseFromPage();	// one at a time
					NativeFoldWindow nw;
					try
					{
						// The constructor reads the part from the message; if it throws, the error
						// is sent back and nativeFoldWin is not replaced.
						nw = new NativeFoldWindow(o, t0, NativeMemMB) { MemBefore = memBefore, WebView = from };
					}
					catch (Exception ox) { Back(null, "The part couldn't be read: " + ox.Message); return; }
					nativeFoldWin = nw;
					// Both OnDone and FormClosed answer under the same rq, so one "open" request
					// can receive a result when done and {ok: WasOk} on close.
					nw.OnDone = res => Back(res, null);
					nw.FormClosed += (_, _) => Back(new JsonObject() { ["ok"] = nw.WasOk }, null);
					Embed.Show("fold", nw);
					break;
				}
				// When N3J.Num gives no value for "step", SetStep receives null; a number is cast
				// to int.
				case "step": w?.SetStep(N3J.Num(o["step"]) is { } sv ? (int)sv : null); Back(new JsonObject() { ["ok"] = w is not null }, null); break;
				case "did": w?.Did(o); Back(new JsonObject() { ["ok"] = w is not null }, null); break;
				case "update":	// a changed part replaces the open one, in place
					// An update with no open window answers ok false rather than an error.
					if (w is null) { Back(new JsonObject() { ["ok"] = false }, null); break; }
					try { w.LoadPart(o); Back(new JsonObject() { ["ok"] = true }, null); }
					catch (Exception ox) { Back(null, "The part couldn't be read: " + ox.Message); }
					break;
				case "close":
					w?.CloseFromPage();
					Back(new JsonObject() { ["ok"] = true }, null);
					break;
				default: Back(null, "unknown step"); break;
			}
		}
		catch (Exception ex) { Back(null, ex.Message); }
	}
	
	// Native hire message handler.
	internal async System.Threading.Tasks.Task InstallNativeHire(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeHireShim); } catch { }
	}
	/// <summary>
	/// The list host is created on the first message and kept in hireList, so every later message
	/// shares its state.
	/// </summary>
	internal void OnNativeHireMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
		=> (hireList ??= new NativeListHost(this, "dtNativeHire", "DT_NATHIRE", "record")).Handle(from, e);
	
	// Native inventory message handler.
	internal async System.Threading.Tasks.Task InstallNativeInv(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeInvShim); } catch { }
	}
	/// <summary>
	/// Same lazy, shared host as hire, kept in invList.
	/// </summary>
	internal void OnNativeInvMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
		=> (invList ??= new NativeListHost(this, "dtNativeInv", "DT_NATINV", "record")).Handle(from, e);
	
	// Native jobs message handler.
	internal async System.Threading.Tasks.Task InstallNativeJobs(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeJobsShim); } catch { }
	}
	/// <summary>
	/// Same lazy, shared host, kept in jobsList with "job" as its last argument.
	/// </summary>
	internal void OnNativeJobsMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
		=> (jobsList ??= new NativeListHost(this, "dtNativeJobs", "DT_NATJOBS", "job")).Handle(from, e);
	
	// Native nest message handler.
	internal async System.Threading.Tasks.Task InstallNativeNest(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeNestShim); } catch { }
	}
	internal void OnNativeNestMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
	{
		string? raw;
		try { raw = e.TryGetWebMessageAsString(); } catch { return; }
		if (raw is null || raw.IndexOf("\"dtNativeNest\"", StringComparison.Ordinal) < 0) return;
		JsonNode? msg;
		try { msg = JsonNode.Parse(raw); } catch { return; }
		JsonNode? o = msg?["dtNativeNest"];
		if (o is null) return;
		string rq = msg?["rq"]?.ToString() ?? "";
		void Back(JsonNode? result, string? error)
		{
			JsonObject reply = new() { ["dtNativeNestBack"] = rq };
			if (error is not null) reply["error"] = error; else reply["result"] = result;
			try { from.PostWebMessageAsJson(reply.ToJsonString()); } catch { }
		}
		try
		{
			if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? src) || (!string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) && !IsSite(src))) { Back(null, "not this page"); return; }
			string op = o["op"]?.ToString() ?? "";
			string wid = o["id"]?.ToString() ?? "";
			// Every nest op is keyed by id, so an empty id is refused before the switch.
			if (wid.Length == 0) { Back(null, "no nest"); return; }
			switch (op)
			{
				case "begin":	// the page is about to load the sheets one at a time
					// Staged entries are capped: with five already staged, a sixth begin clears
					// them all and leaves just the new one.
					if (nativeNestPending.Count > 4) nativeNestPending.Clear();
					// A repeated begin under the same id replaces what was staged.
					nativeNestPending[wid] = new NativeNestData(o, NativeMemMB());
					Back(new JsonObject { ["ok"] = true }, null);
					break;
				case "sheet":	// one more sheet, in order
					if (!nativeNestPending.TryGetValue(wid, out NativeNestData? nd)) { Back(null, "no nest begun"); return; }
					NNSheet ns = nd.AddSheet(o);
					Back(new JsonObject { ["ok"] = true, ["parts"] = ns.Parts.Count }, null);
					break;
				case "show":	// every sheet is in: show the window
					// Remove takes the staged data out, so each begin is shown once; a nest with
					// no sheets is refused.
					if (!nativeNestPending.Remove(wid, out NativeNestData? nd2) || nd2.Sheets.Count == 0) { Back(null, "no nest begun"); return; }
					NativeNestWindow sw = new NativeNestWindow(nd2, ed.IsSims ? "SIMS Nest" : "DrivenNest", NativeMemMB) { WebView = from, WinId = wid };
					// Unlike fold, several nest windows may be open; the list lets did and swap
					// find them by WinId.
					nativeNestWins.Add(sw);
					sw.OnDone = res => Back(res, null);
					Embed.Show("nest", sw);
					break;
				case "update":	// stage a new layout for a later swap
					if (nativeNestPending.Count > 4) nativeNestPending.Clear();
					// Staged for a swap into an existing window, so no memory sample is taken.
					nativeNestPending[wid] = new NativeNestData(o, 0);
					Back(new JsonObject { ["ok"] = true }, null);
					break;
				case "did":	// a change that needs computing
					// "win" names the target window and defaults to the nest id.
					string win = o["win"] is { } wn ? wn.ToString() : wid;
					NativeNestWindow? nw = nativeNestWins.FirstOrDefault(x => x.WinId == win);
					nw?.Did(o);
					Back(new JsonObject { ["ok"] = nw is not null }, null);
					break;
				case "swap":	// the staged layout goes into its open window
					if (!nativeNestPending.Remove(wid, out NativeNestData? nd3) || nd3.Sheets.Count == 0) { Back(null, "no nest begun"); return; }
					string swinId = o["win"]?.ToString() ?? "";
					NativeNestWindow? target = nativeNestWins.FirstOrDefault(w => w.WinId == swinId);
					if (target is null) { Back(null, "no window"); return; }
					// The open window takes the staged layout in place of its current one.
					target.Update(nd3);
					Back(new JsonObject { ["ok"] = true }, null);
					break;
				default: Back(null, "unknown step"); break;
			}
		}
		catch (Exception ex) { Back(null, ex.Message); }
	}
	
	// Native PDF message handler.
	internal async System.Threading.Tasks.Task InstallNativePdf(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativePdfShim); } catch { }
		// The embed script is added after the PDF script, and only once that add has finished or
		// failed.
		await InstallNativeEmbed(cw);
	}
	internal async void OnNativePdfMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
	{
		string? raw;
		try { raw = e.TryGetWebMessageAsString(); } catch { return; }
		// Page answers to a window's own calls are handled first and consumed here.
		if (OnNativePdfCall4(raw)) return;
		if (raw is null || raw.IndexOf("\"dtNativePdf\"", StringComparison.Ordinal) < 0) return;
		JsonNode? o; string id;
		try { o = JsonNode.Parse(raw)?["dtNativePdf"]; } catch { return; }
		// The reply id comes from inside the dtNativePdf object, and the reply echoes it under
		// that same key.
		if (o is null) return; id = o["id"]?.ToString() ?? "";
		try
		{
			if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? src) || (!string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) && !IsSite(src))) { Back(null, "not this page"); return; }
			int memBefore = NativeMemMB();
			byte[] bytes;
			// Bad base64 is treated as empty and answered "no PDF".
			try { bytes = Convert.FromBase64String(o["pdf"]?.ToString() ?? ""); }
			catch { bytes = []; }
			if (bytes.Length == 0) { Back(null, "no PDF"); return; }
			long t0 = Stopwatch.GetTimestamp();
			NativePdfDoc doc;
			try { doc = await NativePdfDoc.OpenAsync(bytes); }
			catch { Back(null, "This PDF couldn't be opened here."); return; }
			// The page number is 1-based, defaults to 1 and is clamped to the document: page 9 of
			// a 5-page drawing gives 5, passed on as 4 after the minus one.
			int page = Math.Max(1, Math.Min(doc.Pages.Count, (int)(N3J.Num(o["page"]) ?? 1)));
			int rot = (int)(N3J.Num(o["rot"]) ?? -1);
			// An empty or missing name falls back to "Drawing".
			NativePdfWindow pw = new NativePdfWindow(doc, o["name"]?.ToString() is { Length: > 0 } nm ? nm : "Drawing", ed.IsSims ? "SIMS PDF" : "Driven PDF",
				page - 1, rot, o["author"]?.ToString() ?? "", t0, NativeMemMB, o) { MemBefore = memBefore };
			// Gives the window a way to call into this page and get answers back.
			pw.Ask4 = NativePdfAsk4(from);
			nativePdfWins.Add(pw);
			pw.OnDone = res => Back(res, null);
			Embed.Show("pdf", pw);
		}
		catch (Exception ex) { Back(null, ex.Message); }
	
		// Declared after use; it reads id, which is set before any path that calls it.
		void Back(JsonNode? result, string? error)
		{
			JsonObject reply = new() { ["dtNativePdfBack"] = id };
			if (error is not null) reply["error"] = error; else reply["result"] = result;
			try { from.PostWebMessageAsJson(reply.ToJsonString()); } catch { }
		}
	}
	
	/// <summary>
	/// Sums the private bytes of this process and of each browser process reported by the main
	/// view's environment, then truncates to MB: 1,572,864,000 bytes gives 1500.
	/// </summary>
	internal int NativeMemMB()
	{
		long bytes = 0;
		HashSet<int> seen = [];
		AddProc(Environment.ProcessId);
		try
		{
			CoreWebView2Environment? env = web.CoreWebView2?.Environment;
			if (env is not null) foreach (CoreWebView2ProcessInfo pi in env.GetProcessInfos()) AddProc(pi.ProcessId);
		}
		catch { }
		return (int)(bytes / (1024 * 1024));
	
		void AddProc(int pid)
		{
			// The set keeps a process id from being counted twice.
			if (!seen.Add(pid)) return;
			// A process that has exited or refuses access is skipped.
			try
			{
				using Process p = Process.GetProcessById(pid);
				bytes += p.PrivateMemorySize64;	// each one's own bytes
			}
			catch { }
		}
	}
	
	// a window's call into the page; the answer comes back through OnNativePdfCall4
	internal Action<string, JsonObject, Action<JsonNode?>> NativePdfAsk4(CoreWebView2 cw) => (name, arg, back) =>
	{
		// Interlocked keeps ids unique across threads; the third call gets "c3".
		string id = "c" + Interlocked.Increment(ref nativePdfCallN4).ToString(System.Globalization.CultureInfo.InvariantCulture);
		// The callback waits here until the page's answer names this id.
		nativePdfCalls4[id] = back;
		// id and name are JSON-serialized so they become script string literals; arg is inlined as
		// a JSON object, and the call only runs if the page defines DT_NATPDF4.
		string js = $"window.DT_NATPDF4 && window.DT_NATPDF4.callWin({JsonSerializer.Serialize(id)}, {JsonSerializer.Serialize(name)}, {arg.ToJsonString()})";
		// Only a synchronous throw reaches this catch; the callback is then dropped and answered
		// with null so the window is not left waiting.
		try { cw.ExecuteScriptAsync(js); } catch { nativePdfCalls4.Remove(id); back(null); }
	};
	
	// the page's answer to such a call, back in the window that asked
	internal bool OnNativePdfCall4(string? raw)
	{
		// Returns false only when the key is absent; once present, the message counts as handled
		// even if parsing fails or the id is unknown.
		if (raw is null || raw.IndexOf("\"dtNativePdfCall\"", StringComparison.Ordinal) < 0) return false;
		try
		{
			JsonNode? m = JsonNode.Parse(raw);
			string? id = m?["dtNativePdfCall"]?.ToString();
			// Remove makes each callback run at most once; the result may be null.
			if (id is not null && nativePdfCalls4.Remove(id, out Action<JsonNode?>? back)) back(m!["result"]);
		}
		catch { }
		return true;
	}
	
	// Native PROD layer receive
	internal async System.Threading.Tasks.Task InstallNativeProd(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeProdShim); } catch { }
	}
	internal void OnNativeProdMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
	{
		string? raw;
		try { raw = e.TryGetWebMessageAsString(); } catch { return; }
		if (raw is null || raw.IndexOf("\"dtNativeProd\"", StringComparison.Ordinal) < 0) return;
		JsonNode? msg;
		try { msg = JsonNode.Parse(raw); } catch { return; }
		JsonNode? o = msg?["dtNativeProd"];
		if (o is null) return;
		string rq = msg?["rq"]?.ToString() ?? "";
		void Back(JsonNode? result, string? error)
		{
			JsonObject reply = new() { ["dtNativeProdBack"] = rq };
			if (error is not null) reply["error"] = error; else reply["result"] = result;
			try { from.PostWebMessageAsJson(reply.ToJsonString()); } catch { }
		}
		try
		{
			if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? src) || (!string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) && !IsSite(src))) { Back(null, "not this page"); return; }
			// Only the main control's page may drive the PROD view.
			if (from != web.CoreWebView2) { Back(null, "not the main window"); return; }	// the PROD page only — never a sub window
			string op = o["op"]?.ToString() ?? "";
			switch (op)
			{
				case "list":	// stage a list under its sequence
					// A new list replaces any staged one, and its Seq comes from the message.
					nativeProdPending = new NativeProdList(o);
					Back(new JsonObject { ["ok"] = true }, null);
					break;
				case "rows":	// a later chunk — only for the staged one
					// Chunks count only for the staged sequence: with Seq 7 staged, rows sent with
					// seq 6 or with none, which reads as -1, are refused.
					if (nativeProdPending is not null && (o["seq"]?.GetValue<double>() ?? -1) is var rseq && (int)rseq == nativeProdPending.Seq)
					{
						nativeProdPending.AddChunk(o);
						Back(new JsonObject { ["ok"] = true, ["rows"] = nativeProdPending.Rows.Count }, null);
					}
					else Back(null, "no list begun");
					break;
				case "commit":	// the whole list is here: build the table over the page
					if (nativeProdPending is NativeProdList pl2 && (o["seq"]?.GetValue<double>() ?? -1) is var cseq && (int)cseq == pl2.Seq)
					{
						// Cleared before use, so a repeated commit finds nothing.
						nativeProdPending = null;			// once — a second commit finds nothing and stays off
						NativeProdEnsure(from).Take(pl2);
						Back(new JsonObject { ["ok"] = true, ["rows"] = pl2.Rows.Count }, null);
					}
					else Back(null, "no list begun");
					break;
				case "place":	// the table's laid out: cover it in the app's own pixels
					if (nativeProd is not { } pv) { Back(null, "no view"); break; }
					// Off, or on without a rect, hides the view but keeps it.
					bool onN = o["on"]?.GetValue<bool>() ?? false;
					if (onN && o["rect"] is JsonObject rect)
					{
						NativeProdPlace(pv, rect);
						// The first showing brings the view to the front and calls Stats.
						if (!pv.Visible) { pv.Visible = true; pv.BringToFront(); pv.Stats(); }
					}
					else pv.Visible = false;
					Back(new JsonObject { ["ok"] = true, ["shown"] = pv.Visible }, null);
					break;
				case "hide":
					// The view is disposed, so the next commit builds a fresh one through
					// NativeProdEnsure.
					if (nativeProd is { } h) { h.Visible = false; nativeProd = null; Controls.Remove(h); h.Dispose(); }
					Back(new JsonObject { ["ok"] = true }, null);
					break;
				default: Back(null, "unknown step"); break;
			}
		}
		catch (Exception ex) { Back(null, ex.Message); }
	}
	
	/// <summary>
	/// Returns the existing view, or builds a hidden one with a memory baseline, wires Send to run
	/// script in the page, puts it on the form above the browser and sends "hello" with its
	/// abilities.
	/// </summary>
	NativeProdView NativeProdEnsure(CoreWebView2 page)
	{
		if (nativeProd is not null) return nativeProd;
		NativeProdView v = new() { Visible = false, MemMB = NativeMemMB };
		v.Mem0 = NativeMemMB();
		v.Send = o =>	// a message back to the page
		{
			// The message JSON is inlined as an object literal argument.
			string js = "window.DT_NATPROD&&window.DT_NATPROD.fromNative(" + o.ToJsonString() + ")";
			try { page?.ExecuteScriptAsync(js); } catch { }
		};
		Controls.Add(v); v.BringToFront();
		nativeProd = v;
		v.Send(new JsonObject { ["op"] = "hello", ["can"] = new JsonArray("open", "act", "move", "search") });
		return v;
	}
	
	void NativeProdPlace(NativeProdView v, JsonObject r)
	{
		double D(string k) { try { return r[k]?.GetValue<double>() ?? 0; } catch { return 0; } }
		// Page coordinates are scaled by the control size over the page's layout size: vw 1000
		// with a 1500-pixel-wide control gives sx 1.5, so x 200 lands 300 pixels right of
		// web.Left. A missing or non-numeric value reads as 0, and vw and vh are at least 1 so the
		// division is always defined.
		double vw = Math.Max(1, D("vw")), vh = Math.Max(1, D("vh"));	// the page's layout at the time: scale if the window has been resized
		double sx = web.Width / vw, sy = web.Height / vh;
		Rectangle rc = new(web.Left + (int)Math.Round(D("x") * sx), web.Top + (int)Math.Round(D("y") * sy),
			(int)Math.Round(D("w") * sx), (int)Math.Round(D("h") * sy));
		// Bounds are set only when they change.
		if (v.Bounds != rc) v.Bounds = rc;
	}
	
	// Native Purchases message handler.
	internal async System.Threading.Tasks.Task InstallNativePur(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativePurShim); } catch { }
	}
	internal void OnNativePurMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
		=> (purList ??= new NativeListHost(this, "dtNativePur", "DT_NATPUR", "record")).Handle(from, e);
	
	// Native report message handler.
	internal async System.Threading.Tasks.Task InstallNativeRep(CoreWebView2 cw)
	{
		try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeRepShim); } catch { }
	}
}
