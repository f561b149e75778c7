// Stand-in for the WebView2 runtime: drives Debian's headless Chromium over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core {
  /// <summary>
  /// This stub reports only Unknown or OperationCanceled, for aborted loads and cancelled
  /// navigations. WebView2 reports many more specific statuses, such as a timeout or an unresolved
  /// host name.
  /// </summary>
  public enum CoreWebView2WebErrorStatus { Unknown=0, OperationCanceled=14 }
  public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
  public enum CoreWebView2WebResourceContext { All, Document }

  public class CoreWebView2NavigationStartingEventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri){Uri=uri;}
    public string Uri{get;private set;}
    public bool Cancel{get;set;}
  }
  public class CoreWebView2SourceChangedEventArgs {
    internal CoreWebView2SourceChangedEventArgs(bool isNew){IsNewDocument=isNew;}
    public bool IsNewDocument{get;private set;}
  }
  public class CoreWebView2DOMContentLoadedEventArgs { internal CoreWebView2DOMContentLoadedEventArgs(){} }
  public class CoreWebView2NavigationCompletedEventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool ok,CoreWebView2WebErrorStatus status){IsSuccess=ok;WebErrorStatus=status;}
    public bool IsSuccess{get;private set;}
    public CoreWebView2WebErrorStatus WebErrorStatus{get;private set;}
  }
  public class CoreWebView2NewWindowRequestedEventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri,bool user){Uri=uri;IsUserInitiated=user;}
    public string Uri{get;private set;}
    public bool IsUserInitiated{get;private set;}
    public bool Handled{get;set;}
  }
  public class CoreWebView2WebResourceRequest {
    internal CoreWebView2WebResourceRequest(string uri){Uri=uri;}
    public string Uri{get;private set;}
  }
  public class CoreWebView2WebResourceResponse {
    internal Stream Content; internal int StatusCode; internal string ReasonPhrase, Headers;
    internal CoreWebView2WebResourceResponse(){}
  }
  public class CoreWebView2WebResourceRequestedEventArgs {
    internal CoreWebView2WebResourceRequestedEventArgs(string uri){Request=new CoreWebView2WebResourceRequest(uri);}
    public CoreWebView2WebResourceRequest Request{get;private set;}
    public CoreWebView2WebResourceResponse Response{get;set;}
  }
  public class CoreWebView2WebMessageReceivedEventArgs {
    readonly string json;
    internal CoreWebView2WebMessageReceivedEventArgs(string source,string message){Source=source;json=message;}
    public string Source{get;private set;}
    public string TryGetWebMessageAsString() {
      JToken value=null;
      try{value=Cdp.Parse(json);}catch(JsonException){}
      if(value==null || value.Type!=JTokenType.String) throw new ArgumentException("The web message is not a string.");
      return (string)value;
    }
  }
  public class CoreWebView2Deferral {
    Action done;
    internal CoreWebView2Deferral(Action complete){done=complete;}
    public void Complete(){ Action d=Interlocked.Exchange(ref done,null); if(d!=null)d(); }
  }
  public class CoreWebView2ScriptDialogOpeningEventArgs {
    internal bool Accepted; internal CoreWebView2Deferral Deferral; internal Action Answer;
    internal CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind,string message,string text) {
      Kind=kind; Message=message; DefaultText=text; ResultText="";
    }
    public CoreWebView2ScriptDialogKind Kind{get;private set;}
    public string Message{get;private set;}
    public string DefaultText{get;private set;}
    public string ResultText{get;set;}
    public void Accept(){Accepted=true;}
    public CoreWebView2Deferral GetDeferral(){ return Deferral??(Deferral=new CoreWebView2Deferral(Answer)); }
  }
  public class CoreWebView2Settings {
    internal CoreWebView2Settings(){}
    public bool AreDefaultScriptDialogsEnabled{get;set;}=true;
    public bool IsWebMessageEnabled{get;set;}=true;
  }

  // One DevTools WebSocket per browser; replies and events are routed by id and sessionId.
  internal sealed class Cdp {
    static readonly JsonSerializerSettings Plain=new JsonSerializerSettings{DateParseHandling=DateParseHandling.None};
    internal static JToken Parse(string json){ return JsonConvert.DeserializeObject<JToken>(json,Plain); }
    readonly ClientWebSocket socket;
    readonly Dictionary<int,TaskCompletionSource<JObject>> calls=new Dictionary<int,TaskCompletionSource<JObject>>();
    internal readonly Dictionary<string,Action<string,JObject>> Sessions=new Dictionary<string,Action<string,JObject>>();
    internal event Action<string,JObject> BrowserEvent;
    Task sending=Task.FromResult(0); int next; bool closed;
    internal Cdp(ClientWebSocket ws){socket=ws; Task.Run(Receive);}
    internal Task<JObject> Call(string method,JObject args=null,string session=null) {
      var reply=new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
      var message=new JObject{["method"]=method,["params"]=args??new JObject()};
      if(session!=null)message["sessionId"]=session;
      lock(calls) {
        if(closed){reply.SetException(new InvalidOperationException("The browser connection is closed."));return reply.Task;}
        message["id"]=++next; calls[next]=reply;
        var bytes=new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
        sending=sending.ContinueWith(t=>socket.SendAsync(bytes,WebSocketMessageType.Text,true,CancellationToken.None)).Unwrap();
      }
      return reply.Task;
    }
    async Task Receive() {
      var buffer=new byte[1<<16]; var text=new MemoryStream();
      try {
        while(true) {
          var got=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),CancellationToken.None);
          if(got.MessageType==WebSocketMessageType.Close)break;
          text.Write(buffer,0,got.Count);
          if(!got.EndOfMessage)continue;
          var message=(JObject)Parse(Encoding.UTF8.GetString(text.GetBuffer(),0,(int)text.Length));
          text.SetLength(0);
          try{Dispatch(message);}catch(Exception ex){Trace.WriteLine(ex);}
        }
      } catch(Exception ex){Trace.WriteLine(ex);}
      lock(calls) {
        closed=true;
        foreach(var reply in calls.Values)reply.TrySetException(new InvalidOperationException("The browser connection is closed."));
        calls.Clear();
      }
    }
    void Dispatch(JObject message) {
      JToken id=message["id"];
      if(id!=null) {
        TaskCompletionSource<JObject> reply;
        lock(calls){ if(!calls.TryGetValue((int)id,out reply))return; calls.Remove((int)id); }
        if(message["error"]!=null)reply.SetException(new InvalidOperationException((string)message["error"]["message"]));
        else reply.SetResult(message["result"] as JObject??new JObject());
        return;
      }
      string method=(string)message["method"], session=(string)message["sessionId"];
      JObject args=message["params"] as JObject??new JObject();
      Action<string,JObject> handler=null;
      if(session==null){ var e=BrowserEvent; if(e!=null)e(method,args); }
      else { lock(Sessions)Sessions.TryGetValue(session,out handler); if(handler!=null)handler(method,args); }
    }
  }

  public class CoreWebView2Environment {
    static readonly List<Process> browsers=new List<Process>();
    static CoreWebView2Environment() {
      AppDomain.CurrentDomain.ProcessExit+=(s,e)=>KillAll();
      System.Windows.Forms.Application.ApplicationExit+=(s,e)=>KillAll();
    }
    static void KillAll(){ lock(browsers)foreach(var p in browsers.ToArray())Kill(p); }
    static void Kill(Process p){ try{ p.StandardInput.Close(); }catch(Exception){} }
    internal Cdp Browser; Process process;
    CoreWebView2Environment(){}

    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null) {
      string folder=browserExecutableFolder??System.Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"), exe="chromium";
      if(!string.IsNullOrEmpty(folder))
        exe=File.Exists(folder)?folder:new[]{"chromium","chrome","chromium-browser","google-chrome"}
          .Select(name=>Path.Combine(folder,name)).FirstOrDefault(File.Exists)??Path.Combine(folder,"chromium");
      // Without a userDataFolder, this stub gives each environment a new temporary profile, so
      // cookies and storage do not carry over between runs. WebView2 instead defaults to a fixed
      // folder next to the application's executable.
      userDataFolder=Path.GetFullPath(userDataFolder??Path.Combine(Path.GetTempPath(),"webview2-"+Guid.NewGuid().ToString("N")));
      Directory.CreateDirectory(userDataFolder);
      string portFile=Path.Combine(userDataFolder,"DevToolsActivePort");
      File.Delete(portFile);
      var args=new List<string>{"--headless","--no-sandbox","--disable-gpu","--disable-quic","--no-first-run",
        "--disable-background-networking","--disable-component-update","--disable-sync","--no-default-browser-check",
        "--disable-features=BackForwardCache","--user-data-dir="+userDataFolder,"--remote-debugging-port=0"};
      string extra=System.Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")??"";
      foreach(Match m in Regex.Matches(extra,"(?:\"[^\"]*\"?|[^\\s\"])+"))args.Add(m.Value.Replace("\"",""));
      args.Add("about:blank");
      // A shell watchdog ends Chromium once our end of its stdin closes, even when Mono itself is killed.
      args.InsertRange(0,new[]{"-c","exec 3<&0; \"$0\" \"$@\" </dev/null 3<&- & c=$!; (read x <&3; kill $c) & wait $c",exe});
      var env=new CoreWebView2Environment();
      var p=env.process=new Process{StartInfo=new ProcessStartInfo("/bin/sh",string.Join(" ",args.Select(a=>"\""+a.Replace("\\","\\\\").Replace("\"","\\\"")+"\""))) {
        UseShellExecute=false,RedirectStandardInput=true,RedirectStandardError=true,RedirectStandardOutput=true }};
      p.ErrorDataReceived+=(s,e)=>{}; p.OutputDataReceived+=(s,e)=>{};
      p.Start(); p.BeginErrorReadLine(); p.BeginOutputReadLine();
      lock(browsers)browsers.Add(p);
      string[] lines=null;
      for(int i=0;;i++) {
        try{ if(File.Exists(portFile))lines=File.ReadAllLines(portFile); }catch(IOException){}
        if(lines!=null && lines.Length>=2)break;
        if(p.HasExited || i>300){ env.Close(); throw new InvalidOperationException("Chromium did not start: "+exe); }
        await Task.Delay(100);
      }
      var socket=new ClientWebSocket();
      await socket.ConnectAsync(new Uri("ws://127.0.0.1:"+lines[0].Trim()+lines[1].Trim()),CancellationToken.None);
      env.Browser=new Cdp(socket);
      await env.Browser.Call("Target.setDiscoverTargets",new JObject{["discover"]=true});
      return env;
    }
    internal void Close(){ if(process==null)return; Kill(process); lock(browsers)browsers.Remove(process); }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content,int statusCode,string reasonPhrase,string headers) {
      return new CoreWebView2WebResourceResponse{Content=content,StatusCode=statusCode,ReasonPhrase=reasonPhrase,Headers=headers};
    }
  }

  public class CoreWebView2 {
    /// <summary>
    /// The page-side chrome.webview created here has only postMessage, which sends its argument as
    /// JSON through the __wv2post binding. WebView2's object also lets the page listen for messages
    /// from the host.
    /// </summary>
    const string Shim="(()=>{const w=window;w.chrome=w.chrome||{};"+
      "w.chrome.webview={postMessage:m=>w.__wv2post(JSON.stringify(m))};})();";
    readonly CoreWebView2Environment environment;
    readonly Cdp cdp; readonly SynchronizationContext ui;
    readonly string target, session;
    readonly Queue<KeyValuePair<string,JObject>> queue=new Queue<KeyValuePair<string,JObject>>();
    readonly List<Regex> filters=new List<Regex>();
    readonly Dictionary<string,string> frames=new Dictionary<string,string>();
    readonly Dictionary<int,string> contexts=new Dictionary<int,string>();
    readonly Queue<bool> windowsHandled=new Queue<bool>(); readonly Queue<string> windows=new Queue<string>();
    bool pumping, pending, committed; string navigation, loader;
    CoreWebView2WebErrorStatus failure;
    internal Action<byte[]> Frame;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<object> HistoryChanged;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;

    public CoreWebView2Settings Settings{get;private set;}
    public CoreWebView2Environment Environment{get{return environment;}}
    public string Source{get;private set;}
    public bool CanGoBack{get;private set;}
    public bool CanGoForward{get;private set;}

    CoreWebView2(CoreWebView2Environment env,SynchronizationContext context,string targetId,string sessionId) {
      environment=env; cdp=env.Browser; ui=context; target=targetId; session=sessionId;
      Settings=new CoreWebView2Settings(); Source="about:blank";
    }
    internal static async Task<CoreWebView2> Create(CoreWebView2Environment env,SynchronizationContext ui) {
      string id=(string)(await env.Browser.Call("Target.createTarget",new JObject{["url"]="about:blank",["newWindow"]=true}))["targetId"];
      string sid=(string)(await env.Browser.Call("Target.attachToTarget",new JObject{["targetId"]=id,["flatten"]=true}))["sessionId"];
      var view=new CoreWebView2(env,ui,id,sid);
      lock(env.Browser.Sessions)env.Browser.Sessions[sid]=view.Received;
      env.Browser.BrowserEvent+=(m,p)=>{
        if(m=="Target.targetCreated" && (string)p["targetInfo"]["openerId"]==id)view.Post(m,p);
      };
      await Task.WhenAll(view.Call("Page.enable"),view.Call("Runtime.enable"),view.Call("Network.enable"),
        view.Call("Page.setLifecycleEventsEnabled",new JObject{["enabled"]=true}),
        view.Call("Runtime.addBinding",new JObject{["name"]="__wv2post"}),
        view.Call("Page.addScriptToEvaluateOnNewDocument",new JObject{["source"]=Shim}),
        view.Call("Emulation.setFocusEmulationEnabled",new JObject{["enabled"]=true}),
        view.Call("Fetch.enable",new JObject{["patterns"]=new JArray(new JObject{["requestStage"]="Request",["resourceType"]="Document"})}));
      return view;
    }
    internal Task<JObject> Call(string method,JObject args=null){ return cdp.Call(method,args,session); }

    public void Navigate(string uri){ Call("Page.navigate",new JObject{["url"]=uri}); }
    public void Reload(){ Call("Page.reload"); }
    public void GoBack(){ Go(-1); }
    public void GoForward(){ Go(1); }
    async void Go(int step) {
      try {
        JObject history=await Call("Page.getNavigationHistory");
        int index=(int)history["currentIndex"]+step; var entries=(JArray)history["entries"];
        if(index>=0 && index<entries.Count && !(index==0 && (string)entries[0]["url"]=="about:blank"))
          await Call("Page.navigateToHistoryEntry",new JObject{["entryId"]=entries[index]["id"]});
      } catch(InvalidOperationException){}
    }
    public async Task<string> ExecuteScriptAsync(string javaScript) {
      try {
        JObject reply=await Call("Runtime.evaluate",new JObject{["expression"]=javaScript,["returnByValue"]=true,["awaitPromise"]=false});
        JToken value=reply["result"]["value"];
        return reply["exceptionDetails"]!=null||value==null?"null":value.ToString(Formatting.None);
      } catch(InvalidOperationException){ return "null"; }
    }
    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      return (string)(await Call("Page.addScriptToEvaluateOnNewDocument",new JObject{["source"]=javaScript}))["identifier"];
    }
    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName,string parametersAsJson) {
      JObject args=string.IsNullOrEmpty(parametersAsJson)?new JObject():(JObject)Cdp.Parse(parametersAsJson);
      return (await Call(methodName,args)).ToString(Formatting.None);
    }
    // Only document requests are intercepted (Fetch.enable in Create), so every filter applies to documents.
    public void AddWebResourceRequestedFilter(string uri,CoreWebView2WebResourceContext resourceContext) {
      // This stub ignores the resourceContext argument, whereas WebView2 matches it against the
      // kind of each request.
      filters.Add(new Regex("^"+Regex.Escape(uri).Replace("\\*",".*")+"$"));
    }

    // Socket thread: frames go straight to the control, everything else is replayed in order on the UI thread.
    void Received(string method,JObject args) {
      if(method=="Page.screencastFrame") {
        ui.Post(_=>{
          try{ var f=Frame; if(f!=null)f(Convert.FromBase64String((string)args["data"])); }
          finally{ Call("Page.screencastFrameAck",new JObject{["sessionId"]=args["sessionId"]}); }
        },null);
      } else Post(method,args);
    }
    void Post(string method,JObject args) {
      ui.Post(_=>{ queue.Enqueue(new KeyValuePair<string,JObject>(method,args)); if(!pumping)Pump(); },null);
    }
    async void Pump() {
      pumping=true;
      while(queue.Count>0) {
        var item=queue.Dequeue();
        try{ await Handle(item.Key,item.Value); }catch(Exception ex){ Trace.WriteLine(ex); }
      }
      pumping=false;
    }
    async Task Handle(string method,JObject args) {
      switch(method) {
        case "Fetch.requestPaused": Paused(args); break;
        case "Page.frameNavigated": {
          JObject frame=(JObject)args["frame"]; string url=(string)frame["url"];
          frames[(string)frame["id"]]=url;
          if(frame["parentId"]!=null)break;
          bool error=url.StartsWith("chrome-error:",StringComparison.Ordinal);
          Source=error?(string)frame["unreachableUrl"]??navigation??Source:url;
          loader=(string)frame["loaderId"];
          if(!error){ committed=true; if(!pending){pending=true;navigation=null;} }
          Raise(SourceChanged,new CoreWebView2SourceChangedEventArgs(true));
          await History(true);
          if(error)Done(false,failure);
          else if((string)args["type"]=="BackForwardCacheRestore")Done(true,0);
          break;
        }
        case "Page.navigatedWithinDocument":
          if((string)args["frameId"]!=target)break;
          Source=(string)args["url"]; frames[target]=Source;
          Raise(SourceChanged,new CoreWebView2SourceChangedEventArgs(false));
          await History(true); break;
        case "history": await History(false); break;
        case "Page.lifecycleEvent":
          if((string)args["frameId"]!=target || (string)args["loaderId"]!=loader)break;
          if((string)args["name"]=="DOMContentLoaded")Raise(DOMContentLoaded,new CoreWebView2DOMContentLoadedEventArgs());
          else if((string)args["name"]=="load" && committed){ await History(false); Done(true,0); }
          break;
        case "Network.loadingFailed":
          // Failures other than aborts end with the error page's commit.
          if(pending && !committed && (string)args["requestId"]==navigation) {
            failure=Status((string)args["errorText"]);
            if(failure==CoreWebView2WebErrorStatus.OperationCanceled)Done(false,failure);
          }
          break;
        case "Runtime.executionContextCreated": {
          JToken frame=args["context"]["auxData"]?["frameId"];
          if(frame!=null)contexts[(int)args["context"]["id"]]=(string)frame;
          break;
        }
        case "Runtime.executionContextsCleared": contexts.Clear(); break;
        case "Runtime.bindingCalled": {
          string frame, url=null;
          if((string)args["name"]!="__wv2post" || !Settings.IsWebMessageEnabled)break;
          if(contexts.TryGetValue((int)args["executionContextId"],out frame))frames.TryGetValue(frame,out url);
          Raise(WebMessageReceived,new CoreWebView2WebMessageReceivedEventArgs(url??Source,(string)args["payload"]));
          break;
        }
        case "Page.javascriptDialogOpening": Dialog(args); break;
        case "Page.windowOpen": {
          var e=new CoreWebView2NewWindowRequestedEventArgs((string)args["url"],(bool?)args["userGesture"]??false);
          Raise(NewWindowRequested,e); windowsHandled.Enqueue(e.Handled); Pair(); break;
        }
        case "Target.targetCreated": windows.Enqueue((string)args["targetInfo"]["targetId"]); Pair(); break;
      }
    }
    void Raise<T>(EventHandler<T> handler,T args){ if(handler!=null)handler(this,args); }
    void Done(bool ok,CoreWebView2WebErrorStatus status) {
      if(!pending)return;
      pending=false; committed=false;
      Raise(NavigationCompleted,new CoreWebView2NavigationCompletedEventArgs(ok,ok?CoreWebView2WebErrorStatus.Unknown:status));
    }
    static CoreWebView2WebErrorStatus Status(string error) {
      return (error??"").Contains("ABORTED")?CoreWebView2WebErrorStatus.OperationCanceled:CoreWebView2WebErrorStatus.Unknown;
    }
    // Page events come from the renderer, so the browser's history may lag: look again shortly after.
    async Task History(bool always) {
      bool back=CanGoBack, forward=CanGoForward;
      try {
        JObject history=await Call("Page.getNavigationHistory");
        int index=(int)history["currentIndex"]; var entries=(JArray)history["entries"];
        int first=entries.Count>1 && (string)entries[0]["url"]=="about:blank"?1:0;
        CanGoBack=index>first; CanGoForward=index<entries.Count-1;
      } catch(InvalidOperationException){}
      if(always || back!=CanGoBack || forward!=CanGoForward)Raise(HistoryChanged,(object)null);
      if(always)Task.Delay(250).ContinueWith(t=>Post("history",null));
    }
    /// <summary>
    /// Chromium creates the page's new window either way. Here a Handled window is closed and an
    /// unhandled one keeps running unseen, whereas WebView2 shows an unhandled request in a new
    /// popup window.
    /// </summary>
    void Pair() {
      while(windowsHandled.Count>0 && windows.Count>0) {
        string id=windows.Dequeue();
        if(windowsHandled.Dequeue())environment.Browser.Call("Target.closeTarget",new JObject{["targetId"]=id});
      }
    }
    void Paused(JObject args) {
      string id=(string)args["requestId"], url=(string)args["request"]["url"], type=(string)args["resourceType"];
      if(type=="Document" && (string)args["frameId"]==target) {
        pending=true; committed=false; navigation=(string)args["networkId"]; failure=0;
        var starting=new CoreWebView2NavigationStartingEventArgs(url);
        Raise(NavigationStarting,starting);
        if(starting.Cancel) {
          Call("Fetch.failRequest",new JObject{["requestId"]=id,["errorReason"]="Aborted"});
          Done(false,CoreWebView2WebErrorStatus.OperationCanceled); return;
        }
      }
      CoreWebView2WebResourceResponse response=null;
      if(filters.Any(f=>f.IsMatch(url))) {
        var e=new CoreWebView2WebResourceRequestedEventArgs(url);
        Raise(WebResourceRequested,e); response=e.Response;
      }
      if(response==null){ Call("Fetch.continueRequest",new JObject{["requestId"]=id}); return; }
      var body=new MemoryStream(); if(response.Content!=null)response.Content.CopyTo(body);
      var headers=new JArray();
      foreach(string line in (response.Headers??"").Split('\n')) {
        int colon=line.IndexOf(':');
        if(colon>0)headers.Add(new JObject{["name"]=line.Substring(0,colon).Trim(),["value"]=line.Substring(colon+1).Trim()});
      }
      var reply=new JObject{["requestId"]=id,["responseCode"]=response.StatusCode,["responseHeaders"]=headers,
        ["body"]=Convert.ToBase64String(body.ToArray())};
      if(!string.IsNullOrEmpty(response.ReasonPhrase))reply["responsePhrase"]=response.ReasonPhrase;
      Call("Fetch.fulfillRequest",reply);
    }
    void Dialog(JObject args) {
      string type=(string)args["type"];
      var kind=type=="confirm"?CoreWebView2ScriptDialogKind.Confirm:type=="prompt"?CoreWebView2ScriptDialogKind.Prompt
        :type=="beforeunload"?CoreWebView2ScriptDialogKind.Beforeunload:CoreWebView2ScriptDialogKind.Alert;
      var e=new CoreWebView2ScriptDialogOpeningEventArgs(kind,(string)args["message"],(string)args["defaultPrompt"]??"");
      e.Answer=()=>Call("Page.handleJavaScriptDialog",new JObject{["accept"]=e.Accepted,["promptText"]=e.ResultText??""});
      if(Settings.AreDefaultScriptDialogsEnabled || ScriptDialogOpening==null) {
        // No native dialogs here: alerts and leave-page prompts are accepted, confirm/prompt dismissed.
        e.Accepted=kind==CoreWebView2ScriptDialogKind.Alert||kind==CoreWebView2ScriptDialogKind.Beforeunload;
        e.Answer(); return;
      }
      ScriptDialogOpening(this,e);
      if(e.Deferral==null)e.Answer();
    }
  }
}
