// Stand-in for the WebView2 runtime: drives Debian's headless Chromium over the DevTools protocol.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.WinForms {
  // Shows the page's screencast and forwards mouse and keyboard input to it.
  public class WebView2 : Control {
    CoreWebView2Environment environment; Bitmap frame; int clicks=1;
    public WebView2() {
      SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint|ControlStyles.Selectable,true);
      BackColor=Color.White;
    }
    public CoreWebView2 CoreWebView2{get;private set;}
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null) {
      if(CoreWebView2!=null)return;
      this.environment=environment??await CoreWebView2Environment.CreateAsync();
      var ui=SynchronizationContext.Current as WindowsFormsSynchronizationContext??new WindowsFormsSynchronizationContext();
      CoreWebView2 core=await CoreWebView2.Create(this.environment,ui);
      core.Frame=ShowFrame; CoreWebView2=core;
      await Viewport();
    }
    // Headless Chromium sends no frame for a resize alone, so the screencast restarts to show the new size.
    async Task Viewport() {
      await CoreWebView2.Call("Emulation.setDeviceMetricsOverride",new JObject{["width"]=Math.Max(1,ClientSize.Width),
        ["height"]=Math.Max(1,ClientSize.Height),["deviceScaleFactor"]=1,["mobile"]=false});
      await CoreWebView2.Call("Page.stopScreencast");
      await CoreWebView2.Call("Page.startScreencast",new JObject{["format"]="jpeg",["quality"]=85,["everyNthFrame"]=1});
    }
    /// <summary>
    /// In this stub the page appears as JPEG screencast frames at quality 85 and scale factor 1, so
    /// it shows compression artifacts and ignores display DPI. WebView2 renders the page natively
    /// in the control.
    /// </summary>
    void ShowFrame(byte[] data) {
      Bitmap next;
      using(var stream=new MemoryStream(data))using(var image=Image.FromStream(stream))next=new Bitmap(image);
      Bitmap old=frame; frame=next; if(old!=null)old.Dispose();
      Invalidate();
    }
    protected override void OnClientSizeChanged(EventArgs e) {
      base.OnClientSizeChanged(e);
      if(CoreWebView2!=null)Viewport();
    }
    protected override void OnPaintBackground(PaintEventArgs e){}
    protected override void OnPaint(PaintEventArgs e) {
      if(frame!=null)e.Graphics.DrawImageUnscaled(frame,0,0);
      using(var brush=new SolidBrush(BackColor)) {
        int w=frame==null?0:frame.Width, h=frame==null?0:frame.Height;
        e.Graphics.FillRectangle(brush,w,0,Math.Max(0,Width-w),Height);
        e.Graphics.FillRectangle(brush,0,h,w,Math.Max(0,Height-h));
      }
      base.OnPaint(e);
    }
    static int Modifiers() {
      Keys k=ModifierKeys;
      return ((k&Keys.Alt)!=0?1:0)|((k&Keys.Control)!=0?2:0)|((k&Keys.Shift)!=0?8:0);
    }
    void Mouse(string type,MouseEventArgs e,int count,int wheel=0) {
      if(CoreWebView2==null)return;
      string button=e.Button==MouseButtons.Left?"left":e.Button==MouseButtons.Right?"right":e.Button==MouseButtons.Middle?"middle":"none";
      var args=new JObject{["type"]=type,["x"]=e.X,["y"]=e.Y,["button"]=button,["clickCount"]=count,["modifiers"]=Modifiers()};
      if(type=="mouseWheel"){ args["deltaX"]=0; args["deltaY"]=-wheel; }
      CoreWebView2.Call("Input.dispatchMouseEvent",args);
    }
    protected override void OnMouseDown(MouseEventArgs e){ Focus(); clicks=Math.Max(1,e.Clicks); Mouse("mousePressed",e,clicks); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e){ Mouse("mouseReleased",e,clicks); base.OnMouseUp(e); }
    protected override void OnMouseMove(MouseEventArgs e){ Mouse("mouseMoved",e,0); base.OnMouseMove(e); }
    protected override void OnMouseWheel(MouseEventArgs e){ Mouse("mouseWheel",new MouseEventArgs(MouseButtons.None,0,e.X,e.Y,0),0,e.Delta); base.OnMouseWheel(e); }
    protected override bool IsInputKey(Keys keyData){ return true; }
    static readonly Keys[] Special={Keys.Enter,Keys.Back,Keys.Tab,Keys.Escape,Keys.Delete,Keys.Left,Keys.Up,Keys.Right,Keys.Down,Keys.Home,Keys.End,Keys.PageUp,Keys.PageDown};
    static readonly string[] Names={"Enter","Backspace","Tab","Escape","Delete","ArrowLeft","ArrowUp","ArrowRight","ArrowDown","Home","End","PageUp","PageDown"};
    void Key(string type,string key,int code,string text) {
      if(CoreWebView2==null)return;
      var args=new JObject{["type"]=type,["key"]=key,["windowsVirtualKeyCode"]=code,["modifiers"]=Modifiers()};
      if(text!=null){ args["text"]=text; args["unmodifiedText"]=text; }
      CoreWebView2.Call("Input.dispatchKeyEvent",args);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      int i=Array.IndexOf(Special,e.KeyCode);
      if(i>=0)Key(e.KeyCode==Keys.Enter?"keyDown":"rawKeyDown",Names[i],(int)e.KeyCode,e.KeyCode==Keys.Enter?"\r":null);
      base.OnKeyDown(e);
    }
    protected override void OnKeyUp(KeyEventArgs e) {
      int i=Array.IndexOf(Special,e.KeyCode);
      if(i>=0)Key("keyUp",Names[i],(int)e.KeyCode,null);
      base.OnKeyUp(e);
    }
    /// <summary>
    /// Only printable characters and the keys in Special reach the page. Control shortcuts,
    /// function keys and other keys are dropped, whereas WebView2 receives all keyboard input.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e) {
      if(e.KeyChar>=' ') {
        string text=e.KeyChar.ToString(); int code=char.ToUpperInvariant(e.KeyChar);
        Key("keyDown",text,code<128?code:0,text); Key("keyUp",text,code<128?code:0,null);
      }
      base.OnKeyPress(e);
    }
    protected override void Dispose(bool disposing) {
      if(disposing) {
        if(environment!=null)environment.Close();
        if(frame!=null){frame.Dispose();frame=null;}
      }
      base.Dispose(disposing);
    }
  }
}
