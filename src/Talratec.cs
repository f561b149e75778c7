/*
 * Hosts a workspace web page in one WebView2 and lays a second, small WebView2 browser over a
 * rectangle that the page reports, as a materials pane with its own toolbar. The canvas view loads
 * the workspace, injects DockBridge.js on trusted canvas pages and receives "pinterest-slot:" and
 * theme messages; Place turns each slot message into the dock panel's bounds and rounded region.
 * The toolbar holds back/forward/reload/home buttons, an address box that also runs Google
 * searches, and a shortcut bar of built-in and user-added sites whose list and order persist in an
 * XML file. All state lives in static fields touched from UI-thread event handlers. With --smoke
 * the program loads local fixtures, runs a scripted self-test, logs each passed step and leaves
 * exit code 0 only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Static host class: Main builds the window and both web views, and the event handlers below share
/// one set of static fields.
/// </summary>
internal class TalratecDesktop {
  /// <summary>
  /// A shortcut target. Built-in sites carry a Logo resource name; user-added sites have a null
  /// Logo, and several methods rely on that to tell the two kinds apart. Button points at the
  /// site's current toolbar button and is replaced on every RebuildShortcuts.
  /// </summary>
  private sealed class MaterialSite {
    public readonly string Name, Home, Domain, Logo;
    public DockButton Button;
    public MaterialSite(string name, string home, string domain, string logo) {
      Name=name; Home=home; Domain=domain; Logo=logo;
    }
    public bool Matches(Uri uri) {
      return uri.Host==Domain || uri.Host.EndsWith("."+Domain, StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// Paints context-menu items and the menu border from the static palette at render time, so menus
  /// follow whatever theme UpdateToolbar last loaded.
  /// </summary>
  private sealed class ShortcutMenuRenderer : ToolStripProfessionalRenderer {
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e){
      using(SolidBrush brush=new SolidBrush(e.Item.Selected?colors.Hover:colors.Surface))
        e.Graphics.FillRectangle(brush,new Rectangle(Point.Empty,e.Item.Size));
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e){
      using(Pen pen=new Pen(colors.Line))
        e.Graphics.DrawRectangle(pen,0,0,e.ToolStrip.Width-1,e.ToolStrip.Height-1);
    }
  }

  /// <summary>
  /// Owner-drawn toolbar button that shows, in order of preference, a logo image, a one-letter
  /// monogram circle, or a vector glyph selected by name.
  /// </summary>
  private sealed class DockButton : Button {
    public string Glyph, Monogram;
    public bool Selected;
    public bool SuppressClick;
    bool hovering;
    /// <summary>
    /// Each new press clears SuppressClick, so a flag left over from a drag can swallow at most the
    /// click that ends that drag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){ SuppressClick=false; base.OnMouseDown(e); }
    /// <summary>
    /// A drag sets SuppressClick, and the release that ends it would otherwise raise Click and
    /// navigate to the dragged site; this drops exactly that one click.
    /// </summary>
    protected override void OnClick(EventArgs e){ if(SuppressClick){SuppressClick=false;return;} base.OnClick(e); }
    protected override void OnMouseEnter(EventArgs e){ base.OnMouseEnter(e);hovering=true;Invalidate(); }
    protected override void OnMouseLeave(EventArgs e){ base.OnMouseLeave(e);hovering=false;Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics graphics=e.Graphics;
      // Skips painting while detached or when too small for the rounded background, whose arcs
      // need a positive size.
      if(Parent==null || Width<4 || Height<4) return;
      graphics.Clear(Parent.BackColor);
      graphics.SmoothingMode=SmoothingMode.AntiAlias;
      graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
      // The rounded highlight shows for the selected site, for hover on an enabled button and for
      // keyboard focus; the outline is added only for selected or focused, in the primary colour
      // when focused.
      if(Selected||(hovering&&Enabled)||Focused){
        using(SolidBrush brush=new SolidBrush(colors.Hover))
        using(GraphicsPath path=new GraphicsPath()){
          // The corner radius is capped at 7 and at half the shorter inner side; for a 30x34
          // button r=29, b=33 and min(29,33)/2=14, so the radius stays 7.
          int r=Width-1,b=Height-1,radius=Math.Min(7,Math.Min(r,b)/2);
          path.AddArc(0,0,radius*2,radius*2,180,90);
          path.AddArc(r-radius*2,0,radius*2,radius*2,270,90);
          path.AddArc(r-radius*2,b-radius*2,radius*2,radius*2,0,90);
          path.AddArc(0,b-radius*2,radius*2,radius*2,90,90);
          path.CloseFigure();
          graphics.FillPath(brush,path);
          if(Selected||Focused)
            using(Pen pen=new Pen(Focused?colors.Primary:colors.Line)) graphics.DrawPath(pen,path);
        }
      }
      // Logos are drawn at most 18px square with a 4px margin on each side and are skipped
      // entirely below 8px, e.g. a 30x34 button gives min(18,22,26)=18.
      if(Image!=null){
        int size=Math.Min(18,Math.Min(Width-8,Height-8));
        if(size < 8) return;
        Rectangle bounds=new Rectangle((Width-size)/2,(Height-size)/2,size,size);
        // In the dark theme a white disc 2px larger than the logo sits behind it so logos drawn
        // for light backgrounds stay visible.
        if(dark) graphics.FillEllipse(Brushes.White,Rectangle.Inflate(bounds,2,2));
        graphics.DrawImage(Image,bounds);
      } else if(!string.IsNullOrEmpty(Monogram)) {
        Rectangle bounds=new Rectangle((Width-20)/2,(Height-20)/2,20,20);
        using(SolidBrush brush=new SolidBrush(colors.Subtle)) graphics.FillEllipse(brush,bounds);
        TextRenderer.DrawText(graphics,Monogram,Font,bounds,colors.Text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
      } else {
      // Glyphs are drawn in a 16x16 box centred in the button, so all coordinates below are
      // relative to that box.
      graphics.TranslateTransform((Width-16)/2f,(Height-16)/2f);
      Color color=Enabled?colors.Text:colors.Muted;
      using(Pen pen=new Pen(color,1.5f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}) {
        if(Glyph=="home") graphics.DrawLines(pen,new[]{new Point(2,8),new Point(8,3),new Point(14,8),new Point(12,8),new Point(12,13),new Point(4,13),new Point(4,8)});
        else if(Glyph=="reload") {
          graphics.DrawArc(pen,3,3,10,10,-55,295);
          graphics.DrawLines(pen,new[]{new Point(10,7),new Point(13,7),new Point(13,4)});
        } else if(Glyph=="plus") {
          graphics.DrawLine(pen,3,8,13,8); graphics.DrawLine(pen,8,3,8,13);
        } else if(Glyph=="more") {
          using(SolidBrush brush=new SolidBrush(color))
            for(int x=3;x<=13;x+=5) graphics.FillEllipse(brush,x-1,7,2,2);
        } else {
          // Any glyph name not matched above draws an arrow; only "back" points left, so "forward"
          // and unknown names point right.
          int arrow=(Glyph=="back")?4:12;
          graphics.DrawLine(pen,4,8,12,8);
          graphics.DrawLines(pen,new[]{new Point(8,4),new Point(arrow,8),new Point(8,12)});
        }
      }
      }
    }
  }

  /// <summary>
  /// Horizontal space taken by one shortcut: a 30px button plus 1px margin on each side, as set in
  /// MakeShortcut. FitShortcuts and DrawDropMarker both divide or multiply by it.
  /// </summary>
  const int ShortcutWidth=32;
  const string Workspace="https://www.workspace.example/talratec/projects";
  const string Fixture="https://www.workspace.example/talratec/canvas?desktop-dock-fixture=1";
  const string TestUrl="https://example.com/materials?tab=images";
  const string SecondUrl="https://example.com/next";
  /// <summary>
  /// Application folder: smoke-mode files, Fixture.html, DockBridge.js and screenshots are read
  /// from and written here.
  /// </summary>
  static readonly string Root=AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Per-user folder holding the shortcut file, both web-view profiles and the status log outside
  /// smoke mode.
  /// </summary>
  static readonly string Data=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"TALRATEC","Materials");
  /// <summary>
  /// The built-in shortcuts in default order; the first entry is also the fallback page for the
  /// address box, Homepage and the dock's first load.
  /// </summary>
  static readonly MaterialSite[] Sites={
    new MaterialSite("Pinterest","https://www.pinterest.com/","pinterest.com","pinterest"),
    new MaterialSite("Google 搜索","https://www.google.com/","google.com","google"),
    new MaterialSite("Dieline","https://thedieline.com/","thedieline.com","dieline"),
    new MaterialSite("Unsplash","https://unsplash.com/","unsplash.com","unsplash"),
    new MaterialSite("Pexels","https://www.pexels.com/","pexels.com","pexels"),
    new MaterialSite("Iconify","https://icon-sets.iconify.design/","iconify.design","iconify"),
    new MaterialSite("Wikimedia Commons","https://commons.wikimedia.org/wiki/Main_Page","wikimedia.org","commons")};
  /// <summary>
  /// Last valid http(s) address the side browser reached; Escape and focus loss restore the address
  /// box to it.
  /// </summary>
  static Uri currentUri;
  static string favoritesFile;
  /// <summary>
  /// User-added sites, in the order they were added; this order is also how they are written to the
  /// shortcut file.
  /// </summary>
  static readonly List<MaterialSite> customSites=new List<MaterialSite>();
  /// <summary>
  /// Saved display order as absolute URLs; AllSites puts these first and appends any site not
  /// listed.
  /// </summary>
  static readonly List<string> siteOrder=new List<string>();
  static readonly List<DockButton> shortcuts=new List<DockButton>();
  static MaterialSite activeSite=Sites[0];
  /// <summary>
  /// dropIndex drives the live insertion marker during a drag; pendingDropIndex is the gap chosen
  /// on drop, read back after DoDragDrop returns. Both are -1 when unused.
  /// </summary>
  static int dropIndex=-1, pendingDropIndex=-1;
  static DockButton add,more,home,reload;
  static ContextMenuStrip shortcutMenu;
  static TableLayoutPanel toolbar,navigation;
  static FlowLayoutPanel sources;
  static Panel location;
  static TextBox address;
  /// <summary>
  /// addressEdited stops page navigation from overwriting text the user is typing; syncingAddress
  /// marks programmatic text changes so they don't set addressEdited.
  /// </summary>
  static bool addressEdited,syncingAddress;
  /// <summary>
  /// Site being dragged by this window; drop targets accept drags only while it is set, so external
  /// drags are refused.
  /// </summary>
  static MaterialSite draggingSite;
  static readonly ToolTip ToolbarTips = new ToolTip();
  static DesktopWindow.Palette colors;
  static DesktopWindow window;
  static Panel dock;
  static WebView2 canvas,pins;
  static DockButton back,forward;
  /// <summary>
  /// dark is the theme last reported by a trusted canvas page; navigating and loadFailed reflect
  /// the side browser's current load and feed tooltips.
  /// </summary>
  static bool dark,navigating,loadFailed;
  static string bridge;
  /// <summary>
  /// loaded makes Place navigate the side browser only the first time the dock appears; fixture is
  /// true in --smoke mode.
  /// </summary>
  static bool loaded,fixture;
  /// <summary>
  /// Last accepted slot message: x, y, width and height of the dock rectangle followed by the
  /// reference width and height those coordinates are measured against; null hides the dock.
  /// </summary>
  static int[] slot;
  /// <summary>
  /// Count of intercepted example.com document requests in smoke mode, so the reload test can see a
  /// new request arrive.
  /// </summary>
  static int fixtureLoads;
  /// <summary>
  /// Builds the whole UI synchronously, then defers all WebView2 setup to the async Shown handler,
  /// because the web views can only be initialised once the window exists.
  /// </summary>
  [STAThread]
  static void Main(string[] args) {
    // Smoke mode uses separate files under the application folder so a test run never touches the
    // user's shortcuts, profiles or log.
    fixture=Array.IndexOf(args,"--smoke")>=0;
    favoritesFile=fixture
      ? System.IO.Path.Combine(Root,"fixture-shortcuts.xml")
      : System.IO.Path.Combine(Data,"shortcuts.xml");
    // Shortcuts load before any button exists, so the first RebuildShortcuts already shows the
    // saved list and order.
    LoadFavorites();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    window=new DesktopWindow {
      Text=fixture?"TALRATEC · Dock fixture":"TALRATEC", Size=new Size(1450,940),
      MinimumSize=new Size(960,600), Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath),
      StartPosition=fixture?FormStartPosition.Manual:FormStartPosition.CenterScreen,
      ShowInTaskbar=!fixture, Font=new Font("Microsoft YaHei UI",9) };
    // In smoke mode the window opens off-screen and the exit code starts as failure; only the end
    // of Smoke sets it to 0.
    if(fixture) { window.Location=new Point(-2500,-1500); Environment.ExitCode=1; }
    // The canvas view covers the content area below the custom title bar; the dock panel stays
    // hidden until a valid slot arrives.
    canvas=new WebView2 { Bounds=window.ContentBounds };
    pins=new WebView2 { Dock=DockStyle.Fill };
    dock=new Panel { Visible=false, BackColor=Color.FromArgb(245,246,249) };
    dock.Controls.Add(pins);
    // Toolbar layout: a fixed 38px row for navigation and address above a row for the shortcut bar
    // that takes the remaining height.
    toolbar=new TableLayoutPanel { Dock=DockStyle.Top, Height=88, RowCount=2, ColumnCount=1, Padding=new Padding(8,6,8,6) };
    toolbar.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
    toolbar.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    navigation=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=new Padding(0,0,0,4),
      ColumnCount=5,RowCount=1,AccessibleName="网站导航"};
    navigation.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    // Four fixed 28px columns hold back, forward, reload and home; the fifth, percentage column
    // gives the address box all remaining width.
    for(int i=0;i<4;i++) navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,28));
    navigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // The back and forward handlers check CanGoBack/CanGoForward themselves, because the buttons
    // can also be triggered programmatically by PerformClick.
    back=ButtonFor(navigation,0,"back","后退",()=>{if(pins.CoreWebView2.CanGoBack)pins.CoreWebView2.GoBack();});
    forward=ButtonFor(navigation,1,"forward","前进",()=>{if(pins.CoreWebView2.CanGoForward)pins.CoreWebView2.GoForward();});
    reload=ButtonFor(navigation,2,"reload","刷新",()=>pins.CoreWebView2.Reload());
    // Home is resolved at click time, so it follows whichever site is active when pressed.
    home=ButtonFor(navigation,3,"home","当前网站首页",()=>Navigate(Homepage()));
    back.Enabled=forward.Enabled=false;
    location=new Panel{Dock=DockStyle.Fill,Margin=new Padding(6,1,0,3),
      Padding=new Padding(9,0,8,0)};
    // The address box has no border of its own; this panel paints the rounded field and switches
    // the outline to the primary colour while the box has focus.
    location.Paint+=(s,e)=>{
      e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
      using(Pen pen=new Pen(address.Focused?colors.Primary:colors.Line))
      using(SolidBrush brush=new SolidBrush(colors.Subtle))
      using(GraphicsPath path=DesktopWindow.RoundedRectangle(new Rectangle(0,0,location.Width-1,location.Height-1),8)) {
        e.Graphics.FillPath(brush,path); e.Graphics.DrawPath(pen,path);
      }
    };
    address=new TextBox{BorderStyle=BorderStyle.None,AccessibleName="网址或 Google 搜索",
      Dock=DockStyle.None,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,Text=activeSite.Home};
    location.Controls.Add(address);
    address.Enter+=(s,e)=>location.Invalidate(); address.Leave+=(s,e)=>location.Invalidate();
    // Keeps the borderless text box vertically centred inside the padded panel; Math.Max guards
    // against negative sizes when the panel is tiny.
    location.Resize+=(s,e)=>address.SetBounds(location.Padding.Left,
      Math.Max(1,(location.Height-address.PreferredHeight)/2),
      Math.Max(0,location.Width-location.Padding.Horizontal),address.PreferredHeight);
    location.Click+=(s,e)=>address.Focus();
    // Only user typing marks the box as edited; ShowAddress raises syncingAddress around its own
    // assignment.
    address.TextChanged+=(s,e)=>{if(!syncingAddress)addressEdited=true;};
    // Enter submits the text; Escape throws the edit away and shows the current page address
    // again.
    address.KeyDown+=(s,e)=>{
      if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;SubmitAddress();}
      else if(e.KeyCode==Keys.Escape){e.SuppressKeyPress=true;ShowAddress(currentUri);}
    };
    // Leaving the box with unsubmitted text reverts it, so the field never shows an address the
    // browser isn't on.
    address.LostFocus+=(s,e)=>{if(addressEdited)ShowAddress(currentUri);};
    navigation.Controls.Add(location,4,0);
    TableLayoutPanel siteBar=new TableLayoutPanel {
      Dock=DockStyle.Fill, Margin=Padding.Empty, ColumnCount=2, RowCount=1,
      AccessibleName="网站快捷方式"
    };
    siteBar.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    siteBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // The shortcut row splits into a flexible strip for site buttons and a fixed 34px column for
    // the add button.
    siteBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,34));
    sources=new FlowLayoutPanel {
      Dock=DockStyle.Fill, Margin=Padding.Empty, WrapContents=false, AccessibleName="素材网站"
    };
    ConfigureDropTarget(sources);
    sources.Paint+=(s,e)=>DrawDropMarker(e.Graphics);
    siteBar.Controls.Add(sources,0,0);
    // ButtonFor places the add button in its own cell, so it stays visible however many shortcuts
    // overflow.
    add=ButtonFor(siteBar,1,"plus","添加快捷网址",AddShortcut);
    // The overflow button is not placed here; RebuildShortcuts appends it as the last control in
    // the shortcut strip each time.
    more=MakeShortcut("more","更多快捷网址",ShowOverflow); more.Visible=false;
    // Recomputes which shortcuts fit whenever the strip's width changes.
    sources.ClientSizeChanged+=(s,e)=>FitShortcuts();
    toolbar.Controls.Add(navigation,0,0); toolbar.Controls.Add(siteBar,0,1);
    RebuildShortcuts();
    toolbar.Paint+=(s,e)=>{using(Pen pen=new Pen(colors.Line))e.Graphics.DrawLine(pen,0,toolbar.Height-1,toolbar.Width,toolbar.Height-1);};
    UpdateToolbar();
    dock.Controls.Add(toolbar);
    // Dock goes in front of the canvas, and the title bar goes in front of both so the dock never
    // covers it.
    window.Controls.Add(canvas); window.Controls.Add(dock); dock.BringToFront();
    window.TitleBar.BringToFront();
    // Resizing the window changes the canvas size, which changes the slot scale, so the dock is
    // placed again.
    window.ClientSizeChanged+=(s,e)=>{canvas.Bounds=window.ContentBounds;Place();};
    // Watchdog for smoke mode only: after 45 seconds it logs and closes, leaving exit code 1.
    System.Windows.Forms.Timer timeout=new System.Windows.Forms.Timer{Interval=45000};
    timeout.Tick+=(s,e)=>{Record("timeout");window.Close();};
    // All WebView2 work runs here; any exception is logged and closes the window, with a message
    // box only outside smoke mode.
    window.Shown+=async (s,e)=>{
      if(fixture)timeout.Start();
      try {
        // The bridge script is read once and re-run on every trusted canvas document and
        // same-document navigation.
        bridge=System.IO.File.ReadAllText(System.IO.Path.Combine(Root,"DockBridge.js"));
        // The two views use different user data folders, so the workspace page and the side
        // browser keep separate cookies and storage.
        string canvasProfile=fixture
          ? System.IO.Path.Combine(Root,"fixture-canvas")
          : System.IO.Path.Combine(Data,"canvas-profile");
        string browserProfile=fixture
          ? System.IO.Path.Combine(Root,"fixture-pinterest")
          : System.IO.Path.Combine(Data,"browser-profile");
        CoreWebView2Environment canvasEnvironment=
          await CoreWebView2Environment.CreateAsync(null,canvasProfile);
        await canvas.EnsureCoreWebView2Async(canvasEnvironment);
        // Built-in JavaScript dialogs are turned off and replaced by ShowScriptDialog, which shows
        // a native themed dialog.
        canvas.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled=false;
        canvas.CoreWebView2.ScriptDialogOpening+=ShowScriptDialog;
        // Runs in every new document of the canvas but acts only in the top frame of workspace
        // pages under /talratec; it posts "talratec-theme:" plus light or dark once at start and
        // again only when the theme attribute or class actually changes.
        await canvas.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
          "(() => {\n"+
          "  if (top !== self || location.origin !== 'https://www.workspace.example' ||\n"+
          "      !/^\\/talratec(?:\\/|$)/.test(location.pathname)) return;\n"+
          "  let previous;\n"+
          "  const update = () => {\n"+
          "   const root = document.documentElement;\n"+
          "   const theme = root.dataset.uiTheme === 'dark' || root.classList.contains('dark') ? 'dark' : 'light';\n"+
          "   if (theme !== previous) {\n"+
          "    previous = theme;\n"+
          "    window.chrome.webview.postMessage('talratec-theme:' + theme);\n"+
          "   }\n"+
          "  };\n"+
          "  const start = () => {\n"+
          "   update();\n"+
          "   new MutationObserver(update).observe(document.documentElement, {attributes:true, attributeFilter:['data-ui-theme','class']});\n"+
          "  };\n"+
          "  if (document.documentElement) start();\n"+
          "  else document.addEventListener('DOMContentLoaded', start, {once:true});\n"+
          " })();");
        CoreWebView2Environment browserEnvironment=
          await CoreWebView2Environment.CreateAsync(null,browserProfile);
        await pins.EnsureCoreWebView2Async(browserEnvironment);
        // Pages in the side browser cannot post messages to the host; only the canvas view has a
        // message channel.
        pins.CoreWebView2.Settings.IsWebMessageEnabled=false;
        // Keeps the address box, the active site and the toolbar highlight in step with the side
        // browser; non-web sources are ignored.
        pins.CoreWebView2.SourceChanged+=(p,a)=>{
          Uri uri;
          if(!TryWebUri(pins.CoreWebView2.Source,out uri))return;
          currentUri=uri;
          if(!addressEdited)ShowAddress(uri);
          activeSite=FindSite(uri); UpdateToolbar();
        };
        // Back and forward stay disabled until the browser's history allows them.
        pins.CoreWebView2.HistoryChanged+=(p,a)=>{
          back.Enabled=pins.CoreWebView2.CanGoBack; forward.Enabled=pins.CoreWebView2.CanGoForward;
        };
        // Cancels any navigation that TryWebUri rejects (non-http(s) schemes or embedded
        // credentials) before it starts.
        pins.CoreWebView2.NavigationStarting+=(p,a)=>{
          Uri uri;
          if(!TryWebUri(a.Uri,out uri)){a.Cancel=true;return;}
          navigating=true;loadFailed=false;UpdateToolbar();
        };
        pins.CoreWebView2.NavigationCompleted+=(p,a)=>{
          navigating=false;
          // A cancelled navigation, e.g. one superseded by a newer click, does not count as a
          // failure.
          loadFailed=!a.IsSuccess && a.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled;
          UpdateToolbar();
        };
        // Popups never open as new windows; a user-initiated popup is loaded in the side browser
        // itself, and script-initiated ones are dropped.
        pins.CoreWebView2.NewWindowRequested+=(p,a)=>{
          a.Handled=true;
          Uri uri;
          if(a.IsUserInitiated && TryWebUri(a.Uri,out uri))Navigate(uri);
        };
        // Any canvas navigation drops the old slot and hides the dock, so a rectangle reported by
        // the previous page is never applied to the next one.
        canvas.CoreWebView2.NavigationStarting+=(p,a)=>{slot=null;Place();};
        // Leaving a trusted canvas path hides the dock; a same-document URL change on a trusted
        // page fires no DOMContentLoaded, so the bridge is injected here instead.
        canvas.CoreWebView2.SourceChanged+=async (p,a)=>{
          if(!Trusted(canvas.CoreWebView2.Source)){slot=null;Place();return;}
          if(!a.IsNewDocument)
            await canvas.CoreWebView2.ExecuteScriptAsync(bridge);
        };
        // Each fully loaded trusted canvas document gets the bridge script.
        canvas.CoreWebView2.DOMContentLoaded+=async (p,a)=>{
          if(!Trusted(canvas.CoreWebView2.Source))return;
          await canvas.CoreWebView2.ExecuteScriptAsync(bridge);
        };
        // Handles three message kinds from the canvas; messages that are not strings are ignored
        // because TryGetWebMessageAsString throws for them.
        canvas.CoreWebView2.WebMessageReceived+=(p,a)=>{
          string message;
          try{message=a.TryGetWebMessageAsString();}catch{return;}
          // Theme messages from the injected document script are accepted from any workspace page
          // under /talratec but change only the window theme, not the toolbar palette.
          if(WorkspaceSource(a.Source)&&
             (message=="talratec-theme:dark"||message=="talratec-theme:light")){
            window.SetTheme(message=="talratec-theme:dark");
            return;
          }
          // Everything below requires a trusted canvas page, the narrower check used for the
          // bridge.
          if(!Trusted(a.Source))return;
          // Materials theme messages set both the window theme and the toolbar palette via dark.
          if(message=="materials-theme:dark"||message=="materials-theme:light"){
            dark=message=="materials-theme:dark";window.SetTheme(dark);UpdateToolbar();return;
          }
          // A slot message carries six comma-separated integers, e.g.
          // "pinterest-slot:10,150,300,600,1400,900" for a 300x600 rectangle at (10,150) in a
          // 1400x900 reference.
          if(!message.StartsWith("pinterest-slot:",StringComparison.Ordinal))return;
          string[] parts=message.Substring("pinterest-slot:".Length).Split(',');
          int[] values=new int[6];
          // A wrong part count hides the dock, while a part that fails to parse returns early and
          // keeps the previous slot in place.
          if(parts.Length!=6){slot=null;Place();return;}
          for(int i=0;i<6;i++)if(!int.TryParse(parts[i],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,out values[i]))return;
          slot=values;Place();
        };
        // Smoke mode answers the fixture URL from Fixture.html and the side browser's example.com
        // pages locally, runs the test and closes.
        if(fixture) {
          InstallNavigationFixtures();
          // The filter limits interception to the fixture document; the handler still compares the
          // exact URL before answering.
          canvas.CoreWebView2.AddWebResourceRequestedFilter(Fixture,CoreWebView2WebResourceContext.Document);
          canvas.CoreWebView2.WebResourceRequested+=(p,a)=>{
            if(a.Request.Uri!=Fixture)return;
            byte[] bytes=System.IO.File.ReadAllBytes(System.IO.Path.Combine(Root,"Fixture.html"));
            a.Response=canvas.CoreWebView2.Environment.CreateWebResourceResponse(
              new System.IO.MemoryStream(bytes),200,"OK","Content-Type: text/html; charset=utf-8");
          };
          canvas.CoreWebView2.Navigate(Fixture);
          await Smoke();
          window.Close();
        }
        else canvas.CoreWebView2.Navigate(Workspace);
      } catch(Exception ex) {
        // Records the exception type and message, and closes the window whether or not the user
        // saw a message box.
        Record(ex.GetType().Name+": "+ex.Message);
        if(!fixture)MessageBox.Show(window,ex.Message,"无法打开 TALRATEC");
        window.Close();
      }
    };
    Application.Run(window);
  }
  /// <summary>
  /// Shows page dialogs (alert, confirm, prompt, beforeunload) as a native dialog. The deferral
  /// keeps the page waiting until the user answers; BeginInvoke moves the modal dialog out of the
  /// WebView2 event callback. Only an OK result calls Accept, passing the prompt text when the
  /// dialog has an input box; any other close leaves the dialog declined, which the tests read as
  /// false, null or staying on the page.
  /// </summary>
  static void ShowScriptDialog(object sender,CoreWebView2ScriptDialogOpeningEventArgs e) {
    CoreWebView2Deferral deferral=e.GetDeferral();
    window.BeginInvoke(new Action(()=>{
      try {
        // A closing window shows nothing, but the finally block still completes the deferral so
        // the page is not left waiting.
        if(window.IsDisposed || window.Disposing)return;
        using(ScriptDialog dialog=new ScriptDialog(e.Kind,e.Message,e.DefaultText,window.IsDark))
          if(dialog.ShowDialog(window)==DialogResult.OK){
            if(dialog.Input!=null)e.ResultText=dialog.Input.Text;
            e.Accept();
          }
      } catch(Exception ex){ Record("Script dialog: "+ex.GetType().Name); }
      finally{ deferral.Complete(); }
    }));
  }
  /// <summary>
  /// A trusted canvas page is https on the workspace host at port 443 with path /talratec/canvas or
  /// a path under /talratec/projects/ that ends in /canvas. Only these pages receive the bridge and
  /// may place the dock or set the toolbar theme.
  /// </summary>
  static bool Trusted(string value) {
    Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri)
      && uri.Scheme=="https" && uri.Host=="www.workspace.example" && uri.Port==443
      && (uri.AbsolutePath=="/talratec/canvas" ||
          (uri.AbsolutePath.StartsWith("/talratec/projects/",StringComparison.Ordinal) &&
           uri.AbsolutePath.EndsWith("/canvas",StringComparison.Ordinal)));
  }
  /// <summary>
  /// Broader check for theme messages only: any https path equal to /talratec or below it on the
  /// same host and port.
  /// </summary>
  static bool WorkspaceSource(string value) {
    Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri)
      && uri.Scheme=="https" && uri.Host=="www.workspace.example" && uri.Port==443
      && (uri.AbsolutePath=="/talratec" || uri.AbsolutePath.StartsWith("/talratec/",StringComparison.Ordinal));
  }
  /// <summary>
  /// Maps the slot into window coordinates and shows or hides the dock. Example: canvas 1400px wide
  /// with reference width 1120 gives scaleX=1.25, so slot x=100 becomes 125 pixels from the
  /// canvas's left edge.
  /// </summary>
  static void Place() {
    // A reference smaller than 300x200 is treated as no slot, which also keeps the scale divisors
    // positive.
    if(slot==null || slot[4]<300 || slot[5]<200){dock.Visible=false;return;}
    double scaleX=(double)canvas.ClientSize.Width/slot[4];
    double scaleY=(double)canvas.ClientSize.Height/slot[5];
    Rectangle bounds=new Rectangle(canvas.Left+(int)Math.Round(slot[0]*scaleX),
      canvas.Top+(int)Math.Round(slot[1]*scaleY),
      (int)Math.Round(slot[2]*scaleX),(int)Math.Round(slot[3]*scaleY));
    // Only the part of the rectangle inside the canvas is used; if less than 100x130 remains
    // visible the dock hides instead of showing a sliver.
    Rectangle visible=Rectangle.Intersect(canvas.Bounds,bounds);
    if(visible.Width<100 || visible.Height<130){dock.Visible=false;return;}
    // The region, square on top with 13px rounded bottom corners, is rebuilt only when the size
    // changes; the old region is disposed only after the new one is assigned.
    if(dock.Size!=visible.Size) {
      using(GraphicsPath shape=new GraphicsPath()){
        int width=visible.Width,height=visible.Height,r=13;
        shape.AddLines(new Point[]{new Point(0,0),new Point(width,0),new Point(width,height-r)});
        shape.AddArc(width-r*2,height-r*2,r*2,r*2,0,90);
        shape.AddArc(0,height-r*2,r*2,r*2,90,90);
        shape.CloseFigure();
        Region old=dock.Region;
        dock.Region=new Region(shape);
        if(old!=null)old.Dispose();
      }
    }
    dock.Bounds=visible; dock.BringToFront(); dock.Visible=true;
    // The first time the dock appears the side browser loads the first built-in site; later
    // showings keep whatever page it was on.
    if(!loaded) { loaded=true; Navigate(new Uri(Sites[0].Home)); }
  }
  static bool TryWebUri(string value,out Uri uri) {
    if(Uri.TryCreate(value,UriKind.Absolute,out uri))
      return (uri.Scheme=="https"||uri.Scheme=="http")
        && !string.IsNullOrEmpty(uri.Host)
        && string.IsNullOrEmpty(uri.UserInfo);
    return false;
  }
  static bool TryUrl(string value,out Uri uri) {
    uri=null;
    value=(value??"").Trim();
    if(value.Length==0 || value.Length>4096
      || System.Text.RegularExpressions.Regex.IsMatch(value,@"[\s\\]"))
      return false;
    if(TryWebUri(value,out uri))return true;
    if(!System.Text.RegularExpressions.Regex.IsMatch(value,
      @"^(?:[^:/?#]+\.[^:/?#]+|localhost|\[[0-9a-fA-F:]+\])(?=[:/?#]|$)"))return false;
    return TryWebUri("https://"+value,out uri);
  }
  static Uri Homepage() {
    if(activeSite!=null && activeSite.Logo!=null)
      return new Uri(activeSite.Home);
    if(currentUri!=null)return new Uri(currentUri.GetLeftPart(UriPartial.Authority)+"/");
    return new Uri(Sites[0].Home);
  }
  static bool TryAddress(string value,out Uri uri) {
    if(TryUrl(value,out uri))return true;
    value=(value??"").Trim();
    if(value.Length==0 || value.Length>500
      || System.Text.RegularExpressions.Regex.IsMatch(value,@"[\x00-\x1f\\]|^[a-zA-Z][a-zA-Z0-9+.-]*:"))
      return false;
    // The search text is fully percent-encoded, e.g. spaces and non-ASCII characters, so it can
    // only land in the q parameter.
    uri=new Uri("https://www.google.com/search?q="+Uri.EscapeDataString(value));
    return true;
  }
  /// <summary>
  /// A custom site is active only when the page URL equals its saved address exactly; otherwise the
  /// first built-in whose domain matches wins; the result can be null.
  /// </summary>
  static MaterialSite FindSite(Uri uri) {
    MaterialSite custom=customSites.Find(site=>site.Home==uri.AbsoluteUri);
    return custom??Array.Find(Sites,site=>site.Matches(uri));
  }
  /// <summary>
  /// Navigates on valid input; otherwise explains the accepted formats and leaves the typed text in
  /// place.
  /// </summary>
  static void SubmitAddress() {
    Uri uri;
    if(TryAddress(address.Text,out uri)) Navigate(uri);
    else MessageBox.Show(window,"请输入 HTTP 或 HTTPS 网址，或最多 500 字的搜索词。","无法打开网址",MessageBoxButtons.OK,MessageBoxIcon.Information);
  }
  /// <summary>
  /// The address box is updated before navigating, which also clears addressEdited so later source
  /// changes are shown. Requires the side browser's CoreWebView2 to exist.
  /// </summary>
  static void Navigate(Uri uri) { ShowAddress(uri); pins.CoreWebView2.Navigate(uri.AbsoluteUri); }
  /// <summary>
  /// Sets the text under syncingAddress so TextChanged does not mark it as edited; null shows the
  /// first built-in home page. The caret is moved to the start so the beginning of the URL is
  /// visible.
  /// </summary>
  static void ShowAddress(Uri uri) {
    syncingAddress=true; address.Text=uri==null?Sites[0].Home:uri.AbsoluteUri;
    address.SelectionStart=0; address.SelectionLength=0; syncingAddress=false; addressEdited=false;
  }
  /// <summary>
  /// Reads custom sites and saved order from the XML file, appending to customSites without
  /// clearing it; a missing file leaves both lists as they are.
  /// </summary>
  static void LoadFavorites() {
    // A missing file is the normal first-run case, so built-in sites keep their default order.
    if(!System.IO.File.Exists(favoritesFile)) return;
    // IO, access and XML errors are logged and leave whatever was read before the error; any other
    // exception type propagates.
    try {
      System.Xml.Linq.XElement root=System.Xml.Linq.XElement.Load(favoritesFile);
      foreach(System.Xml.Linq.XElement item in root.Elements("site")) {
        string name=(string)item.Attribute("name");
        Uri uri;
        // Entries with a blank or over-60-character name or a URL that TryWebUri rejects are
        // skipped one by one rather than failing the whole file.
        if(string.IsNullOrWhiteSpace(name)||name.Length>60||!TryWebUri((string)item.Attribute("url"),out uri))continue;
        // Duplicate addresses keep only the first entry; a custom site's domain is its full host
        // and its Logo is null.
        if(!customSites.Exists(site=>site.Home==uri.AbsoluteUri))
          customSites.Add(new MaterialSite(name,uri.AbsoluteUri,uri.Host,null));
      }
      // The order list is rebuilt from the file with duplicates and invalid URLs dropped; a file
      // without an order element leaves it empty, so AllSites falls back to default order.
      siteOrder.Clear();
      System.Xml.Linq.XElement order=root.Element("order");
      if(order!=null)foreach(System.Xml.Linq.XElement item in order.Elements("site")){
        Uri uri;
        if(TryWebUri((string)item.Attribute("url"),out uri)
          && !siteOrder.Contains(uri.AbsoluteUri))siteOrder.Add(uri.AbsoluteUri);
      }
    }
    catch(Exception ex) { if(!(ex is System.IO.IOException||ex is System.UnauthorizedAccessException
      ||ex is System.Xml.XmlException)) throw; Record("Unable to read shortcuts: "+ex.GetType().Name); }
  }
  /// <summary>
  /// Writes every custom site and the complete current display order to a new temporary file, then
  /// swaps it in with File.Replace or File.Move, so the shortcut file is never left half-written.
  /// Failures propagate; callers roll back their in-memory change.
  /// </summary>
  static void SaveFavorites() {
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(favoritesFile));
    // A random name keeps concurrent or leftover temporary files from colliding; the finally block
    // deletes it if the swap did not consume it.
    string temporary=favoritesFile+"."+Guid.NewGuid().ToString("N")+".tmp";
    try {
    System.Xml.Linq.XElement root=new System.Xml.Linq.XElement("shortcuts");
    foreach(MaterialSite site in customSites)
      root.Add(new System.Xml.Linq.XElement("site",
        new System.Xml.Linq.XAttribute("name",site.Name),
        new System.Xml.Linq.XAttribute("url",site.Home)));
    System.Xml.Linq.XElement order=new System.Xml.Linq.XElement("order");
    foreach(MaterialSite site in AllSites())
      order.Add(new System.Xml.Linq.XElement("site",new System.Xml.Linq.XAttribute("url",site.Home)));
    root.Add(order);
    root.Save(temporary);
    if(System.IO.File.Exists(favoritesFile))System.IO.File.Replace(temporary,favoritesFile,null);
    else System.IO.File.Move(temporary,favoritesFile);
    }
    finally { if(System.IO.File.Exists(temporary))System.IO.File.Delete(temporary); }
  }
  /// <summary>
  /// The dialog validates and saves through SaveNewShortcut itself; this method only refreshes the
  /// bar when the dialog closes with OK.
  /// </summary>
  static void AddShortcut() {
    using(ShortcutDialog dialog=new ShortcutDialog(currentUri==null?"":currentUri.AbsoluteUri,dark,SaveNewShortcut)) {
      if(dialog.ShowDialog(window)==DialogResult.OK) {
        activeSite=currentUri==null?Sites[0]:FindSite(currentUri);
        RebuildShortcuts(); UpdateToolbar();
      }
    }
  }
  /// <summary>
  /// Returns null on success or a message for the dialog to show. A URL already used by any custom
  /// or built-in shortcut is refused, and an empty label falls back to the host in Unicode form.
  /// </summary>
  static string SaveNewShortcut(string url,string label) {
    Uri uri;
    if(!TryUrl(url,out uri)) return "请输入有效的 HTTP 或 HTTPS 网址。";
    if(customSites.Exists(site=>site.Home==uri.AbsoluteUri)
      || Array.Exists(Sites,site=>site.Home==uri.AbsoluteUri))return "这个网址已经在快捷栏里。";
    string name=label.Trim(); if(name.Length==0)name=uri.IdnHost;
    MaterialSite shortcut=new MaterialSite(name,uri.AbsoluteUri,uri.Host,null);
    customSites.Add(shortcut);
    // If saving fails with an IO or access error the new site is taken out again, so memory and
    // file agree.
    try{SaveFavorites();}catch(Exception ex){if(!(ex is System.IO.IOException||ex is System.UnauthorizedAccessException))throw;customSites.Remove(shortcut);return "无法保存快捷网址，请检查本机存储。";}
    return null;
  }
  /// <summary>
  /// Only custom sites are in customSites, so built-in sites are left untouched. On a save failure
  /// the site goes back to its old index and the old order is restored before the user is told.
  /// </summary>
  static void RemoveShortcut(MaterialSite site) {
    int index=customSites.IndexOf(site); if(index<0)return;
    List<string> previousOrder=new List<string>(siteOrder);
    siteOrder.Remove(site.Home);
    customSites.RemoveAt(index);
    try{SaveFavorites();}catch(Exception ex){if(!(ex is System.IO.IOException||ex is System.UnauthorizedAccessException))throw;
      customSites.Insert(index,site);siteOrder.Clear();siteOrder.AddRange(previousOrder);
      MessageBox.Show(window,"无法移除快捷网址，请检查本机存储。","快捷网址");return;}
    // The active site is looked up again because the removed site may have been the highlighted
    // one.
    activeSite=currentUri==null?Sites[0]:FindSite(currentUri); RebuildShortcuts(); UpdateToolbar();
  }
  /// <summary>
  /// Disposes every shortcut button and its logo bitmap, then builds one new button per site in
  /// display order with the overflow button last.
  /// </summary>
  static void RebuildShortcuts() {
    sources.SuspendLayout(); sources.Controls.Clear();
    foreach(DockButton button in shortcuts){ if(button.Image!=null)button.Image.Dispose();button.Dispose(); }
    shortcuts.Clear();
    foreach(MaterialSite site in AllSites())
      AddShortcutButton(site);
    // The overflow button survives Clear and is added back so it always sits after the last
    // shortcut.
    sources.Controls.Add(more);
    sources.ResumeLayout();
    FitShortcuts();
  }
  /// <summary>
  /// Wires a site button for click navigation, drag reordering, context menu and Alt+arrow moves.
  /// Each call replaces site.Button, so older references point at disposed buttons after a rebuild.
  /// </summary>
  static void AddShortcutButton(MaterialSite site) {
    DockButton button=MakeShortcut(null,site.Name,()=>Navigate(new Uri(site.Home)));
    site.Button=button;
    ConfigureDropTarget(button);
    // Press position captured per button, so the drag threshold below is measured from where the
    // left button went down.
    Point dragStart=Point.Empty;
    button.MouseDown+=(s,e)=>{if(e.Button==MouseButtons.Left)dragStart=e.Location;};
    button.MouseMove+=(s,e)=>{
      // No new drag starts while one is already running; DoDragDrop keeps raising mouse events
      // during its own loop.
      if(e.Button!=MouseButtons.Left||draggingSite!=null)return;
      // The drag starts only once the pointer leaves the system drag rectangle centred on the
      // press point, so small jitters still count as clicks.
      Rectangle drag=new Rectangle(dragStart.X-SystemInformation.DragSize.Width/2,
        dragStart.Y-SystemInformation.DragSize.Height/2,
        SystemInformation.DragSize.Width,SystemInformation.DragSize.Height);
      if(drag.Contains(e.Location))return;
      // SuppressClick swallows the click that the button release would otherwise raise after the
      // drop.
      draggingSite=site;pendingDropIndex=-1;button.SuppressClick=true;
      DragDropEffects effect;
      int movedTo;
      try{
        // DoDragDrop blocks until the drop or cancel; pendingDropIndex is filled by the DragDrop
        // handler during that call.
        effect=button.DoDragDrop(site.Home,DragDropEffects.Move);
        movedTo=pendingDropIndex;
      } finally{
        // Drag state is reset and the marker cleared even if the drag throws, so later drags start
        // clean.
        draggingSite=null;dropIndex=-1;pendingDropIndex=-1;sources.Invalidate();
      }
      // The move happens only after DoDragDrop has returned, because MoveShortcut rebuilds and
      // disposes every button, including the one running the drag.
      if(effect==DragDropEffects.Move && movedTo>=0)MoveShortcut(site,movedTo);
    };
    // Built-in logos come from embedded resources named after Logo and are copied into a new
    // bitmap so the resource stream can be closed; custom sites show the first text element of
    // their name, so a surrogate pair or combined character stays whole.
    if(site.Logo!=null) {
      using(System.IO.Stream stream=typeof(TalratecDesktop).Assembly.GetManifestResourceStream(site.Logo+".png"))
      using(Bitmap resource=new Bitmap(stream))
      button.Image=new Bitmap(resource);
    } else button.Monogram=StringInfo.GetNextTextElement(site.Name).ToUpperInvariant();
    // Right-click opens the same menu as the Apps key or Shift+F10.
    button.MouseUp+=(s,e)=>{if(e.Button==MouseButtons.Right)ShowShortcutMenu(button,site);};
    button.KeyDown+=(s,e)=>{
      // Alt+Left passes current-1 and Alt+Right passes current+2, because MoveShortcut subtracts
      // one from gaps after the site; e.g. site 2 moving right asks for gap 4 and lands at index
      // 3.
      if(e.Alt && (e.KeyCode==Keys.Left||e.KeyCode==Keys.Right)) {
        e.SuppressKeyPress=true;
        List<MaterialSite> order=new List<MaterialSite>(AllSites());
        int current=order.IndexOf(site);
        MoveShortcut(site,e.KeyCode==Keys.Left?current-1:current+2);
      } else if(e.KeyCode==Keys.Apps || (e.Shift && e.KeyCode==Keys.F10)) {
        e.SuppressKeyPress=true; ShowShortcutMenu(button,site);
      }
    };
    ToolbarTips.SetToolTip(button,site.Name+" · 拖动排序\n"+site.Home);
    shortcuts.Add(button); sources.Controls.Add(button);
  }
  /// <summary>
  /// Shows as many shortcuts as whole 32px slots fit and gives up one slot to the overflow button
  /// when some are hidden. Example: 200px holds 6 slots; with 8 shortcuts 5 are shown plus the
  /// overflow button.
  /// </summary>
  static void FitShortcuts() {
    if(more==null)return;
    // At least one slot is assumed, so a collapsed strip still gives the overflow button room.
    int capacity=Math.Max(1,sources.ClientSize.Width/ShortcutWidth);
    int direct=shortcuts.Count<=capacity?shortcuts.Count:capacity-1;
    sources.SuspendLayout();
    for(int i=0;i<shortcuts.Count;i++)shortcuts[i].Visible=i<direct;
    more.Visible=direct<shortcuts.Count;
    sources.ResumeLayout();
  }
  /// <summary>
  /// A single menu is reused: the previous one is disposed before a new one is made, and the test
  /// reads shortcutMenu after opening it.
  /// </summary>
  static ContextMenuStrip NewShortcutMenu() {
    if(shortcutMenu!=null)shortcutMenu.Dispose();
    shortcutMenu=new ContextMenuStrip {
      BackColor=toolbar.BackColor,ForeColor=address.ForeColor,
      ShowImageMargin=false,Font=window.Font,Renderer=new ShortcutMenuRenderer()
    };
    return shortcutMenu;
  }
  /// <summary>
  /// Display order: sites named in siteOrder come first in saved order, then every remaining
  /// built-in and custom site in default order; saved URLs with no matching site are skipped. The
  /// iterator reads the lists afresh each time it is enumerated.
  /// </summary>
  static IEnumerable<MaterialSite> AllSites() {
    List<MaterialSite> ordered=new List<MaterialSite>(Sites);
    ordered.AddRange(customSites);
    foreach(string url in siteOrder) {
      MaterialSite site=ordered.Find(item=>item.Home==url);
      // Saved URLs that no longer match a site are skipped, e.g. a removed custom site still
      // listed in an older order element.
      if(site==null)continue;
      ordered.Remove(site);
      yield return site;
    }
    foreach(MaterialSite site in ordered)yield return site;
  }
  static void ShowShortcutMenu(Control button,MaterialSite site) {
    ContextMenuStrip menu=NewShortcutMenu();
    List<MaterialSite> order=new List<MaterialSite>(AllSites());
    int index=order.IndexOf(site);
    // Both menu entries pass gap indexes to MoveShortcut, with +2 for the right move for the same
    // reason as the Alt+arrow keys; each is disabled at its end of the list.
    menu.Items.Add("向左移动",null,(s,e)=>MoveShortcut(site,index-1)).Enabled=index>0;
    menu.Items.Add("向右移动",null,(s,e)=>MoveShortcut(site,index+2)).Enabled=index<order.Count-1;
    // Only custom sites, marked by a null Logo, offer removal.
    if(site.Logo==null) {
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("移除快捷网址",null,(s,e)=>RemoveShortcut(site));
    }
    menu.Show(button,new Point(0,button.Height));
  }
  /// <summary>
  /// insertion is a gap index from 0 to the site count, clamped into that range. Example: A,B,C
  /// with A moved to gap 2 becomes index 1 after the decrement, giving B,A,C; gap 0 or 1 for A is a
  /// no-op.
  /// </summary>
  static void MoveShortcut(MaterialSite site,int insertion) {
    List<MaterialSite> ordered=new List<MaterialSite>(AllSites());
    int current=ordered.IndexOf(site);
    if(current<0)return;
    int index=Math.Max(0,Math.Min(insertion,ordered.Count));
    // Removing the site first shifts every later position left by one, so gaps after it are
    // reduced by one.
    if(index>current)index--;
    if(index==current)return;
    ordered.RemoveAt(current);
    ordered.Insert(index,site);
    // The full order is written, so every site appears in siteOrder after any move; a failed save
    // restores the previous order and tells the user.
    List<string> previousOrder=new List<string>(siteOrder);
    siteOrder.Clear();
    foreach(MaterialSite item in ordered)siteOrder.Add(item.Home);
    try{SaveFavorites();}catch(Exception ex){if(!(ex is System.IO.IOException||ex is System.UnauthorizedAccessException))throw;siteOrder.Clear();
      siteOrder.AddRange(previousOrder);MessageBox.Show(window,"无法保存网站顺序，请检查本机存储。","快捷网址");return;}
    // Focus goes to the rebuilt button of the moved site, so repeated Alt+arrow presses keep
    // moving it.
    RebuildShortcuts(); UpdateToolbar(); site.Button.Focus();
  }
  /// <summary>
  /// Returns the gap index for a point in the strip's coordinates: the count of leading buttons, in
  /// display order, that are visible and whose midpoint is left of the point.
  /// </summary>
  static int ShortcutInsertion(Point point) {
    int index=0;
    foreach(MaterialSite site in AllSites()) {
      if(site.Button.Visible && point.X>=site.Button.Left+site.Button.Width/2)index++;
      else return index;
    }
    return index;
  }
  /// <summary>
  /// Both the strip and each button accept drops because buttons cover most of the strip; only
  /// drags started by this window, with draggingSite set, are allowed.
  /// </summary>
  static void ConfigureDropTarget(Control control) {
    control.AllowDrop=true;
    control.DragEnter+=(s,e)=>{
      if(draggingSite==null){e.Effect=DragDropEffects.None;return;}
      e.Effect=DragDropEffects.Move;
      dropIndex=ShortcutInsertion(sources.PointToClient(new Point(e.X,e.Y)));
      sources.Invalidate();
    };
    control.DragOver+=(s,e)=>{
      if(draggingSite==null){e.Effect=DragDropEffects.None;return;}
      e.Effect=DragDropEffects.Move;
      dropIndex=ShortcutInsertion(sources.PointToClient(new Point(e.X,e.Y)));
      sources.Invalidate();
    };
    // Leaving a target clears the marker; entering another target sets it again.
    control.DragLeave+=(s,e)=>{dropIndex=-1;sources.Invalidate();};
    control.DragDrop+=(s,e)=>{
      if(draggingSite==null)return;
      // The drop only records the gap; the drag source performs the move after DoDragDrop returns.
      pendingDropIndex=ShortcutInsertion(sources.PointToClient(new Point(e.X,e.Y)));
      e.Effect=DragDropEffects.Move;
    };
  }
  /// <summary>
  /// Draws the insertion line at dropIndex slots of 32px from the left, kept 2px inside the right
  /// edge.
  /// </summary>
  static void DrawDropMarker(Graphics graphics) {
    if(dropIndex<0 || draggingSite==null)return;
    int x=Math.Min(sources.ClientSize.Width-2,dropIndex*ShortcutWidth);
    using(Pen pen=new Pen(colors.Primary,2))
      graphics.DrawLine(pen,x,5,x,sources.Height-5);
  }
  /// <summary>
  /// Lists the hidden shortcuts for navigation and, when custom sites exist, a submenu to remove
  /// any of them, visible or not.
  /// </summary>
  static void ShowOverflow() {
    ContextMenuStrip menu=NewShortcutMenu();
    foreach(MaterialSite site in AllSites())
      if(!site.Button.Visible) {
        ToolStripItem item=menu.Items.Add(site.Name,null,(s,e)=>Navigate(new Uri(site.Home)));
        item.ToolTipText=site.Home;
      }
    if(customSites.Count>0) {
      ToolStripMenuItem remove=new ToolStripMenuItem("移除快捷网址");
      foreach(MaterialSite site in customSites) {
        remove.DropDownItems.Add(site.Name,null,(s,e)=>RemoveShortcut(site));
      }
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add(remove);
    }
    // Opens below the overflow button, like the shortcut context menu.
    menu.Show(more,new Point(0,more.Height));
  }
  /// <summary>
  /// Every shortcut, navigation and add button is made here with the same 30x34 size and 1px side
  /// margins that ShortcutWidth assumes.
  /// </summary>
  static DockButton MakeShortcut(string glyph,string name,Action action) {
    DockButton button=new DockButton { Glyph=glyph,AccessibleName=name,Size=new Size(30,34),
      Margin=new Padding(1,0,1,0)};
    button.Click+=(s,e)=>action();
    ToolbarTips.SetToolTip(button,name); return button;
  }
  /// <summary>
  /// Reloads the palette for the current theme, recolours the toolbar, refreshes tooltips and
  /// highlights the active site's button. Called after theme, navigation and shortcut changes;
  /// painting code reads colors, so it must run before the first paint.
  /// </summary>
  static void UpdateToolbar() {
    colors=DesktopWindow.Palette.Load(dark);
    toolbar.BackColor=colors.Surface; dock.BackColor=toolbar.BackColor;
    sources.BackColor=toolbar.BackColor;
    location.BackColor=colors.Surface;
    address.BackColor=colors.Subtle; address.ForeColor=colors.Text;
    // The address tooltip is prefixed with a failure or loading note; failure takes precedence.
    ToolbarTips.SetToolTip(address,(loadFailed?"加载失败 · ":navigating?"加载中 · ":"")+address.Text);
    ToolbarTips.SetToolTip(home,activeSite==null?"当前网站首页":activeSite.Name+" 首页");
    ToolbarTips.SetToolTip(reload,loadFailed?"加载失败，点击重试":"刷新");
    foreach(DockButton button in shortcuts){
      // Selection compares against the site's current button, so a stale button from an earlier
      // rebuild never stays highlighted.
      button.Selected=activeSite!=null && activeSite.Button==button;
      button.Invalidate();
    }
    more.Invalidate(); add.Invalidate();
    foreach(Control item in navigation.Controls)item.Invalidate();
    toolbar.Invalidate(); location.Invalidate();
  }
  /// <summary>
  /// Fills one cell of the given table row with a shortcut-style button.
  /// </summary>
  static DockButton ButtonFor(TableLayoutPanel bar,int column,string glyph,string name,Action action) {
    DockButton button=MakeShortcut(glyph,name,action); button.Dock=DockStyle.Fill;
    button.Margin=new Padding(1,0,1,1);
    bar.Controls.Add(button,column,0); return button;
  }
  /// <summary>
  /// Appends a line to the smoke log in the application folder or to the status log in the data
  /// folder; IO and access errors are dropped so logging never breaks the caller.
  /// </summary>
  static void Record(string message) {
    string status=fixture?Root:Data;
    try {
      System.IO.Directory.CreateDirectory(status);
      System.IO.File.AppendAllText(System.IO.Path.Combine(status,fixture?"smoke.txt":"client-status.txt"),message+Environment.NewLine);
    } catch(System.IO.IOException) { } catch(UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Polls a condition about every 120 ms, 100 times (about 12 seconds), yielding to the UI loop
  /// between checks so events can change state; throws if it never holds.
  /// </summary>
  static async Task Until(Func<bool> test) {
    for(int i=0;i<100;i++) {
      if(test())return;
      await Task.Delay(120);
    }
    throw new Exception("Expected client state did not appear");
  }
  // These network requests are answered locally, so this verifies the desktop
  // WebView's navigation controls without depending on third-party websites.
  static void InstallNavigationFixtures() {
    pins.CoreWebView2.AddWebResourceRequestedFilter("https://example.com/*",CoreWebView2WebResourceContext.Document);
    pins.CoreWebView2.WebResourceRequested+=(p,a)=>{
      if(!a.Request.Uri.StartsWith("https://example.com/",StringComparison.Ordinal))return;
      // Each intercepted document request increments the counter, so the reload check can see a
      // fresh request.
      fixtureLoads++;
      string html="<title>TALRATEC test page</title><a href='/next'>Next</a>";
      a.Response=pins.CoreWebView2.Environment.CreateWebResourceResponse(
        new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(html)),
        200,"OK","Content-Type: text/html; charset=utf-8");
    };
  }
  /// <summary>
  /// Opens the add-shortcut dialog through the add button and answers it from a timer, because
  /// ShowDialog blocks until the dialog closes. The timer finds the dialog by its title, fills both
  /// fields, saves a screenshot and presses Accept.
  /// </summary>
  static void SubmitTestShortcut(string url,string label) {
    Exception failure=null;
    using(System.Windows.Forms.Timer fill=new System.Windows.Forms.Timer{Interval=80}) {
      // The tick runs inside the dialog's modal loop; stopping the timer first keeps it from
      // filling the dialog twice.
      fill.Tick+=(s,e)=>{
        foreach(Form form in Application.OpenForms) {
          if(form.Text!="添加快捷网址")continue;
          fill.Stop();
          try {
            ShortcutDialog dialog=(ShortcutDialog)form;
            dialog.UrlField.Text=url; dialog.NameField.Text=label;
            using(Bitmap image=new Bitmap(form.Width,form.Height)) {
              form.DrawToBitmap(image,form.ClientRectangle);
              image.Save(System.IO.Path.Combine(Root,dark?"shortcut-dialog-dark.png":"shortcut-dialog-light.png"));
            }
            form.AcceptButton.PerformClick();
            // If the dialog stayed open, e.g. validation rejected the URL, the failure is stored
            // and the dialog closed so ShowDialog returns.
            if(form.DialogResult!=DialogResult.OK)
              throw new Exception("Add shortcut dialog rejected test URL");
          } catch(Exception ex) { failure=ex; form.Close(); }
          break;
        }
      };
      fill.Start(); add.PerformClick();
    }
    // Errors from the tick are rethrown here, after the modal loop has finished.
    if(failure!=null)throw failure;
  }
  /// <summary>
  /// Checks address parsing, the side browser's navigation controls against the local example.com
  /// pages, and the add, reopen, overflow and remove flow for custom shortcuts.
  /// </summary>
  async static Task VerifyCustomNavigation() {
    Uri uri; int count;
    // A two-word query must become a Google search with the same text in q, and file URLs or
    // credentialed URLs must be refused.
    if(!TryAddress("包装设计 灵感",out uri) || uri.Host!="www.google.com"
      || uri.AbsolutePath!="/search"
      || Uri.UnescapeDataString(uri.Query)!="?q=包装设计 灵感"
      || TryAddress("file:///C:/test",out uri)
      || TryAddress("https://a:b@example.com",out uri)) throw new Exception("Google search or address validation failed");
    Record("Address accepts Google search keywords and rejects unsafe URL schemes and credentials");
    if(!TryUrl("example.com/materials?tab=images",out uri) || uri.AbsoluteUri!=TestUrl
      || TryUrl("file:///C:/test",out uri) || TryUrl("https://a:b@example.com",out uri))
      throw new Exception("Unexpected address validation");
    address.Focus(); address.Text="example.com/materials?tab=images"; SubmitAddress();
    await Until(()=>!navigating && pins.CoreWebView2.Source==TestUrl && address.Text==TestUrl);
    await pins.CoreWebView2.ExecuteScriptAsync("document.querySelector('a').click()");
    await Until(()=>!navigating && pins.CoreWebView2.Source==SecondUrl
      && address.Text==SecondUrl && back.Enabled);
    back.PerformClick();
    await Until(()=>!navigating && pins.CoreWebView2.Source==TestUrl
      && address.Text==TestUrl && forward.Enabled);
    forward.PerformClick();
    await Until(()=>!navigating && pins.CoreWebView2.Source==SecondUrl
      && address.Text==SecondUrl);
    // Reload is detected by the request counter rather than the URL, which does not change.
    count=fixtureLoads; reload.PerformClick();
    await Until(()=>fixtureLoads>count && !navigating);
    // example.com is not a built-in site, so Home goes to the current page's root.
    home.PerformClick();
    await Until(()=>!navigating && pins.CoreWebView2.Source=="https://example.com/" && address.Text=="https://example.com/");
    Record("Editable address, bare domain, clicked links, back, forward, reload and home passed");
    // Starts from an empty, saved custom list so the add check counts exactly one site.
    customSites.Clear(); SaveFavorites(); RebuildShortcuts();
    SubmitTestShortcut("example.com/materials?tab=images","我的灵感");
    if(customSites.Count!=1 || customSites[0].Home!=TestUrl || customSites[0].Name!="我的灵感")
      throw new Exception("Shortcut not added");
    customSites[0].Button.PerformClick();
    await Until(()=>!navigating && pins.CoreWebView2.Source==TestUrl && address.Text==TestUrl
      && activeSite==customSites[0]);
    // Clearing and reloading from disk proves the new shortcut was persisted.
    customSites.Clear(); LoadFavorites();
    if(customSites.Count!=1 || customSites[0].Home!=TestUrl || customSites[0].Name!="我的灵感")
      throw new Exception("Saved shortcut did not reload");
    activeSite=FindSite(currentUri);
    RebuildShortcuts();
    UpdateToolbar();
    CaptureToolbar("toolbar-light.png");
    // Narrowing the page's aside and switching it to dark must shrink the dock enough to show the
    // overflow button.
    await canvas.CoreWebView2.ExecuteScriptAsync(
      "document.querySelector('aside').style.width='232px';document.documentElement.dataset.uiTheme='dark'");
    await Until(()=>dock.Width<235 && dark && more.Visible && add.Visible);
    more.PerformClick();
    bool seen=false;
    foreach(ToolStripItem item in shortcutMenu.Items)
      if(item.Text=="我的灵感")seen=true;
    if(!seen)throw new Exception("Custom shortcut missing from overflow");
    shortcutMenu.Close();
    CaptureToolbar("toolbar-dark-narrow.png");
    // After removal, reloading the file must not bring the site back.
    RemoveShortcut(customSites[0]);
    LoadFavorites();
    if(customSites.Count!=0) throw new Exception("Removed shortcut restored unexpectedly");
    await canvas.CoreWebView2.ExecuteScriptAsync(
      "document.querySelector('aside').style.width='335px';document.documentElement.dataset.uiTheme='light'");
    await Until(()=>dock.Width>320 && !dark);
    Record("Add dialog, saved shortcut, reopen, narrow overflow and remove passed");
  }
  /// <summary>
  /// Checks reordering in both directions, persistence of the order, and loading a file without an
  /// order element.
  /// </summary>
  static void VerifyShortcutOrder() {
    List<MaterialSite> original=new List<MaterialSite>(AllSites());
    string source=pins.CoreWebView2.Source;
    // Gap 0 moves the second built-in site to the front; the browser's source must not change.
    MoveShortcut(Sites[1],0);
    if(new List<MaterialSite>(AllSites())[0]!=Sites[1] || pins.CoreWebView2.Source!=source)
      throw new Exception("Reordering must move Google without navigating");
    siteOrder.Clear();LoadFavorites();
    if(new List<MaterialSite>(AllSites())[0]!=Sites[1])
      throw new Exception("Site order did not survive reload");
    // Moving back uses its original index + 1 because gaps after the current position are reduced
    // by one.
    RebuildShortcuts();MoveShortcut(Sites[1],original.IndexOf(Sites[1])+1);
    List<MaterialSite> restored=new List<MaterialSite>(AllSites());
    for(int i=0;i<original.Count;i++)if(original[i]!=restored[i])
      throw new Exception("Move right did not restore order");
    SubmitTestShortcut(TestUrl,"排序测试");
    MaterialSite custom=customSites[0];
    MoveShortcut(custom,1);
    customSites.Clear();siteOrder.Clear();LoadFavorites();
    List<MaterialSite> saved=new List<MaterialSite>(AllSites());
    if(saved[1].Home!=TestUrl || customSites.Count!=1)
      throw new Exception("Custom site order was not persisted");
    // Deleting the order element mimics a file written without it; loading must keep the custom
    // site and restore default order.
    System.Xml.Linq.XElement withoutOrder=System.Xml.Linq.XElement.Load(favoritesFile);
    withoutOrder.Element("order").Remove();withoutOrder.Save(favoritesFile);
    customSites.Clear();siteOrder.Clear();LoadFavorites();
    if(customSites.Count!=1 || new List<MaterialSite>(AllSites())[0]!=Sites[0])
      throw new Exception("Older shortcut files no longer load");
    RebuildShortcuts();RemoveShortcut(customSites[0]);
    Record("Built-in and custom shortcuts move both directions, keep navigation, persist order and migrate older files");
  }
  /// <summary>
  /// Fails if any control is clipped, logs the bounds, then saves a composed image of the toolbar.
  /// </summary>
  static void CaptureToolbar(string filename) {
    if(address.Bottom>location.Height || back.Height<24 || back.Bottom>navigation.Height
      || add.Height<24 || add.Bottom>sources.Parent.Height)
      throw new Exception("Browser controls are clipped");
    Record("Bounds: navigation="+navigation.Bounds+" back="+back.Bounds+" address="+address.Bounds+
      " add="+add.Bounds+" sources="+sources.Bounds);
    using(Bitmap image=new Bitmap(toolbar.Width,toolbar.Height)) {
      RenderToolbar(toolbar,image,Point.Empty);
      image.Save(System.IO.Path.Combine(Root,filename));
    }
  }
  /// <summary>
  /// DrawToBitmap on a container does not reliably include every child, so each visible control is
  /// drawn in turn at its accumulated offset, parents first so children land on top. Buttons and
  /// text boxes are leaves and are not descended into.
  /// </summary>
  static void RenderToolbar(Control control,Bitmap target,Point origin) {
    using(Bitmap bitmap=new Bitmap(control.Width,control.Height)) {
      control.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));
      using(Graphics graphics=Graphics.FromImage(target))graphics.DrawImageUnscaled(bitmap,origin);
    }
    if(control is DockButton || control is TextBox)return;
    foreach(Control child in control.Controls)
      if(child.Visible && child.Width>0 && child.Height>0)
        RenderToolbar(child,target,new Point(origin.X+child.Left,origin.Y+child.Top));
  }
  /// <summary>
  /// The full smoke test: waits for the fixture page and bridge, exercises the dock through the
  /// page's own controls, then runs the navigation, ordering, logo and dialog checks; only a
  /// complete run sets exit code 0.
  /// </summary>
  static async Task Smoke() {
    await Until(()=>canvas.CoreWebView2.Source==Fixture);
    string state="";
    // Waits up to 80 × 100 ms for the bridge to mark itself on the page.
    for(int i=0;i<80 && state!="true";i++) {
      state=await canvas.CoreWebView2.ExecuteScriptAsync(
        "Boolean(window.__talratecPinterestDock)");
      if(state!="true")await Task.Delay(100);
    }
    if(state!="true")throw new Exception("Canvas bridge failed");
    // Before the page switches to online mode no slot may have been reported, so the dock must
    // still be hidden.
    if(dock.Visible)throw new Exception("Local mode displayed browser");
    await canvas.CoreWebView2.ExecuteScriptAsync("document.getElementById('online').click()");
    await Until(()=>dock.Visible && pins.CoreWebView2.Source.StartsWith(Sites[0].Home,StringComparison.Ordinal));
    // The bridge must hide the page's own web chrome and nested feed while the native browser
    // covers the slot.
    string hidden=await canvas.CoreWebView2.ExecuteScriptAsync(
      "['web-chrome','web-feed'].every(id=>getComputedStyle(document.getElementById(id)).visibility==='hidden')");
    if(hidden!="true")throw new Exception("Website navigation or nested feed leaked into the desktop browser");
    Record("Nested website feed and duplicate navigation hidden by native browser takeover");
    // Fixed expectations for where the fixture page's slot lands in the window.
    if(dock.Width<260 || dock.Width>390 || dock.Left>140 || dock.Top<140)
      throw new Exception("Browser does not match the materials slot: "+dock.Bounds);
    string nativeUrl=pins.CoreWebView2.Source;
    Record("Inline browser visible "+dock.Bounds+" "+nativeUrl);
    // Switching to local must hide the dock and remove the takeover markers; switching back must
    // show the same page without navigating.
    await canvas.CoreWebView2.ExecuteScriptAsync("document.getElementById('local').click()");
    await Until(()=>!dock.Visible);
    string covered=await canvas.CoreWebView2.ExecuteScriptAsync(
      "!document.querySelector('[data-native-materials-covered]') && !document.querySelector('[data-native-pinterest]')");
    if(covered!="true")throw new Exception("Native takeover markers remained in local mode");
    await canvas.CoreWebView2.ExecuteScriptAsync("document.getElementById('online').click()");
    await Until(()=>dock.Visible);
    if(pins.CoreWebView2.Source!=nativeUrl)throw new Exception("Browser navigation changed on toggle");
    Record("Local hides browser; Online restores the same browser");
    // The native dock remains pinned to the canvas, including narrow panes.
    await canvas.CoreWebView2.ExecuteScriptAsync(
      "document.querySelector('aside').style.width='250px';document.documentElement.dataset.uiTheme='dark'");
    await Until(()=>dock.Width<255 && dark);
    // At the 250px width, the address box, a built-in logo button and the browser area must keep
    // usable sizes, with navigation above the shortcut row and the add button inside it.
    if(address.Width<80 || Sites[5].Button.Width<24 || pins.Height<300
      || navigation.Top>=sources.Parent.Top || add.Right>sources.Parent.Width
      )
      throw new Exception("Toolbar does not fit the narrow pane");
    // The browser toolbar follows the canvas light/dark state.
    if(toolbar.BackColor!=Color.FromArgb(30,30,30))
      throw new Exception("Dark toolbar colors not applied");
    await canvas.CoreWebView2.ExecuteScriptAsync(
      "document.querySelector('aside').style.width='335px';document.documentElement.dataset.uiTheme='light'");
    await Until(()=>dock.Width>320 && !dark);
    Record("Navigation and address above shortcuts and add; fits 250px; theme follows canvas");
    await VerifyCustomNavigation();
    VerifyShortcutOrder();
    // Each built-in site must have its logo, fit inside the dock, start navigation to its exact
    // home page and become the active site.
    foreach(MaterialSite site in Sites) {
      if(site.Button.Image==null || site.Button.Right>dock.Width)
        throw new Exception("Site logo missing or clipped: "+site.Name);
      TaskCompletionSource<bool> started=new TaskCompletionSource<bool>();
      EventHandler<CoreWebView2NavigationStartingEventArgs> capture=(sender,args)=>{
        if(args.Uri==site.Home)started.TrySetResult(true);
      };
      pins.CoreWebView2.NavigationStarting+=capture;
      site.Button.PerformClick();
      await Until(()=>started.Task.IsCompleted && site==activeSite);
      pins.CoreWebView2.NavigationStarting-=capture;
      Record(site.Name+" logo starts navigation in the materials pane");
    }
    // Removing the page's aside removes the slot, and the dock must hide.
    await canvas.CoreWebView2.ExecuteScriptAsync("document.querySelector('aside').remove()");
    await Until(()=>!dock.Visible);
    Record("Closing the materials panel hides the browser");
    // Exit code 0 is set only after every earlier check has passed.
    await VerifyScriptDialogs();
    Environment.ExitCode=0;
  }
  /// <summary>
  /// Checks the native beforeunload dialog in both themes: the Accept button must keep the page and
  /// its unsaved state, and the OK-result button must reload. Then checks alert, confirm and prompt
  /// results.
  /// </summary>
  async static Task VerifyScriptDialogs() {
    foreach(bool night in new[]{false,true}) {
      window.SetTheme(night);
      // The sentinel proves whether the page survived; the handler makes a reload ask for
      // confirmation.
      await canvas.CoreWebView2.ExecuteScriptAsync(
        "window.reloadSentinel='unsaved work';window.onbeforeunload=e=>{e.preventDefault();e.returnValue='';}");
      // Runtime.evaluate with userGesture gives the page user activation, which the browser
      // requires before it shows a beforeunload prompt.
      await canvas.CoreWebView2.CallDevToolsProtocolMethodAsync(
        "Runtime.evaluate",
        "{\"expression\":\"document.body.click()\",\"userGesture\":true}");
      // Counts canvas navigations finished during this theme pass: zero after cancelling, at least
      // one after confirming.
      int completed=0;
      EventHandler<CoreWebView2NavigationCompletedEventArgs> completeCount=
        (s,e)=>completed++;
      canvas.CoreWebView2.NavigationCompleted+=completeCount;
      foreach(bool confirm in new[]{false,true}) {
        TaskCompletionSource<bool> selected=new TaskCompletionSource<bool>();
        using(System.Windows.Forms.Timer chooser=new System.Windows.Forms.Timer{Interval=60}) {
          // Answers the first ScriptDialog found; without confirm it screenshots the dialog and
          // presses its AcceptButton, otherwise it presses the button whose DialogResult is OK.
          chooser.Tick+=delegate{
            foreach(Form form in Application.OpenForms) {
              ScriptDialog dialog=form as ScriptDialog;
              if(dialog==null)continue;
              chooser.Stop();
              if(!confirm) {
                using(Bitmap image=new Bitmap(dialog.Width,dialog.Height))
                  { dialog.DrawToBitmap(image,dialog.ClientRectangle);
                    image.Save(System.IO.Path.Combine(Root,night?"reload-dialog-dark.png":"reload-dialog-light.png")); }
                dialog.AcceptButton.PerformClick();
              } else foreach(Control control in dialog.Controls) {
                Button button=control as Button;
                if(button!=null && button.DialogResult==DialogResult.OK)
                  { button.PerformClick(); break; }
              }
              selected.TrySetResult(true); break;
            }
          };
          // Reload raises the beforeunload dialog; the loop waits until the timer has answered it.
          chooser.Start(); canvas.CoreWebView2.Reload(); await Until(()=>selected.Task.IsCompleted);
        }
        if(confirm) {
          await Until(()=>completed>0);
        } else {
          // Gives a cancelled reload time to show up before checking that nothing navigated and
          // the sentinel survived.
          await Task.Delay(200);
          if(completed!=0 || (await canvas.CoreWebView2.ExecuteScriptAsync("window.reloadSentinel"))!="\"unsaved work\"")
            throw new Exception("Cancel reload lost unsaved work");
        }
      }
      canvas.CoreWebView2.NavigationCompleted-=completeCount;
    }
    window.SetTheme(false);
    // Results arrive as JSON: confirm gives true or false, a cancelled prompt gives null, an
    // accepted prompt gives the edited text, and alert lets the script continue to its final
    // value.
    await VerifyPageDialog("confirm('confirm test')",false,"false");
    await VerifyPageDialog("confirm('confirm test')",true,"true");
    await VerifyPageDialog("prompt('prompt test','initial')",false,"null");
    await VerifyPageDialog("prompt('prompt test','initial')",true,"\"edited\"");
    await VerifyPageDialog("alert('alert test');'done'",true,"\"done\"");
    Record("Themed reload: Enter/cancel preserves unsaved content; explicit leave reloads; light/dark and alert/confirm/prompt passed");
  }
  /// <summary>
  /// Runs a script that opens a page dialog, answers it from a timer with OK or Cancel, and
  /// compares the script's JSON result; the prompt input is set to "edited" before answering either
  /// way.
  /// </summary>
  async static Task VerifyPageDialog(string script,bool accept,string expected) {
    bool seen=false;
    using(System.Windows.Forms.Timer chooser=new System.Windows.Forms.Timer{Interval=60}) {
    chooser.Tick+=delegate{
      foreach(Form form in Application.OpenForms) {
        ScriptDialog dialog=form as ScriptDialog;
        if(dialog==null)continue;
        chooser.Stop(); seen=true;
        // Cancelling a prompt must still yield null even though its input was edited.
        if(dialog.Input!=null)dialog.Input.Text="edited";
        foreach(Control control in dialog.Controls) {
          Button button=control as Button;
          if(button!=null && button.DialogResult==(accept?DialogResult.OK:DialogResult.Cancel))
            { button.PerformClick(); break; }
        }
        break;
      }
    };
    chooser.Start();
    // ExecuteScriptAsync completes only after the dialog is answered, so seen is already set when
    // the result arrives.
    string actual=await canvas.CoreWebView2.ExecuteScriptAsync(script);
    // Fails if no dialog was intercepted or the page got a different answer.
    if(!seen || actual!=expected) throw new Exception("Script dialog semantics changed: "+actual);
    }
  }
}
