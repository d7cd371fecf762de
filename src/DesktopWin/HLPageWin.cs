/*
 * Paints one scrollable screen for either the jobs list or the organisations and contacts lists
 * entirely by hand, reading every value from the model M and writing the user's choices back into
 * it. Draw runs top to bottom, and each section takes the current y and returns the y below
 * itself: heading, CRM tab switch, stat cards, then the jobs bar or the CRM filter bar, the table
 * and the footer lines. Each clickable area is passed to Hit, with its action, as that part is
 * drawn. Filter, sort and search changes go into M, followed by M.Refresh() and Invalidate() so
 * the next paint shows them. A single real TextBox is kept for search and laid over the drawn
 * search box.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace DesktopWin;

// ── <hl-page> — the jobs list and the two CRM lists (organisations, contacts),
//    drawn natively from the module's data ───────────────────────────────────
public sealed class HLPageWin : NKScreen {
  /// <summary>
  /// The model that supplies everything drawn and receives every filter, sort, tick and search
  /// change made on this screen.
  /// </summary>
  public readonly HLModelWin M;
  /// <summary>
  /// The only real input control on the screen; it is made visible only over the drawn search box,
  /// and only while that box is focused or holds text.
  /// </summary>
  readonly TextBox search = new() { BorderStyle = BorderStyle.None };
  /// <summary>
  /// Bounds of the search box from the latest paint; CrmBar reads its Right edge to decide whether
  /// the page buttons fit beside it.
  /// </summary>
  RectangleF searchBox;
  /// <summary>
  /// Set while Changed copies M.Q into the TextBox, so the TextChanged handler ignores that write
  /// instead of pushing the same value back into the model.
  /// </summary>
  bool settingQ;
  /// <summary>
  /// Row areas for the current paint, emptied at the start of every Draw.
  /// </summary>
  readonly List< (RectangleF R, HLRowW Row)> rowHits = new();
  public HLPageWin( HLModelWin m ) { M = m; Controls.Add( search );
    // Repaints when focus leaves, so an empty box goes back to showing the drawn placeholder.
    search.LostFocus += (_, _) => Invalidate();
    // Every keystroke becomes the model's query and refreshes the rows immediately.
    search.TextChanged += (_, _) => { if ( settingQ ) return; M.Q = search.Text; M.Refresh(); Invalidate(); }; }
  /// <summary>
  /// Pulls the theme flag and the query back from the model after it changes elsewhere; the box is
  /// only rewritten when its text differs from M.Q.
  /// </summary>
  public void Changed() { Dark = M.Dark;
    if ( search.Text != M.Q ) { settingQ = true; search.Text = M.Q; settingQ = false; }
    Invalidate(); }

  // the pills all share one spec shape, so the three CRM components ask this one
  // question: which style class is this pill
  static string PillKey( string cls ) {
    // Splits the class string into a set of whole class names, so a match is on a complete name
    // and never on part of one.
    var c = new HashSet< string >( cls.Split( ' ', StringSplitOptions.RemoveEmptyEntries ) );
    (string Class, string Key)[] ranked = {
      ( "jh134t", "hold" ), ( "xprtag1600", "rush" ), ( "ojpill", "old" ),
      ( "cub-new", "cubNew" ), ( "cub-hold", "cubHold" ), ( "cub-over", "cubOver" ), ( "cub-exp", "cubExp" ),
      ( "crp-approved", "crpApproved" ), ( "crp-applied", "crpApplied" ), ( "crp-sent", "crpApplied" ),
      ( "crp-declined", "crpDeclined" ), ( "crp-hold", "crpHold" ), ( "crp-wait", "crpHold" ), ( "crp-none", "crpNone" ),
      ( "crp", "crp" ), ( "qdeal", "qdeal" ), ( "qarev", "qarev" ), ( "accw1696", "accw" ), ( "ogflag", "ogflag" ),
      ( "ogco", "ogco" ), ( "high", "high" ), ( "tp", "tp" ) };
    // The first match in table order wins, so a class listed earlier beats a more general one:
    // "crp crp-sent" gives "pill.crpApplied" because "crp-sent" comes before "crp". Some classes
    // share a key, such as "crp-wait" with "crp-hold".
    foreach ( var r in ranked ) if ( c.Contains( r.Class ) ) return "pill." + r.Key;
    // An empty string, or one with no known class, falls back to the "tp" pill style.
    return "pill.tp"; }
  /// <summary>
  /// Spacing between two styles, taken from their positions: b's top minus a's bottom. With a at Y
  /// 10 and H 20 and b at Y 44, the gap is 14, multiplied by Px; a gap of zero or less, or of 80 or
  /// more, uses the default d instead.
  /// </summary>
  float Gap( string a, string b, float d ) { var A = T.St( a ); float g = T.St( b ).Y - ( A.Y + A.H ); return ( g > 0 && g < 80 ? g : d ) * Px; }

  /// <summary>
  /// Left and right page margin, multiplied by Px like every other size here.
  /// </summary>
  float pad => 32 * Px;

  protected override void Draw( Graphics g ) {
    rowHits.Clear();
    // y starts higher by the scroll offset, so everything drawn moves up as the screen scrolls.
    var x = pad; float w = Width - pad * 2, y = 28 * Px - ScrollY;
    // An error replaces the whole page: only the message is drawn, the search box is hidden and
    // nothing below it is laid out.
    if ( !string.IsNullOrEmpty( M.Err ) ) { NK.T( g, M.Err, T.St( "hint" ), Px, x, y ); search.Visible = false; return; }
    var tt = T.St( "title" );
    NK.T( g, M.Title, tt, Px, x, y ); y += NK.LineH( tt, Px );
    if ( M.Sub.Length > 0 ) { y += Gap( "title", "sub", 4 ); NK.T( g, M.Sub, T.St( "sub" ), Px, x, y ); y += NK.LineH( T.St( "sub" ), Px ); }
    // Only the CRM pages get the Organisations | Contacts switch under the heading.
    if ( !M.IsJobs ) { y += 14 * Px; y = CrmSwitch( g, x, y ); }
    if ( M.Stats.Count > 0 ) {
      y += M.IsJobs ? Gap( "sub", "stat", 14 ) : 16 * Px;
      // n is at least 1, although the loop below only runs when there are stats.
      var s = T.St( "stat" ); int n = Math.Max( 1, M.Stats.Count );
      // Cards share the width equally after the 12px gaps: at Px 1, with w 900 and three stats,
      // each card is (900 - 24) / 3 = 292 wide.
      float gap = 12 * Px, cw = ( w - gap * ( n - 1 ) ) / n;
      // A fixed height from the style wins; otherwise a card is its vertical padding plus the
      // label line, 6px and the value line.
      float ch = s.H > 0 ? s.H * Px : s.PadY * 2 * Px + NK.LineH( T.St( "statLabel" ), Px ) + 6 * Px + NK.LineH( T.St( "statValue" ), Px );
      for ( int i = 0; i < M.Stats.Count; i++ ) {
        var r = new RectangleF( x + i * ( cw + gap ), y, cw, ch );
        NK.Box( g, r, s, Px );
        NK.T( g, M.Stats[ i ].Label, T.St( "statLabel" ), Px, r.X + s.PadX * Px, r.Y + s.PadY * Px, cw - s.PadX * 2 * Px );
        NK.T( g, M.Stats[ i ].Value, T.St( "statValue" ), Px, r.X + s.PadX * Px, r.Y + s.PadY * Px + NK.LineH( T.St( "statLabel" ), Px ) + 6 * Px, cw - s.PadX * 2 * Px ); }
      y += ch; }
    // The two page kinds have different control bars, and each returns the y below itself.
    y = M.IsJobs ? JobsBar( g, x, y, w ) : CrmBar( g, x, y, w );
    y += M.IsJobs ? Gap( "hint", "table", 12 ) : 12 * Px;
    y = Table( g, x, y, w );
    // The note line is plain text, then a link in the go colour that calls M.OnGo with
    // "iv-archive", then a full stop placed right after the link.
    if ( M.Note.Length > 0 ) { y += 10 * Px; var n = T.St( "hint" );
      float wd = NK.T( g, M.Note + " ", n, Px, x, y );
      float wl = NK.T( g, M.NoteLink, n, Px, x + wd, y, color: T.Color( "--go" ) );
      Hit( new RectangleF( x + wd, y, wl, NK.LineH( n, Px ) ), () => M.OnGo( "iv-archive" ) );
      NK.T( g, ".", n, Px, x + wd + wl, y ); y += NK.LineH( n, Px ); }
    // A timing line shown only in debug mode, with M.Ms to one decimal place.
    if ( M.Debug ) {
      y += 10 * Px;
      NK.T( g, $"Drawn from data (the web's own rules, no web page underneath) · {M.Ms:0.0} ms",
        new DTStyle( 10.5f, 400, 0, false, "", "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0 ), Px, x, y, color: T.Color( "--ink-2" ) );
      y += 16 * Px; }
    // Adding ScrollY back gives the full content height whatever the scroll position, with 40px
    // spare at the bottom.
    ContentH = y + ScrollY + 40 * Px;
  }

  // ── CRM tabs and search ───────────────────────────────────────────────────
  // Organisations | Contacts, the web's segmented control.  Jobs has its own row,
  // so this only runs for the two CRM pages.
  float CrmSwitch( Graphics g, float x, float y ) {
    // The wrapper style's PadX pads the segments on all four sides, vertically as well as
    // horizontally.
    var wrap = T.St( "tabs" );
    var opts = new[] { ( K: "orgs", L: "Organisations" ), ( K: "people", L: "Contacts" ) };
    // Each segment is measured in the style of its own state, then padded on both sides by the
    // plain tab's PadX.
    var ws = opts.Select( i => NK.W( g, i.L, T.St( M.Page == i.K ? "tabOn" : "tab" ), Px ) + T.St( "tab" ).PadX * 2 * Px ).ToArray();
    // Segments are at least 30px tall.
    float th = Math.Max( T.St( "tab" ).H, 30 ) * Px;
    var r = new RectangleF( x, y, ws.Sum() + wrap.PadX * 2 * Px, th + wrap.PadX * 2 * Px );
    NK.Box( g, r, wrap, Px );
    float cx = x + wrap.PadX * Px;
    for ( int i = 0; i < opts.Length; i++ ) {
      bool on = opts[ i ].K == M.Page;
      var st = T.St( on ? "tabOn" : "tab" );
      var b = new RectangleF( cx, y + wrap.PadX * Px, ws[ i ], th );
      NK.Box( g, b, st, Px );
      NK.T( g, opts[ i ].L, st, Px, cx + st.PadX * Px, b.Y + ( th - NK.LineH( st, Px ) ) / 2 );
      // The current tab gets no Hit, so only the other tab switches pages; the key is copied so
      // each closure keeps its own tab.
      var key = opts[ i ].K; if ( !on ) Hit( b, () => M.OnTab( key ) );
      cx += ws[ i ]; }
    // Returns the bottom of the whole control.
    return r.Bottom;
  }

  // the search field: a themed box with the magnifier, a drawn placeholder while it
  // is empty, and the real TextBox over it once it has focus or text
  float SearchBox( Graphics g, DTStyle s, float x, float y, string ph, float wMax ) {
    // Width is the style's width, at least 280, but never more than wMax; height is at least 36.
    float sw = Math.Min( wMax, Math.Max( s.W, 280 ) * Px ), sh = Math.Max( s.H, 36 ) * Px;
    searchBox = new RectangleF( x, y, sw, sh );
    NK.Box( g, searchBox, s, Px );
    // The magnifier is a 10px circle 18px in from the left, with a short handle toward its lower
    // right.
    using ( var ic = new Pen( T.Color( "--ink-2" ), 1.6f * Px ) ) {
      var c = new PointF( x + 18 * Px, y + sh / 2 - 1 * Px );
      g.DrawEllipse( ic, c.X - 5 * Px, c.Y - 5 * Px, 10 * Px, 10 * Px );
      g.DrawLine( ic, c.X + 3.6f * Px, c.Y + 3.6f * Px, c.X + 7 * Px, c.Y + 7 * Px ); }
    var f = s.Font( Px );
    search.Font = f;
    // The TextBox takes the box's font and colours so it blends into the drawn box; a style
    // without a background uses the surface colour.
    search.BackColor = s.HasBg ? s.BgC : T.Color( "--surface" );
    search.ForeColor = s.FgC;
    // The text area starts 34px in, past the magnifier, ends 12px short of the right edge, and is
    // centred on the font height.
    var ib = new Rectangle( (int)( x + 34 * Px ), (int)( y + ( sh - f.GetHeight() ) / 2 ), (int)( sw - 46 * Px ), (int)Math.Ceiling( f.GetHeight() ) + 2 );
    // an empty field shows the web's placeholder; a typed one is the search box itself
    bool live = search.Focused || search.Text.Length > 0;
    // The placeholder is drawn in the muted colour, and clicking the box shows and focuses the
    // TextBox under an I-beam cursor.
    if ( !live ) { NK.T( g, ph, s, Px, ib.X, y + ( sh - NK.LineH( s, Px ) ) / 2, ib.Width, T.Color( "--ink-2" ) );
      Hit( searchBox, () => { search.Visible = true; search.Focus(); }, cursor: Cursors.IBeam ); }
    // only move the TextBox when its bounds have changed
    if ( search.Bounds != ib ) search.Bounds = ib;
    // The real control does not scroll with the drawing, so it is also hidden once its bounds
    // leave the top or bottom of the screen.
    search.Visible = live && ib.Bottom > 0 && ib.Top < Height;
    // Returns the bottom of the box, which callers use as the lower edge of the search row.
    return y + sh; }

  // a themed <select>: the current option, a caret, and a pop of the options
  void Select( Graphics g, RectangleF r, DTStyle s, List< ( string V, string L )> opts, string cur, Action< string > pick ) {
    NK.Box( g, r, s, Px );
    // FirstOrDefault on these tuples gives a default tuple whose L is null, so the label falls
    // back to the first option's label, then to "" when there are no options.
    string shown = opts.FirstOrDefault( o => o.V == cur ).L ?? opts.FirstOrDefault().L ?? "";
    // The text keeps 34px clear on the right for the caret.
    NK.T( g, shown, s, Px, r.X + Math.Max( 10, s.PadX + 4 ) * Px, r.Y + ( r.Height - NK.LineH( s, Px ) ) / 2, r.Width - 34 * Px );
    NK.Chevron( g, r.Right - 14 * Px, r.Y + r.Height / 2, 8 * Px, s.FgC );
    // The pop marks the current value, and the chosen value is passed to pick.
    Hit( r, () => NK.Pop( this, opts.Select( o => ( o.L, o.V == cur, new Action( () => pick( o.V ) ) ) ) ) ); }
  /// <summary>
  /// Wide enough for the longest option plus its left padding and 24px for the caret, and never
  /// narrower than the style width or 80.
  /// </summary>
  float SelW( Graphics g, DTStyle s, List< ( string V, string L )> opts )
    => Math.Max( Math.Max( 80, s.W ) * Px, opts.Select( o => NK.W( g, o.L, s, Px ) ).DefaultIfEmpty( 0 ).Max() + ( Math.Max( 10, s.PadX + 4 ) + 24 ) * Px );

  // ── CRM filter row ────────────────────────────────────────────────────────
  // The search with the page's buttons right of it, or wrapping under it when they do
  // not fit.  On Organisations the filter panel and the count line follow.
  float CrmBar( Graphics g, float x0, float y, float w ) {
    y += 16 * Px;
    // The search takes at most 45% of the width, and its placeholder depends on the page.
    float top = SearchBox( g, T.St( "ogSearch" ), x0, y, M.Page == "orgs" ? "Search organisations, ABN or phone" : "Search name, email, phone or organisation", w * 0.45f );
    var btns = M.Btns.Select( b => { var st = T.St( b.Go ? "btnGo" : "btn" );
      // Each button is its padded label width and at least 34px tall, in the go style when
      // flagged.
      return ( b, st, W: NK.W( g, b.Label, st, Px ) + st.PadX * 2 * Px, H: Math.Max( st.H, 34 ) * Px ); }).ToList();
    float bw = 10 * Px;
    // The buttons, plus a 10px gap for each, must fit between the search's right edge and the
    // right margin.
    if ( btns.Count > 0 && btns.Sum( q => q.W ) + bw * btns.Count <= x0 + w - searchBox.Right ) {
      // they fit beside the search: right aligned, centred on it
      float bx = x0 + w;
      // Buttons are placed leftward from the right edge in reverse order, so the last one ends at
      // the margin and the row still reads in list order.
      foreach ( var q in btns.AsEnumerable().Reverse() ) { bx -= q.W;
        // Here top is the search's bottom and y its top, so each button is centred on the search
        // box's height.
        var r2 = new RectangleF( bx, top + ( y - top - q.H ) / 2, q.W, q.H );
        NK.Box( g, r2, q.st, Px );
        NK.T( g, q.b.Label, q.st, Px, r2.X + q.st.PadX * Px, r2.Y + ( q.H - NK.LineH( q.st, Px ) ) / 2 );
        var id = q.b.Id; Hit( r2, () => M.OnBtn( id, M.Page ) ); bx -= bw; }
      y = top; }
    else {
      y = top;
      float bx2 = x0, brow = 0;
      if ( btns.Count > 0 ) y += 12 * Px;
      foreach ( var q in btns ) {
        // A button wraps to a new row when it would pass the right edge, unless it is first on its
        // row, which is always placed even when wider than w.
        if ( bx2 > x0 && bx2 + q.W > x0 + w ) { bx2 = x0; y += brow + bw; brow = 0; }
        var r2 = new RectangleF( bx2, y, q.W, q.H );
        NK.Box( g, r2, q.st, Px );
        NK.T( g, q.b.Label, q.st, Px, r2.X + q.st.PadX * Px, r2.Y + ( q.H - NK.LineH( q.st, Px ) ) / 2 );
        var id = q.b.Id;
        Hit( r2, () => M.OnBtn( id, M.Page ) );
        bx2 += q.W + bw; brow = Math.Max( brow, q.H ); }
      y += brow; }
    // Contacts stop after the buttons; the filter panel and the count line are for organisations
    // only.
    if ( M.Page != "orgs" ) return y;
    y += 16 * Px;
    // the web's .ogflt: one rounded panel, its controls wrapping the way flex-wrap would
    var ft = T.St( "ogFilters" );
    // each control is a label over its box, so a row is the label plus the box
    DTStyle lab = T.St( "ogLabel" ), se = T.St( "ogSelect" );
    float sh = Math.Max( se.H, 34 ) * Px, labH = NK.LineH( lab, Px ) + 4 * Px;
    // Each control is sized now and drawn later through its delegate, because the panel's height
    // depends on how many rows the widths wrap into.
    var items = new List< ( float W, Action< float, float > Draw ) >();

    // Company: the parent company pick, its name in bold with a caret, tinted when set
    {
      // Filters live in M.F under string keys, and a missing key means no filter.
      string cur = M.F.TryGetValue( "co", out var X ) ? X : "";
      // A value not found in CoOpts shows as the raw value, and no value shows "All".
      string name = cur.Length != 0 ? M.CoOpts.FirstOrDefault( o => o.V == cur ).L ?? cur : "All";
      // A copy of the select style with weight 700, used for the company name.
      var bold = new DTStyle( se.Size, 700, se.Track, false, se.Fg, se.Bg, se.Border, se.Bw, se.Radius,
        se.PadX, se.PadY, se.H, se.W, 0, 0, 0 );
      float px0 = Math.Max( 10, se.PadX + 2 ) * Px;
      // Width is padding, "Company: ", the bold name, 16px for the caret and its gap, then padding
      // again.
      float cw = px0 + NK.W( g, "Company: ", se, Px ) + NK.W( g, name, bold, Px ) + 6 * Px + 10 * Px + px0;
      items.Add( ( cw, ( ix, iy ) => {
        var r = new RectangleF( ix, iy + labH, cw, sh );
        // Tinted with the soft go colour while a company is chosen.
        NK.Box( g, r, se, Px, cur.Length > 0 ? T.Color( "--go-soft" ) : null );
        float ty = r.Y + ( sh - NK.LineH( se, Px ) ) / 2;
        float label = NK.T( g, "Company: ", se, Px, r.X + px0, ty );
        float after = NK.T( g, name, bold, Px, r.X + px0 + label, ty );
        NK.Chevron( g, r.X + px0 + label + after + 10 * Px, r.Y + sh / 2, 6 * Px, se.FgC );
        Hit( r, () => {
          // The empty value is listed as "All companies", and picking it removes the filter.
          var opts = M.CoOpts.Select< ( string V, string L ), ( string, bool, Action ) >( o => (
            o.V.Length == 0 ? "All companies" : o.L, o.V == cur,
            () => { if ( o.V.Length == 0 ) M.F.Remove( "co" ); else M.F[ "co" ] = o.V; M.Refresh(); Invalidate(); } ) );
          NK.Pop( this, opts ); }, "Company" ); } ) );

      // Views: the saved filter sets behind a star
      float vw = px0 + 14 * Px + 6 * Px + NK.W( g, "Views", se, Px ) + px0;
      items.Add( ( vw, ( ix, iy ) => {
        var r = new RectangleF( ix, iy + labH, vw, sh );
        NK.Box( g, r, se, Px );
        NK.Star( g, r.X + px0 + 7 * Px, r.Y + sh / 2, 13 * Px, T.Color( "--go" ) );
        NK.T( g, "Views", se, Px, r.X + px0 + 20 * Px, r.Y + ( sh - NK.LineH( se, Px ) ) / 2 );
        Hit( r, ViewsMenu, "Save these filters, or use a saved set" ); } ) );
    }

    // A labelled dropdown filter; picking the empty value ("Any") removes the key, which turns
    // that filter off.
    void SegItem( string k, string l, List< ( string V, string L )> o ) {
      string cur = M.F.TryGetValue( k, out var X ) ? X : "";
      // as wide as the longest option or the label above it
      float sw = Math.Max( SelW( g, se, o ), NK.W( g, l, lab, Px ) );
      items.Add( ( sw, ( ix, iy ) => {
        NK.T( g, l, lab, Px, ix, iy );
        Select( g, new RectangleF( ix, iy + labH, sw, sh ), se, o, cur, nv => {
          if ( nv.Length == 0 ) M.F.Remove( k ); else M.F[ k ] = nv; M.Refresh(); Invalidate(); } ); } ) ); }

    // A toggle chip: on stores "1" and off removes the key; the chip is centred against the select
    // boxes' height so it lines up with them.
    void ChipItem( string k, string l ) {
      bool on = M.F.TryGetValue( k, out var X ) && X == "1";
      var s = T.St( "ogChip" );
      float cw = NK.W( g, l, s, Px ) + s.PadX * 2 * Px, ch = Math.Max( s.H, 30 ) * Px;
      items.Add( ( cw, ( ix, iy ) => {
        var r = new RectangleF( ix, iy + labH + ( sh - ch ) / 2, cw, ch );
        NK.Box( g, r, s, Px, on ? T.Color( "--go" ) : null );
        NK.T( g, l, s, Px, r.X + s.PadX * Px, r.Y + ( ch - NK.LineH( s, Px ) ) / 2, color: on ? Color.White : null );
        Hit( r, () => { if ( on ) M.F.Remove( k ); else M.F[ k ] = "1"; M.Refresh(); Invalidate(); } ); } ) ); }

    // the saved views as one menu.  Apply replaces the filters, the list/cards
    // mode survives it.
    void ViewsMenu() {
      var views = M.Views();
      var opts = new List< ( string, bool, Action ) >();
      foreach ( var v in views ) {
        string nm = v.Name;
        opts.Add( ( nm, false, () => {
          // The list/cards mode is set aside before the clear and restored after the copy, so
          // applying a view never changes it.
          string mode = M.F.TryGetValue( "mode", out var X ) ? X : null;
          M.F.Clear();
          foreach ( var kv in v.F ) M.F[ kv.Key ] = kv.Value;
          if ( mode != null ) M.F[ "mode" ] = mode; M.Refresh(); Invalidate(); } ) ); }
      // With no saved views, a placeholder entry whose action does nothing stands in the list.
      if ( views.Count == 0 ) opts.Add( ( "No saved views yet", false, static () => { } ) );
      // An entry with an empty label and no action sits between the views and the save and delete
      // entries.
      opts.Add( ( "", false, null ) );
      opts.Add( ( "Save these filters…", false, Save ) );
      foreach ( var v in views ) { string nm = v.Name;
        // One delete entry for each saved name, calling ViewSave with true.
        opts.Add( ( "Delete " + nm, false, () => { M.ViewSave( nm, true ); Invalidate(); } ) ); }
      NK.Pop( this, opts ); }

    void Save() {
      // A blank or whitespace-only answer saves nothing; other names are trimmed before saving.
      string nm = NativePdfTextBox.Ask( FindForm(), "Name these filters", "e.g. Missing details, Harbour Fabrication", "Save", "" );
      if ( !string.IsNullOrWhiteSpace( nm ) ) { M.ViewSave( nm.Trim(), false ); Invalidate(); } }

    // the web's flex gap:10px in .ogflt
    float gapx = 10 * Px;

    // the vertical gap between wrapped rows of the panel
    float rowGap = 12 * Px;
    SegItem( "jobs", "Jobs", new List< ( string, string )>{ ( "", "Any" ), ( "with", "Has jobs" ), ( "none", "No jobs" ) } );
    SegItem( "won", "Won", new List< ( string, string )>{ ( "", "Any" ), ( "won", "Has won work" ), ( "none", "Nothing won" ) } );
    SegItem( "last", "Last order", new List< ( string, string )>{ ( "", "Any" ), ( "90", "In the last 3 months" ), ( "365", "In the last 12 months" ), ( "old", "Over 12 months ago" ) } );
    ChipItem( "missing", "Missing details" );
    ChipItem( "noAcc", "No Accounts contact" );
    SegItem( "sort", "Sort", new List< ( string, string )>{ ( "", "Name A–Z" ), ( "won", "Won $" ), ( "jobs", "Most jobs" ), ( "last", "Last order" ), ( "added", "Recently added" ) } );

    // lay the controls out the way a wrapping flex row would; the List | Cards switch
    // sits at the right end of the last row, so its width is reserved there
    var pivot = new[] { ( K: "list", L: "List" ), ( K: "cards", L: "Cards" ) }
      .Select( m => { bool on = ( M.F.TryGetValue( "mode", out var V ) ? V : "list" ) == m.K;
        var st = T.St( on ? "ogModeOn" : "ogMode" );
        return ( m.K, m.L, On: on, St: st, Tw: NK.W( g, m.L, st, Px ) + st.PadX * 2 * Px ); } ).ToList();
    float pivW = pivot.Sum( a => a.Tw );
    float n0 = x0 + w - ft.PadX * Px;
    var rows = new List< ( float X, int R )>();
    float cx2 = x0 + ft.PadX * Px; int rowN = 0;
    for ( int i = 0; i < items.Count; i++ ) {
      // The last control's limit is cut short by the switch's width and two gaps, so the List |
      // Cards switch can follow it on the same row.
      float limit = n0 - ( i == items.Count - 1 ? pivW + gapx * 2 : 0 );
      // A control wraps when it would pass its limit, unless it is first on its row.
      if ( cx2 > x0 + ft.PadX * Px && cx2 + items[ i ].W > limit ) { cx2 = x0 + ft.PadX * Px; rowN++; }
      rows.Add( ( cx2, rowN ) ); cx2 += items[ i ].W + gapx; }
    // If the switch would still pass the right edge after the last control, it gets a row of its
    // own.
    if ( cx2 + pivW > n0 ) rowN++;
    // Height is the padding, one label-plus-box band for each row, and rowGap between bands: two
    // rows give 2·PadY + 2·(labH + sh) + rowGap.
    var frame = new RectangleF( x0, y, w, ft.PadY * 2 * Px + ( rowN + 1 ) * ( labH + sh ) + rowN * rowGap );
    NK.Box( g, frame, ft, Px );
    float fy0 = y + ft.PadY * Px;
    // Controls are drawn in order at their computed x and row.
    for ( int i = 0; i < items.Count; i++ ) items[ i ].Draw( rows[ i ].X, fy0 + rows[ i ].R * ( labH + sh + rowGap ) );
    // the List | Cards switch at the right end of the last row
    float fX = n0 - pivW, fy = fy0 + rowN * ( labH + sh + rowGap ) + labH;
    {
      // The switch is as tall as its tallest segment, at least 30px, centred on the select boxes
      // and outlined as one rounded shape.
      float ph = pivot.Max( a => Math.Max( a.St.H, 30 ) ) * Px;
      var wrap = new RectangleF( fX, fy + ( sh - ph ) / 2, pivW, ph );
      using ( var p = NK.Round( wrap, 10 * Px ) ) using ( var pen = new Pen( T.Color( "--line" ), 1 ) ) g.DrawPath( pen, p );
      float cx = fX;
      foreach ( var ( k, l, _, st, tw ) in pivot ) {
        float sh2 = Math.Max( st.H, 30 ) * Px;
        var rr = new RectangleF( cx, fy + ( sh - sh2 ) / 2, tw, sh2 );
        NK.Box( g, rr, st, Px );
        NK.T( g, l, st, Px, rr.X + st.PadX * Px, rr.Y + ( sh2 - NK.LineH( st, Px ) ) / 2 );
        // "list" is the default, so choosing it removes the key rather than storing it.
        Hit( rr, () => { if ( k == "list" ) M.F.Remove( "mode" ); else M.F[ "mode" ] = k; M.Refresh(); Invalidate(); } );
        cx += tw; } }
    // the count line under the panel, with a link that ticks or clears every row
    y = frame.Bottom + 10 * Px;
    var cs = T.St( "ogCount" );
    // Counts are grouped in en-AU style, so 1234 shows as "1,234".
    var au = CultureInfo.GetCultureInfo( "en-AU" );
    // The "N of Total" form is used only when the shown rows differ from the total.
    string count = M.Rows.Count == M.Total ? M.Total.ToString( "N0", au ) + " organisations"
      : M.Rows.Count.ToString( "N0", au ) + " of " + M.Total.ToString( "N0", au ) + " organisations";
    float cwid = NK.T( g, count, cs, Px, x0, y );
    if ( M.Rows.Count > 0 ) {
      // Worked out at paint time, so the link reads "Clear the ticks" once every shown row is
      // ticked.
      bool all = M.Rows.All( r => M.Sel.Contains( r.Id ) );
      string tl = all ? "Clear the ticks" : "Tick all " + M.Rows.Count.ToString( "N0", au );
      NK.T( g, " · ", cs, Px, x0 + cwid, y );
      float lx = x0 + cwid + NK.W( g, " · ", cs, Px );
      float lw = NK.T( g, tl, cs, Px, lx, y );
      float uy = y + NK.LineH( cs, Px ) - 3 * Px;
      using ( var pen = new Pen( cs.FgC, 1 ) ) g.DrawLine( pen, lx, uy, lx + lw, uy );
      Hit( new RectangleF( lx, y, lw, NK.LineH( cs, Px ) ), () => {
        // Clearing removes every tick, including ticks on rows hidden by filters, while ticking
        // adds only the shown rows.
        if ( all ) M.Sel.Clear(); else foreach ( var r in M.Rows ) M.Sel.Add( r.Id );
        Invalidate(); } ); }
    return y + NK.LineH( cs, Px );
  }

  // ── Jobs bar ──────────────────────────────────────────────────────────────
  // [export] → [status tabs] → [search] → [Sort by + select + dir]
  float JobsBar( Graphics g, float x0, float y, float w ) {
    // 1. export, right aligned on its own little row
    if ( M.Exp is bool xls ) {
      // M.Exp is a nullable flag: null hides Export, true offers Excel, CSV and PDF, and false
      // offers PDF only.
      y += Gap( "stat", "exp", 26 );
      var es = T.St( "exp" );
      float ew = NK.W( g, "Export", es, Px ) + es.PadX * 2 * Px + 20 * Px;   // 20px is the icon + gap
      float eh = Math.Max( es.H, 30 ) * Px;
      var er = new RectangleF( x0 + w - ew, y, ew, eh );
      NK.Box( g, er, es, Px );
      // the download glyph (arrow into a tray)
      using ( var ic = new Pen( es.FgC, 1.6f * Px ) ) {
        float cx = er.X + es.PadX * Px + 6 * Px;
        g.DrawLine( ic, cx, er.Y + eh * .28f, cx, er.Y + eh * .62f );
        g.DrawLines( ic, new[] { new PointF( cx - 4 * Px, er.Y + eh * .48f ),
          new PointF( cx, er.Y + eh * .62f ), new PointF( cx + 4 * Px, er.Y + eh * .48f ) } );
        g.DrawLine( ic, cx - 5 * Px, er.Y + eh * .74f, cx + 5 * Px, er.Y + eh * .74f ); }
      NK.T( g, "Export", es, Px, er.X + es.PadX * Px + 18 * Px, er.Y + ( eh - NK.LineH( es, Px ) ) / 2 );
      // The menu is filtered by that flag, and each choice calls M.OnExport with its format key
      // and the current query.
      Hit( er, () => NK.Pop( this, new[] { ( L: "Excel", K: "xlsx" ), ( L: "CSV", K: "csv" ), ( L: "PDF", K: "pdf" ) }
          .Where( o => xls || o.K == "pdf" )
          .Select( o => ( o.L, false, new Action( () => M.OnExport( o.K, M.Q ) ) ) ) ),
        xls ? "Excel, CSV or PDF" : "PDF (Excel and CSV need the Excel permission)" );
      y += eh; }
    // The gap above the tabs is measured from the export button when one is drawn, otherwise from
    // the stats.
    y += M.Exp != null ? Gap( "exp", "tabs", 30 ) : Gap( "stat", "tabs", 30 );
    // 2. status tabs are ONE rounded box: a tab is a segment of it with its count pill
    var wrap = T.St( "tabs" );
    var on0 = T.St( "tabOn" );
    var tabSt = T.St( "tab" );
    float th = Math.Max( tabSt.H, 30 ) * Px;
    // the gap between tabs, read from the measured tab positions
    float bw = Math.Max( 0, ( on0.X - ( tabSt.X + tabSt.W ) ) );
    bw = ( bw < 40 ? bw : 4 ) * Px;
    var pre = M.Tabs.Select( t => { bool on = t.Id == M.Page;
      DTStyle st = T.St( on ? "tabOn" : "tab" ), cs = T.St( on ? "tabCountOn" : "tabCount" );
      float cw = NK.W( g, t.Count.ToString(), cs, Px ) + cs.PadX * 2 * Px;
      // A tab's width is its label, 8px, its count pill, and the tab's padding on both sides.
      return ( T: t, On: on, St: st, Cs: cs, Cw: cw, W: NK.W( g, t.Label, st, Px ) + 8 * Px + cw + st.PadX * 2 * Px ); } ).ToList();
    // The total is every tab's width plus one gap between each neighbouring pair.
    float tabTotal = pre.Sum( p => p.W ) + bw * Math.Max( 0, pre.Count - 1 );
    float bx = x0 + wrap.PadX * Px;
    // the box is the tabs' own extent plus its padding
    var bg = new RectangleF( x0, y, tabTotal + wrap.PadX * 2 * Px, th + wrap.PadX * 2 * Px );
    NK.Box( g, bg, wrap, Px );
    foreach ( var p in pre ) {
      var tr = new RectangleF( bx, y + wrap.PadX * Px, p.W, th );
      NK.Box( g, tr, p.St, Px );
      float wl = NK.T( g, p.T.Label, p.St, Px, bx + p.St.PadX * Px, tr.Y + ( th - NK.LineH( p.St, Px ) ) / 2 );
      // The count pill is at least 18px tall and sits, vertically centred, 8px after the label.
      float ch = Math.Max( p.Cs.H, 18 ) * Px, cwd = p.Cw;
      var cr = new RectangleF( bx + p.St.PadX * Px + wl + 8 * Px, tr.Y + ( th - ch ) / 2, cwd, ch );
      NK.Box( g, cr, p.Cs, Px );
      NK.T( g, p.T.Count.ToString(), p.Cs, Px, cr.X + p.Cs.PadX * Px, cr.Y + ( ch - NK.LineH( p.Cs, Px ) ) / 2 );
      var id = p.T.Id;
      // Only inactive tabs get a Hit.
      if ( !p.On ) Hit( tr, () => M.OnTab( id ) );
      bx += p.W + bw; }
    y = bg.Bottom + Gap( "tabs", "search", 20 );
    // The jobs search takes at most half the width.
    float top = SearchBox( g, T.St( "search" ), x0, y, "Search job no., project or client", w * 0.5f );
    // 3. Sort by + select + direction
    if ( M.SortOpts.Count > 0 ) {
      var sstyle = T.St( "select" ); float ssw = SelW( g, sstyle, M.SortOpts );
      float sh = Math.Max( sstyle.H, 34 ) * Px;
      var sdir = T.St( "sortDir" ); float db = Math.Max( sdir.W, 30 ) * Px;
      // A square direction button at the right edge, at least 30px, centred on the search row.
      var dr = new RectangleF( x0 + w - db, y + ( top - y - db ) / 2, db, db );
      NK.Box( g, dr, sdir, Px );
      // the arrow, straight for ascending and turned for descending
      NK.Arrow( g, dr.X + db / 2, dr.Y + db / 2, 11 * Px, sdir.FgC, M.SortD == 1 );
      // Toggles between 1 and -1; any value other than 1 becomes 1.
      Hit( dr, () => { M.SortD = M.SortD == 1 ? -1 : 1; M.Refresh(); Invalidate(); } );
      // The select sits 10px left of the button, and the "Sort by" label ends 10px left of the
      // select, right aligned.
      var sr = new RectangleF( dr.X - 10 * Px - ssw, y + ( top - y - sh ) / 2, ssw, sh );
      Select( g, sr, sstyle, M.SortOpts, M.SortK, nv => { M.SortK = nv; M.Refresh(); Invalidate(); } );
      var sll = T.St( "sortLabel" );
      NK.T( g, "Sort by", sll, Px, sr.X - 10 * Px, y + ( top - y - NK.LineH( sll, Px ) ) / 2, right: true ); }
    y = top;
    // the hint sits under the search / "Sort by" row, on the left
    if ( M.Hint.Length > 0 ) { y += Gap( "search", "hint", 10 ); NK.T( g, M.Hint, T.St( "hint" ), Px, x0, y, w ); y += NK.LineH( T.St( "hint" ), Px ); }
    return y;
  }

  // ── table ─────────────────────────────────────────────────────────────────
  // the initials of the first two words of the name in a soft circle
  void Avatar( Graphics g, float x, float y, string name ) {
    var st = T.St( "avatar" );
    // The circle is the style's width, at least 28px.
    float s = Math.Max( st.W, 28 ) * Px;
    // Takes the first letter of up to two words; empty entries are dropped, so each word has a
    // first character, and an empty name gives no initials.
    string ini = string.Concat( name.Split( ' ', StringSplitOptions.RemoveEmptyEntries ).Take( 2 )
      .Select( (w) => char.ToUpperInvariant( w[ 0 ] ) ) );
    using ( var b = new SolidBrush( st.HasBg ? st.BgC : T.Color( "--go-soft" ) ) ) g.FillEllipse( b, x, y, s, s );
    float iw = NK.W( g, ini, st, Px );
    NK.T( g, ini, st, Px, x + ( s - iw ) / 2, y + ( s - NK.LineH( st, Px ) ) / 2 );
  }


  /// <summary>
  /// Width covers the text plus padding and border on both sides.
  /// </summary>
  float PillW( Graphics g, HLPillW p ) { var s = T.St( PillKey( p.Cls ) ); return NK.W( g, p.T, s, Px ) + s.PadX * 2 * Px + s.Bw * 2 * Px; }

  /// <summary>
  /// A pill goes on the head line when it is not a sub pill, or on Organisations when its class
  /// string contains "ogflag" or "tp" anywhere; every other pill goes on the sub line.
  /// </summary>
  bool Top( HLPillW p ) => !p.Sub || M.Page == "orgs" && ( p.Cls.Contains( "ogflag" ) || p.Cls.Contains( "tp" ) );
  // a column's widths: the least it can shrink to (its widest word or pill), its
  // natural width unwrapped, and the bare word floor
  ( float Min, float Nat, float Floor ) Natural( Graphics g, int i ) {
    var cl = T.St( "cell" );
    float pads = cl.PadX * 2 * Px;
    var ms = i == 0 ? T.St( "main" ) : cl;
    var ss = T.St( "second" );
    var hs = T.St( M.IsJobs ? "head" : "ogHead" );
    // The header label seeds both the shrink width and the natural width.
    float min = NK.W( g, M.Cols[ i ].Label, hs, Px );   // the header never wraps or shrinks
    float nat = min;
    // Only the first 300 rows are measured.
    foreach ( var r in M.Rows.Take( 300 ) ) {
      if ( i >= r.Cells.Count ) continue;
      var c = r.Cells[ i ];
      // With no head text, the sub text becomes the head and there is no sub line; Cell splits the
      // text the same way.
      string head = c.T.Length == 0 ? c.S : c.T, sub = c.T.Length == 0 ? "" : c.S;
      var topPill = c.P.Where( p => Top( p ) ).Select( p => PillW( g, p ) ).ToList();
      var inl = c.P.Where( p => !Top( p ) ).Select( p => PillW( g, p ) ).ToList();
      // Head line width is the text plus each head-line pill and 6px.
      float a = NK.W( g, head, ms, Px ) + topPill.Sum( x => x + 6 * Px );
      float sT = ( sub.Length == 0 ? 0 : NK.W( g, sub, ss, Px ) ) + inl.Sum( x => x + 6 * Px );
      nat = Math.Max( nat, Math.Max( a, sT ) );
      var parts = head.Split( ' ' ).Select( (x) => NK.W( g, x, ms, Px ) )
               .Concat( sub.Split( ' ' ).Select( (x) => NK.W( g, x, ss, Px ) ) );
      // The shrink width is the widest single word or pill, because lines wrap only between words.
      min = Math.Max( min, Math.Max( parts.DefaultIfEmpty( 0 ).Max(), topPill.Concat( inl ).DefaultIfEmpty( 0 ).Max() ) ); }
    float floor = min;
    // a narrow column keeps its whole natural width
    if ( i > 0 && nat <= 160 * Px ) { nat += 6 * Px; min = Math.Max( min, nat ); }
    // On CRM pages the first column makes room in all three widths for the avatar and its 10px
    // gap.
    if ( i == 0 && M.Page != "" && !M.IsJobs ) { float av = ( T.St( "avatar" ).W + 10 ) * Px; min += av; nat += av; floor += av; }
    // Cell padding is added on both sides of each width.
    return ( min + pads, nat + pads, floor + pads ); }

  // fit the columns to the width: each between its shrink width and its natural width,
  // the actions column riding along as the last one
  ( float Tick, float[] W, float End ) Widths( Graphics g, float full, bool ticks ) {
    int n = M.Cols.Count;
    // A 44px tick column when ticks are on.
    float tick = ticks ? 44 * Px : 0;
    var k = T.St( "kebab" );
    // The actions column is the kebab width (at least 30), plus 32 more on jobs, plus cell
    // padding.
    float acts = ( ( M.IsJobs ? 32 : 0 ) + Math.Max( k.W, 30 ) + T.St( "cell" ).PadX * 2 ) * Px;
    if ( n == 0 ) return ( tick, Array.Empty< float >(), acts );
    var nat = Enumerable.Range( 0, n ).Select( (i) => Natural( g, i ) ).ToList();
    // too wide even at the shrink widths: drop to the bare word floor
    if ( nat.Sum( x => x.Min ) + acts >= Math.Max( 100 * Px, full - tick ) )
      nat = nat.Select( x => ( x.Floor, x.Nat, x.Floor ) ).ToList();
    var lo = nat.Select( x => x.Min ).Append( acts ).ToList();
    var hi = nat.Select( x => x.Nat ).Append( acts ).ToList();
    float avail = Math.Max( 100 * Px, full - tick );
    float sMin = lo.Sum(), sMax = hi.Sum();
    List< float > w;
    // When every natural width fits, each column grows in proportion: with naturals summing 360
    // and 450 available, a 200 column becomes 250.
    if ( sMax <= avail ) w = hi.Select( x => x + ( avail - sMax ) * x / Math.Max( 1, sMax ) ).ToList();
    else if ( sMin >= avail ) w = lo.Select( x => x * avail / Math.Max( 1, sMin ) ).ToList();
    else w = lo.Zip( hi, ( a, b ) => a + ( b - a ) * ( avail - sMin ) / Math.Max( 1, sMax - sMin ) ).ToList();
    // The actions column was appended last, so it is taken back off the end.
    float act = w[ ^1 ]; w.RemoveAt( w.Count - 1 );
    return ( tick, w.ToArray(), act ); }

  // ── selection tick ────────────────────────────────────────────────────────
  void Tick( Graphics g, float x, float y, bool on, Action< bool > set ) {
    var r = new RectangleF( x, y, 18 * Px, 18 * Px );
    // the selected state is a green box with a white stroked check
    using ( var p = NK.Round( r, 4 * Px ) ) {
      // Unticked, it fills with the tick style's background when the style has one, otherwise with
      // the surface colour.
      using ( var b = new SolidBrush( on ? T.Color( "--go" ) : ( T.St( "tick" ).HasBg ? T.St( "tick" ).BgC : T.Color( "--surface" ) ) ) ) g.FillPath( b, p );
      using ( var pen = new Pen( on ? T.Color( "--go" ) : T.Color( "--line" ), 1.5f * Px ) ) g.DrawPath( pen, p );
      if ( on ) using ( var pen = new Pen( Color.White, 2.2f * Px ) { StartCap = LineCap.Round, EndCap = LineCap.Round } )
        g.DrawLines( pen, new[] { new PointF( r.X + 4.5f * Px, r.Y + 9.5f * Px ),
          new PointF( r.X + 7.8f * Px, r.Y + 12.8f * Px ), new PointF( r.X + 13.5f * Px, r.Y + 5.5f * Px ) } );
      // The Hit area reaches 6px past each side, making a 30px square, and passes set the opposite
      // of the drawn state.
      Hit( RectangleF.Inflate( r, 6 * Px, 6 * Px ), () => set( !on ) ); } }

  void Kebab( Graphics g, RectangleF r, HLRowW row ) {
    using ( var b = new SolidBrush( T.St( "kebab" ).FgC ) ) {
      float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, d = 3.4f * Px;
      // Three dots stacked 5.5px apart around the centre.
      for ( int i = -1; i <= 1; i++ ) g.FillEllipse( b, cx - d / 2, cy + i * 5.5f * Px - d / 2, d, d ); }
    Hit( r, () => PopRow( row ), "Actions" );
  }

  // the row's own actions menu, shared by the kebab button and the right-click on a row
  void PopRow( HLRowW r ) {
    // "Open" is always first and opens M.OpenKind with the row's id.
    var opts = new List< (string, bool, Action) > { ( "Open", false, new Action( () => M.OnOpen( M.OpenKind, r.Id ) ) ) };
    // The row's own actions follow after a separator, only when it has any.
    if ( r.Acts.Count > 0 ) { opts.Add( ( "", false, null ) );
      // Each action name is copied so its closure keeps its own name.
      foreach ( var a in r.Acts ) { string A = a; opts.Add( ( A, false, () => M.OnAct( r.Id, M.Page, A ) ) ); } }
    opts.Add( ( "", false, null ) );
    bool on = M.Sel.Contains( r.Id );
    // The tick state captured when the menu opens decides whether the entry adds or removes the
    // row.
    opts.Add( ( on ? "Untick" : "Tick", false, new Action( () => { if ( on ) M.Sel.Remove( r.Id ); else M.Sel.Add( r.Id ); Invalidate(); } ) ) );
    NK.Pop( this, opts ); }

  // a cell: the head line (wrapped to three lines when too wide, right aligned for a
  // number column) with its pills, then the sub line with the inline and end pills.
  // Returns the height it took.
  float Cell( Graphics g, HLCellW c, bool first, bool num, float x, float y, float w ) {
    var main = first ? T.St( "main" ) : T.St( "cell" );
    var second = T.St( "second" );
    // Same split as in Natural: with no head text, the sub text is drawn as the head.
    string head = c.T.Length == 0 ? c.S : c.T, sub = c.T.Length == 0 ? "" : c.S;
    // Head-line pills are the non-sub pills, then the sub pills Top accepts; non-sub pills always
    // pass Top, so no pill lands in two lists.
    var top = c.P.Where( p => !p.Sub ).Concat( c.P.Where( p => p.Sub && Top( p ) ) ).ToList();
    var inl = c.P.Where( p => !Top( p ) && !p.End ).ToList();
    // Pills off the head line split into inline ones before the sub text and end ones after it.
    var rgt = c.P.Where( p => !Top( p ) && p.End ).ToList();
    float top0 = y, lh = NK.LineH( main, Px );
    float headW = NK.W( g, head, main, Px );
    float topW = top.Sum( p => PillW( g, p ) + 6 * Px );
    // If the head plus its pills fits, the head itself fits; so a head only wraps here when there
    // are no pills, and pills drawn after headW always follow a one-line head.
    if ( headW + topW <= w || top.Count == 0 ) {
      // Number columns are drawn from the right edge x + w.
      foreach ( var ln in ( headW > w ? NK.Wrap( g, head, main, Px, w, 3 ) : new List< string >{ head } ) ) { NK.T( g, ln, main, Px, num ? x + w : x, y, w, null, num ); y += lh; }
      if ( top.Count > 0 ) { float tx = x + headW + 6 * Px;
        // A pill's height is its style height when between 8 and 40, otherwise 20, and the pill is
        // centred on the head line just drawn.
        foreach ( var p in top ) { var s2 = T.St( PillKey( p.Cls ) ); float ph = ( s2.H > 8 && s2.H < 40 ? s2.H : 20 ) * Px;
          tx += NK.Pill( g, p.T, s2, Px, tx, y - lh + ( lh - ph ) / 2 ) + 4 * Px; } } }
    else {
      // head wider than the column: wrap so no text is lost, then the pills on lines of
      // their own below
      foreach ( var ln in NK.Wrap( g, head, main, Px, w, 3 ) ) { NK.T( g, ln, main, Px, x, y, w ); y += lh; }
      float tx = x;
      foreach ( var p in top ) { var s2 = T.St( PillKey( p.Cls ) ); float pw = PillW( g, p );
        // Pills flow across 22px rows, wrapping when one would pass the edge unless it is first on
        // its row.
        if ( tx > x && tx + pw > x + w ) { tx = x; y += 22 * Px; }
        NK.Pill( g, p.T, s2, Px, tx, y + 1 * Px );
        tx += pw + 4 * Px; }
      // Steps below the last row of pills.
      y += 22 * Px; }
    // A sub line is drawn only when there is sub text or a pill for it.
    if ( sub.Length > 0 || inl.Count > 0 || rgt.Count > 0 ) {
      float sLh = NK.LineH( second, Px );
      float rx = x;
      foreach ( var p in inl ) { var s2 = T.St( PillKey( p.Cls ) ); float ph = ( s2.H > 8 && s2.H < 40 ? s2.H : 20 ) * Px;
        // Inline pills come first, from the left edge.
        rx += NK.Pill( g, p.T, s2, Px, rx, y + ( sLh - ph ) / 2 ) + 4 * Px; }
      if ( sub.Length > 0 ) {
        // Number columns right-align the sub text as well.
        if ( num ) NK.T( g, sub, second, Px, x + w, y, w, null, true );
        else if ( rx == x && NK.W( g, sub, second, Px ) > w ) {
          // a sub line wider than the column wraps too
          var sl = NK.Wrap( g, sub, second, Px, w, 3 );
          // Wrapping happens only when no inline pill was drawn; rx ends after the last wrapped
          // line so end pills follow it.
          for ( int i = 0; i < sl.Count; i++ ) { if ( i > 0 ) y += sLh; rx = x + NK.T( g, sl[ i ], second, Px, x, y, w ) + 6 * Px; } }
        else rx += NK.T( g, sub, second, Px, rx, y, x + w - rx ) + 6 * Px; }
      foreach ( var p in rgt ) { var s2 = T.St( PillKey( p.Cls ) ); float pw = PillW( g, p );
        // End pills wrap onto a line sLh + 2px lower when one would pass the edge.
        if ( rx > x && rx + pw > x + w ) { rx = x; y += sLh + 2 * Px; }
        float ph = ( s2.H > 8 && s2.H < 40 ? s2.H : 20 ) * Px;
        NK.Pill( g, p.T, s2, Px, rx, y + ( sLh - ph ) / 2 ); rx += pw + 4 * Px; }
      y += sLh; }
    // Returns the height used, from the first line to below the last.
    return y - top0; }

  // The table body: header row, then the rows, each as tall as its tallest cell.
  float Table( Graphics g, float x0, float y, float w ) {
    // Tick boxes appear on the CRM pages only.
    bool ticks = !M.IsJobs;
    var ( tick, fit, act ) = Widths( g, w, ticks );
    var head = T.St( M.IsJobs ? "head" : "ogHead" );
    var row = T.St( M.IsJobs ? "row" : "ogRow" );
    var cell = T.St( "cell" );
    float hY = y += 8 * Px, x = x0;
    if ( ticks ) {
      // the header's own tick is on when every shown row is on; it ticks or clears them all
      Tick( g, x + 13 * Px, hY, M.Rows.Count > 0 && M.Rows.All( r => M.Sel.Contains( r.Id ) ), on => {
        if ( on ) foreach ( var r in M.Rows ) M.Sel.Add( r.Id );
        else M.Sel.Clear();
        Invalidate(); } );
      x += tick; }
    for ( int i = 0; i < M.Cols.Count; i++ ) {
      // Number column headers are right aligned against the column's right padding.
      NK.T( g, M.Cols[ i ].Label, head, Px, M.Cols[ i ].Num ? x + fit[ i ] - cell.PadX * Px : x + cell.PadX * Px, hY,
        fit[ i ] - cell.PadX * 2 * Px, null, M.Cols[ i ].Num );
      x += fit[ i ]; }
    y = hY + NK.LineH( head, Px ) + 8 * Px;
    // With no rows, one 80px box holds a message, which names the search when a query is set.
    if ( M.Rows.Count == 0 ) {
      var em = new RectangleF( x0, y, w, 80 * Px );
      NK.Box( g, em, row, Px );
      string none = M.Q.Length == 0 ? "Nothing here yet." : "Nothing matches that search.";
      NK.T( g, none, T.St( "main" ), Px, x0 + ( w - NK.W( g, none, T.St( "main" ), Px ) ) / 2, em.Y + 30 * Px );
      return em.Bottom; }
    // Organisations in cards mode draws the card grid instead of the rows
    string mode;
    // Organisations shows the card grid when the mode filter is "cards".
    if ( M.Page == "orgs" && M.F.TryGetValue( "mode", out mode ) && mode == "cards" ) return Cards( g, x0, y, w, row );
    // Jobs rows are spaced by the row style's gap; CRM rows sit flush and are at least 44px tall.
    float rowGap = M.IsJobs ? row.Gap * Px : 0;
    float minH = ( M.IsJobs ? row.H : Math.Max( row.H, 44 ) ) * Px;
    // Cells are measured on a scratch surface first, so each row's box can be drawn under them
    // as tall as its tallest cell.
    using var mb = new Bitmap( 1, 1 ); using var mg = Graphics.FromImage( mb );
    float av = !M.IsJobs ? ( Math.Max( T.St( "avatar" ).W, 28 ) + 10 ) * Px : 0;
    foreach ( var r in M.Rows ) {
      float rh = minH;
      for ( int i = 0; i < M.Cols.Count && i < r.Cells.Count; i++ )
        rh = Math.Max( rh, Cell( mg, r.Cells[ i ], i == 0, M.Cols[ i ].Num, 0, 0, fit[ i ] - cell.PadX * 2 * Px - ( i == 0 ? av : 0 ) ) + row.PadY * 2 * Px );
      var rr = new RectangleF( x0, y, w, rh );
      bool on = M.Sel.Contains( r.Id );
      NK.Box( g, rr, row, Px, on ? T.Color( "--go-soft" ) : null );
      x = x0;
      if ( ticks ) { var id = r.Id; Tick( g, x + 13 * Px, y + ( rh - 18 * Px ) / 2, on, v => { if ( v ) M.Sel.Add( id ); else M.Sel.Remove( id ); Invalidate(); } ); x += tick; }
      for ( int i = 0; i < M.Cols.Count; i++ ) {
        if ( i < r.Cells.Count ) {
          float cx = x + cell.PadX * Px, cw = fit[ i ] - cell.PadX * 2 * Px;
          // The CRM pages put the name's initials before the first cell.
          if ( i == 0 && av > 0 ) { Avatar( g, cx, y + row.PadY * Px, r.Cells[ 0 ].T ); cx += av; cw -= av; }
          Cell( g, r.Cells[ i ], i == 0, M.Cols[ i ].Num, cx, y + row.PadY * Px, cw ); }
        x += fit[ i ]; }
      Kebab( g, new RectangleF( x0 + w - act, y, act, rh ), r );
      rowHits.Add( ( rr, r ) );
      y += rh + rowGap; }
    return y; }

  // Organisations as cards: a grid of boxes, each with the initials, the name and the other
  // columns as label and value lines.
  float Cards( Graphics g, float x0, float y, float w, DTStyle box ) {
    float gap = 12 * Px, cw0 = 280 * Px;
    int per = Math.Max( 1, (int)( ( w + gap ) / ( cw0 + gap ) ) );
    float cw = ( w - gap * ( per - 1 ) ) / per;
    var main = T.St( "main" ); var second = T.St( "second" );
    float lh = NK.LineH( main, Px ), sl = NK.LineH( second, Px ), pad = Math.Max( box.PadX, 12 ) * Px;
    float ch = pad * 2 + Math.Max( lh, Math.Max( T.St( "avatar" ).W, 28 ) * Px ) + 6 * Px + Math.Max( 0, M.Cols.Count - 1 ) * sl;
    for ( int i = 0; i < M.Rows.Count; i++ ) {
      var r = M.Rows[ i ];
      var rr = new RectangleF( x0 + i % per * ( cw + gap ), y + i / per * ( ch + gap ), cw, ch );
      NK.Box( g, rr, box, Px, M.Sel.Contains( r.Id ) ? T.Color( "--go-soft" ) : null );
      string name = r.Cells.Count > 0 ? r.Cells[ 0 ].T : "";
      Avatar( g, rr.X + pad, rr.Y + pad, name );
      float tx = rr.X + pad + ( Math.Max( T.St( "avatar" ).W, 28 ) + 10 ) * Px;
      NK.T( g, name, main, Px, tx, rr.Y + pad, rr.Right - pad - tx );
      float ly = rr.Y + pad + Math.Max( lh, Math.Max( T.St( "avatar" ).W, 28 ) * Px ) + 6 * Px;
      for ( int c = 1; c < M.Cols.Count && c < r.Cells.Count; c++ ) {
        string v = r.Cells[ c ].T.Length > 0 ? r.Cells[ c ].T : r.Cells[ c ].S;
        NK.T( g, M.Cols[ c ].Label + ": " + v, second, Px, rr.X + pad, ly, rr.Width - pad * 2 ); ly += sl; }
      rowHits.Add( ( rr, r ) ); }
    int lines = ( M.Rows.Count + per - 1 ) / per;
    return y + lines * ( ch + gap ); }

  // A double click opens the row under the pointer; a right click shows its actions menu.
  HLRowW RowAt( Point p ) { foreach ( var h in rowHits ) if ( h.R.Contains( p ) ) return h.Row; return null; }
  protected override void OnMouseDoubleClick( MouseEventArgs e ) {
    base.OnMouseDoubleClick( e );
    if ( e.Button == MouseButtons.Left && RowAt( e.Location ) is HLRowW r ) M.OnOpen( M.OpenKind, r.Id ); }
  protected override void OnMouseUp( MouseEventArgs e ) {
    base.OnMouseUp( e );
    if ( e.Button == MouseButtons.Right && RowAt( e.Location ) is HLRowW r ) PopRow( r ); }
}
