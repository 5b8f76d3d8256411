/*
 * Hosts two side-by-side WebView2 browsers, one on the Whooing entry page and one on a helper
 * site, each with a persistent profile folder under local app data, and keeps window settings and
 * a diagnostics JSON file beside them. Initialize sets up every view: it cancels navigations that
 * are not HTTPS, tracks the helper-site connection state from observed responses, and routes
 * pop-ups into owned windows. When the trusted helper page starts a Whooing authorization, that
 * navigation is cancelled and replayed in a separate approval window on the Whooing profile. The
 * callback is then cancelled there and replayed in a helper-profile view, whose completion sends
 * the helper page a script event. The shared fields hold the pending flag, the approval window and
 * a generation counter, and these link the steps across views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace SolveRel;
public partial class MainWindow : Window
{
    /// <summary>
    /// Root folder for window settings, diagnostics and per-profile browser data. The constructor
    /// creates it before anything reads or writes under it.
    /// </summary>
    private static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FENVEDOR","WhooingAssistant");
    /// <summary>
    /// Set by the --smoke-test argument. In this mode OnLoaded closes the window about 18 seconds
    /// after both views have started.
    /// </summary>
    private readonly bool smoke=Environment.GetCommandLineArgs().Contains("--smoke-test");
    private const string WhooingUrl="https://whooing.com/#main/insert";
    private const string WhooingAppsUrl="https://whooing.com/forum/developer/ko/apps";
    private const string HelperUrl="https://www.assets-portal.example/x7f2/assets/family/whooing-assistant/";
    private const string FenvedorConnectUrl="https://www.assets-portal.example/x7f2/assets/family/?pc_connect=1";
    private const string FenvedorFamilyUrl="https://www.assets-portal.example/x7f2/assets/family/";
    /// <summary>
    /// One shared key/value record that every view and handler writes into. SaveDiagnostics
    /// rewrites all of it to diagnostics.json on each save.
    /// </summary>
    private readonly Dictionary<string,object?> diagnostics=new();
    /// <summary>
    /// The approval window now open, or null. Its Closed handler clears this only while it is still
    /// the current window.
    /// </summary>
    private Window? authorizationWindow;
    /// <summary>
    /// CanReuseAuthorization compares this with the current time. The result decides whether a
    /// repeated request refocuses the open approval window or replaces it.
    /// </summary>
    private DateTimeOffset authorizationOpenedAt;
    /// <summary>
    /// Every owned secondary window, so that OnClosing can close them. Each window removes itself
    /// from the list when it closes.
    /// </summary>
    private readonly List<Window> popups=new();
    /// <summary>
    /// helperTrustedDocument gates the OAuth interception. connectionObservationGeneration is
    /// bumped on each helper navigation and each status observation, so a slow session-list read
    /// that finishes after a newer event is dropped.
    /// </summary>
    private bool helperHidden;private double helperWeight=1;private bool fullScreen;private bool fenvedorAuthenticated;private bool helperTrustedDocument;private bool whooingAuthorizationPending;private long connectionObservationGeneration;
    private WindowState previousState;private WindowStyle previousStyle;
    /// <summary>
    /// Shape of window.json. HelperWeight is the star weight of the helper column and is clamped to
    /// 0.4–3 on both load and save.
    /// </summary>
    private record WindowSettings(double Width,double Height,double HelperWeight,bool Maximized);
    public MainWindow(){
        InitializeComponent();
        Directory.CreateDirectory(DataRoot);
        try{
            var path=Path.Combine(DataRoot,"window.json");
            if(File.Exists(path))
            {
                var saved=JsonSerializer.Deserialize<WindowSettings>(File.ReadAllText(path));
                if(saved is not null)
                {
                    // Width is kept between 900 and the virtual screen width. Math.Max stops the
                    // upper bound from falling below the minimum on a small screen, which would
                    // make Clamp throw.
                    Width=Math.Clamp(saved.Width,900,Math.Max(900,SystemParameters.VirtualScreenWidth));
                    Height=Math.Clamp(saved.Height,620,Math.Max(620,SystemParameters.VirtualScreenHeight));
                    helperWeight=Math.Clamp(saved.HelperWeight,.4,3);
                    // Column 2 is the helper pane. Its saved weight is applied as a star width
                    // relative to the entry pane.
                    Panes.ColumnDefinitions[2].Width=new GridLength(helperWeight,GridUnitType.Star);
                    if(saved.Maximized) WindowState=WindowState.Maximized;
                }
            }
        }
        catch{Status.Text="창 설정을 기본값으로 열었습니다.";}
        // F11 always toggles full screen. Escape only leaves full screen and is otherwise passed
        // on unhandled.
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F11){ToggleFullScreen();e.Handled=true;return;}if(e.Key!=Key.Escape||!fullScreen)return;ToggleFullScreen();e.Handled=true;};
    }
    /// <summary>
    /// Starts the two views one after the other, Whooing first. A failure in either is recorded as
    /// an exception type and HRESULT, not as a message.
    /// </summary>
    private async void OnLoaded(object sender,RoutedEventArgs args)
    {
        try
        {
            diagnostics["runtime"]=CoreWebView2Environment.GetAvailableBrowserVersionString();
            await Initialize(Whooing,"Whooing",WhooingUrl);
            await Initialize(Helper,"FENVEDOR",HelperUrl);
            Status.Text="후잉에서 직접 로그인하세요. 보조 패널은 기존 FENVEDOR 사용자 연결을 사용합니다.";
            // In smoke mode the wait lets both pages load and write their navigation diagnostics
            // before the final save.
            if(smoke){await Task.Delay(TimeSpan.FromSeconds(18));diagnostics["smoke_finished"]=true;SaveDiagnostics();Close();}
        }
        catch(Exception startupException)
        {
            diagnostics["startup_error_type"]=startupException.GetType().Name;
            diagnostics["startup_hresult"]=startupException.HResult;
            SaveDiagnostics();
            Status.Text="브라우저를 준비하지 못했습니다. Microsoft Edge WebView2 Runtime 설치 상태를 확인해주세요.";
            if(smoke)Close();
        }
    }
    /// <summary>
    /// oauthPopup is set only for views inside the approval window, and isAuthorizationCallback
    /// only for the view that replays the callback. Together they choose the diagnostics key prefix
    /// and turn on the callback-only branches below.
    /// </summary>
    private async Task Initialize(Microsoft.Web.WebView2.Wpf.WebView2 view,string profile,string url,Window? oauthPopup=null,bool isAuthorizationCallback=false)
    {
        // Navigation IDs this view cancels on purpose, so that NavigationCompleted can drop their
        // cancelled completions silently.
        var expectedCancellations=new HashSet<ulong>();
        // Ensures the callback result is handled at most once for each callback view.
        var callbackCompleted=false;
        var diagnosticProfile=isAuthorizationCallback?"UVISOAuthCallback":(oauthPopup is null?profile:"WhooingOAuth");
        // Views that share a profile name share one user-data folder. That is how the approval
        // popup reuses the Whooing login and the callback view reuses helper-site cookies.
        var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(DataRoot,"Profiles",profile));
        await view.EnsureCoreWebView2Async(environment);
        diagnostics[$"{profile}_persistent_profile"]=!view.CoreWebView2.Profile.IsInPrivateModeEnabled;
        view.CoreWebView2.Settings.IsStatusBarEnabled=true;
        view.CoreWebView2.Settings.AreDevToolsEnabled=false;
        // Pages cannot post messages to the host. The only host-to-page signal is the script event
        // in NotifyAuthorizationResult.
        view.CoreWebView2.Settings.IsWebMessageEnabled=false;
        // The response listener is attached to every FENVEDOR-profile view, including the callback
        // view.
        if(profile=="FENVEDOR")view.CoreWebView2.WebResourceResponseReceived+=async (_,e)=>{
            // Recognised status reads set the state from the status code and content type alone.
            // The counter bump makes any in-flight session-list read stale.
            if(FenvedorConnectionStatus.IsStatusRead(e.Request.Uri,e.Request.Method,view.Source?.AbsoluteUri??""))
            {
                connectionObservationGeneration++;
                var contentType=e.Response.Headers.Contains("Content-Type")?e.Response.Headers.GetHeader("Content-Type"):"";
                var observation=FenvedorConnectionStatus.FromResponse(e.Response.StatusCode,contentType);
                if(observation==FenvedorConnectionObservation.Connected)
                {
                    fenvedorAuthenticated=true;
                    diagnostics["FENVEDOR_user_connected"]=true;
                    diagnostics["FENVEDOR_connection_status_checked"]=true;
                    FenvedorIdentity.Text="FENVEDOR 가족 공간 연결됨";
                }
                else if(observation==FenvedorConnectionObservation.LoginRequired)
                {
                    fenvedorAuthenticated=false;
                    diagnostics["FENVEDOR_user_connected"]=false;
                    diagnostics["FENVEDOR_requested_principal_matched"]=false;
                    diagnostics["FENVEDOR_development_retention_verified"]=false;
                    FenvedorIdentity.Text="FENVEDOR 사용자 연결 필요";
                }
                else FenvedorIdentity.Text="FENVEDOR 연결 다시 확인 필요";
                SaveDiagnostics();return;
            }
            // Beyond status reads, only an HTTPS POST to the session-list path on the helper host
            // is examined.
            if(!Uri.TryCreate(e.Request.Uri,UriKind.Absolute,out var endpoint)||
                endpoint.Scheme!="https"||endpoint.Host!="www.assets-portal.example"||
                endpoint.AbsolutePath!="/v1/asset-management/family-workspace/login/sessions"||
                e.Request.Method!="POST")return;
            // The captured generation lets the awaited body read below detect that a navigation or
            // newer observation happened in the meantime.
            var observedGeneration=++connectionObservationGeneration;
            if(e.Response.StatusCode is 401 or 403)
            {
                fenvedorAuthenticated=false;
                diagnostics["FENVEDOR_user_connected"]=false;
                diagnostics["FENVEDOR_requested_principal_matched"]=false;
                diagnostics["FENVEDOR_development_retention_verified"]=false;
                FenvedorIdentity.Text="FENVEDOR 사용자 연결 필요";
                SaveDiagnostics();return;
            }
            // Other status codes leave the current connection state unchanged.
            if(e.Response.StatusCode!=200)return;
            try
            {
                using var content=await e.Response.GetContentAsync();
                using var reader=new StreamReader(content);
                // The body goes into a fixed 32768-character buffer. A completely full buffer may
                // hold a truncated document, so that response is skipped instead of parsed.
                var buffer=new char[32768];
                var count=await reader.ReadBlockAsync(buffer,0,buffer.Length);
                if(observedGeneration!=connectionObservationGeneration)return;
                if(count==buffer.Length)return;
                using var document=JsonDocument.Parse(new string(buffer,0,count));
                if(!document.RootElement.TryGetProperty("items",out var items)||items.ValueKind!=JsonValueKind.Array)return;
                // Exactly one item must have this_pc true and state ACTIVE, and zero or several
                // matches leave the state untouched. A non-string state makes GetString throw,
                // which lands in the catch below.
                var active=items.EnumerateArray().Where(item=>item.TryGetProperty("this_pc",out var thisPc)&&
                    thisPc.ValueKind==JsonValueKind.True&&
                    item.TryGetProperty("state",out var state)&&state.GetString()=="ACTIVE").ToArray();
                if(active.Length!=1)return;
                var label=active[0].TryGetProperty("subject_label",out var value)?value.GetString()??"":"";
                // A match is the fixed label exactly, or that label followed by the device suffix,
                // compared ordinally.
                var matches=label=="지호" || label.StartsWith("지호 · PHONE-",StringComparison.Ordinal);
                fenvedorAuthenticated=true;
                diagnostics["FENVEDOR_user_connected"]=true;
                diagnostics["FENVEDOR_requested_principal_matched"]=matches;
                // True only when expires_at parses and lies more than six days ahead. For example,
                // an expiry seven days out passes and one five days out fails.
                diagnostics["FENVEDOR_development_retention_verified"]=active[0].TryGetProperty("expires_at",out var expires)&&
                    DateTimeOffset.TryParse(expires.GetString(),out var expiry)&&expiry>DateTimeOffset.UtcNow.AddDays(6);
                FenvedorIdentity.Text=matches?"지호 FENVEDOR 연결됨":"FENVEDOR 사용자 연결됨 · 계정 확인 필요";
                SaveDiagnostics();
            }
            catch{diagnostics["FENVEDOR_connection_status_checked"]=false;SaveDiagnostics();}
        };
        view.CoreWebView2.NavigationStarting+=(_,e)=>{
            // Authorization URLs are intercepted only from the main helper view, and only while
            // its last completed load was the helper page with status 200.
            if(view==Helper&&helperTrustedDocument&&WhooingOAuthNavigation.IsAuthorization(e.Uri))
            {
                e.Cancel=true;expectedCancellations.Add(e.NavigationId);
                if(whooingAuthorizationPending)
                {
                    // A still-fresh pending request brings the existing approval window forward
                    // instead of opening a second one.
                    if(WhooingOAuthNavigation.CanReuseAuthorization(authorizationOpenedAt,DateTimeOffset.UtcNow))
                    {
                        if(authorizationWindow is not null)
                        {
                            if(authorizationWindow.WindowState is WindowState.Minimized)
                                authorizationWindow.WindowState=WindowState.Normal;
                            authorizationWindow.Show();authorizationWindow.Activate();
                        }
                        Status.Text="열린 ‘후잉 연결 승인’ 창에서 연결을 마무리해주세요. 앱 설정의 공개시작은 누르지 않습니다.";
                        return;
                    }
                    // A stale request closes its old window before the new one replaces it.
                    authorizationWindow?.Close();whooingAuthorizationPending=false;
                }
                whooingAuthorizationPending=true;
                authorizationOpenedAt=DateTimeOffset.UtcNow;
                diagnostics["oauth_uses_existing_whooing_profile"]=true;
                diagnostics["oauth_keeps_existing_entry_views"]=true;
                SaveDiagnostics();
                var authorization=e.Uri;
                // Opening is posted to the dispatcher, so the new window is built after this event
                // handler has returned.
                Dispatcher.BeginInvoke(new Action(async ()=>await OpenAuthorizationPopup(authorization)));
                Status.Text="별도 후잉 창에서 연결 권한을 확인해주세요. 작성 중인 입력은 유지됩니다.";
                return;
            }
            // The callback inside the Whooing popup is cancelled and replayed in a
            // FENVEDOR-profile view in the same window, so it runs with FENVEDOR cookies. Pending
            // is cleared first so a repeated callback is not replayed twice.
            if(profile=="Whooing"&&oauthPopup is not null&&whooingAuthorizationPending&&
                WhooingOAuthNavigation.IsCallback(e.Uri))
            {
                e.Cancel=true;expectedCancellations.Add(e.NavigationId);
                whooingAuthorizationPending=false;
                var callback=e.Uri;
                Dispatcher.BeginInvoke(new Action(async ()=>{
                    try
                    {
                        var callbackView=new Microsoft.Web.WebView2.Wpf.WebView2();
                        oauthPopup.Content=callbackView;
                        // The new view is disposed with the popup window. The Whooing view it
                        // replaces is disposed only after the new view has initialized.
                        oauthPopup.Closed+=(_,_)=>callbackView.Dispose();
                        await Initialize(callbackView,"FENVEDOR",callback,oauthPopup,true);
                        view.Dispose();
                    }
                    catch{Status.Text="연결 결과를 확인하지 못했습니다. 설정에서 다시 확인해주세요.";}
                }));
                return;
            }
            // Inside the callback view, any target other than the helper host over HTTPS on the
            // default port is cancelled without a status message.
            if(isAuthorizationCallback&&(!Uri.TryCreate(e.Uri,UriKind.Absolute,out var callbackTarget)||
                callbackTarget.Scheme!="https"||callbackTarget.Host!="www.assets-portal.example"||
                !callbackTarget.IsDefaultPort))
            {
                e.Cancel=true;expectedCancellations.Add(e.NavigationId);
                return;
            }
            // Applies to every view: only absolute https URLs and about:blank may load.
            if(!AllowedNavigation(e.Uri)){e.Cancel=true;Status.Text="지원하지 않는 주소는 열지 않았습니다.";}
            // A helper navigation that proceeds resets trust and connection state. Its completion
            // and later status reads must establish them again.
            if(view==Helper&&!e.Cancel)
            {
                connectionObservationGeneration++;
                helperTrustedDocument=false;
                fenvedorAuthenticated=false;
                diagnostics["FENVEDOR_user_connected"]=false;
                diagnostics["FENVEDOR_requested_principal_matched"]=false;
                diagnostics["FENVEDOR_development_retention_verified"]=false;
                FenvedorIdentity.Text="FENVEDOR 연결 확인 중";
            }
        };
        view.CoreWebView2.NavigationCompleted+=async (_,e)=>{
            // Only the cancellations made deliberately above are silenced, and other failures fall
            // through to be reported.
            if(expectedCancellations.Remove(e.NavigationId)&&
                e.WebErrorStatus==CoreWebView2WebErrorStatus.OperationCanceled)return;
            // The callback view finishes on its first status of 400 or higher, or on a successful
            // 200 landing on the helper page path. It then notifies the main helper view and
            // closes the approval window.
            if(isAuthorizationCallback&&!callbackCompleted&&(e.HttpStatusCode>=400||
                (e.IsSuccess&&e.HttpStatusCode==200&&
                    Uri.TryCreate(view.Source?.AbsoluteUri,UriKind.Absolute,out var landed)&&
                    landed.Host=="www.assets-portal.example"&&
                    landed.AbsolutePath==new Uri(HelperUrl).AbsolutePath)))
            {
                callbackCompleted=true;
                diagnostics["oauth_callback_http_status"]=e.HttpStatusCode;
                SaveDiagnostics();
                await NotifyAuthorizationResult();
                oauthPopup?.Close();
                return;
            }
            if(view==Helper)helperTrustedDocument=e.IsSuccess&&e.HttpStatusCode==200&&
                Uri.TryCreate(view.Source?.AbsoluteUri,UriKind.Absolute,out var landing)&&
                landing.Scheme=="https"&&landing.Host=="www.assets-portal.example"&&
                landing.AbsolutePath==new Uri(HelperUrl).AbsolutePath;
            // Keys carry diagnosticProfile as a prefix, so the main, approval and callback views
            // each keep their own last result.
            diagnostics[$"{diagnosticProfile}_navigation_success"]=e.IsSuccess;diagnostics[$"{diagnosticProfile}_http_status"]=e.HttpStatusCode;diagnostics[$"{diagnosticProfile}_error"]=e.WebErrorStatus.ToString();SaveDiagnostics();
            if(view==Helper&&Uri.TryCreate(view.Source?.AbsoluteUri,UriKind.Absolute,out var trusted)&&
                trusted.Host=="www.assets-portal.example"&&trusted.AbsolutePath==new Uri(HelperUrl).AbsolutePath)
            {
                helperTrustedDocument=e.IsSuccess&&e.HttpStatusCode==200;
                diagnostics["FENVEDOR_helper_http_status"]=e.HttpStatusCode;SaveDiagnostics();
            }
            // A 401 on the helper page sends the helper view elsewhere. It goes to the family page
            // if a status read already showed a connection, and to the connect page otherwise.
            if(view==Helper&&e.HttpStatusCode==401&&
                Uri.TryCreate(view.Source?.AbsoluteUri,UriKind.Absolute,out var unauthorized)&&
                unauthorized.Host=="www.assets-portal.example"&&
                unauthorized.AbsolutePath==new Uri(HelperUrl).AbsolutePath)
            {
                Status.Text=fenvedorAuthenticated
                    ?"FENVEDOR 연결은 유지됩니다. 후잉 도우미 서버 적용 전에는 기존 자산판을 사용할 수 있습니다."
                    :"기존 지호 FENVEDOR 사용자 연결을 열었습니다. 후잉 로그인은 그대로 유지됩니다.";
                view.CoreWebView2.Navigate(fenvedorAuthenticated?FenvedorFamilyUrl:FenvedorConnectUrl);
                return;
            }
            Status.Text=e.IsSuccess?$"{profile} 화면을 열었습니다.":$"{profile} 화면을 불러오지 못했습니다. 새로고침으로 다시 시도할 수 있습니다.";
        };
        // The deferral keeps the new-window request open while the popup's WebView2 initializes.
        // It is completed in finally whatever the outcome.
        view.CoreWebView2.NewWindowRequested+=async (_,e)=>{
            var deferral=e.GetDeferral();
            try
            {
                e.Handled=true;
                // Handled is already true, so a disallowed target just opens nothing.
                if(!AllowedNavigation(e.Uri))return;
                var popupView=new Microsoft.Web.WebView2.Wpf.WebView2();
                var popup=new Window{Title="FENVEDOR × 후잉 · 별도 창",Width=1000,Height=800,Content=popupView,Owner=this};
                popups.Add(popup);
                popup.Closed+=(_,_)=>{popupView.Dispose();popups.Remove(popup);};
                popup.Show();
                // The popup shares this view's environment and so its profile. Its navigations get
                // only the scheme check, not the OAuth or status handlers.
                await popupView.EnsureCoreWebView2Async(environment);popupView.CoreWebView2.Settings.IsWebMessageEnabled=false;popupView.CoreWebView2.NavigationStarting+=(__,ctx)=>{
                    if(!AllowedNavigation(ctx.Uri))ctx.Cancel=true;
                };
                e.NewWindow=popupView.CoreWebView2;
            }
            catch{Status.Text="별도 창을 열지 못했습니다. 사이트에서 다시 시도해주세요.";}
            finally{deferral.Complete();}
        };
        // Leaves downloads to the default WebView2 download handling.
        view.CoreWebView2.DownloadStarting+=(_,e)=>{e.Handled=false;};
        view.CoreWebView2.Navigate(url);
    }
    /// <summary>
    /// Checks the URL again, then shows an owned, centred window and loads the authorization in it
    /// on the Whooing profile. If setup throws, the window is closed and the pending flag cleared.
    /// </summary>
    private async Task OpenAuthorizationPopup(string authorization)
    {
        if(!WhooingOAuthNavigation.IsAuthorization(authorization))
        {
            whooingAuthorizationPending=false;
            return;
        }
        var authView=new Microsoft.Web.WebView2.Wpf.WebView2();
        var popup=new Window
        {
            Title="FENVEDOR · 후잉 연결 승인",Width=760,Height=760,
            Content=authView,Owner=this,Icon=Icon,
            WindowStartupLocation=WindowStartupLocation.CenterOwner
        };
        authorizationWindow=popup;
        popups.Add(popup);
        popup.Closed+=(_,_)=>{
            authView.Dispose();
            popups.Remove(popup);
            // Stops an older window that closes late from clearing the state of a newer one.
            if(authorizationWindow==popup)
            {
                authorizationWindow=null;
                whooingAuthorizationPending=false;
            }
        };
        try
        {
            popup.Show();popup.Activate();
            await Initialize(authView,"Whooing",authorization,popup);
        }
        catch
        {
            whooingAuthorizationPending=false;
            popup.Close();
            Status.Text="인증 창을 열지 못했습니다. 작성 중인 입력은 유지됩니다.";
        }
    }
    /// <summary>
    /// Fires only while the main helper view is on the helper page over HTTPS. The page is told by
    /// a window event, and no reply is awaited.
    /// </summary>
    private async Task NotifyAuthorizationResult()
    {
        if(!Uri.TryCreate(Helper.Source?.AbsoluteUri,UriKind.Absolute,out var helper)||
            helper.Scheme!="https"||helper.Host!="www.assets-portal.example"||
            helper.AbsolutePath!=new Uri(HelperUrl).AbsolutePath)return;
        try
        {
            await Helper.CoreWebView2.ExecuteScriptAsync(
                @"window.dispatchEvent(new Event('solverel-connection-updated'));");
        }
        catch{Status.Text="설정에서 연결 상태를 다시 확인해주세요. 입력 내용은 유지됩니다.";}
    }
    /// <summary>
    /// about:blank has a non-https scheme, so it passes only through the literal string comparison.
    /// </summary>
    private static bool AllowedNavigation(string url)
    {
        return Uri.TryCreate(url,UriKind.Absolute,out var uri)&&
            (uri.Scheme=="https"||url=="about:blank");
    }
    /// <summary>
    /// Stamps the time and a fixed persistence note, then rewrites the whole file. Write errors are
    /// swallowed so that saving diagnostics never interrupts the UI.
    /// </summary>
    private void SaveDiagnostics(){
        try{
            diagnostics["recorded_at_utc"]=DateTimeOffset.UtcNow.ToString("o");
            diagnostics["login_persistence"]="DEDICATED_PROFILE_CONFIGURED_USER_LOGIN_NOT_AUTOMATED";
            File.WriteAllText(Path.Combine(DataRoot,"diagnostics.json"),JsonSerializer.Serialize(diagnostics,new JsonSerializerOptions{WriteIndented=true}));
        }catch{}
    }
    /// <summary>
    /// Toolbar handlers. The null-conditional skips the call when a view has not finished
    /// initializing.
    /// </summary>
    private void Home(object sender,RoutedEventArgs e)=>Whooing.CoreWebView2?.Navigate(WhooingUrl);
    private void ApiSetup(object sender,RoutedEventArgs e)=>Whooing.CoreWebView2?.Navigate(WhooingAppsUrl);
    private void HelperHome(object sender,RoutedEventArgs e)=>Helper.CoreWebView2?.Navigate(HelperUrl);
    private void HelperConnect(object sender,RoutedEventArgs e)=>Helper.CoreWebView2?.Navigate(FenvedorConnectUrl);
    private void Refresh(object sender,RoutedEventArgs e){Whooing.CoreWebView2?.Reload();Helper.CoreWebView2?.Reload();}
    private void TogglePanel(object sender,RoutedEventArgs e){
        helperHidden=!helperHidden;
        // On hide, the helper-to-entry width ratio times 1.15 becomes the star weight restored on
        // show. For example, widths 460 and 800 give 0.575 × 1.15 ≈ 0.66. Math.Max avoids dividing
        // by zero.
        if(helperHidden)helperWeight=Panes.ColumnDefinitions[2].ActualWidth/Math.Max(1,Panes.ColumnDefinitions[0].ActualWidth)*1.15;
        Helper.Visibility=Divider.Visibility=helperHidden?Visibility.Collapsed:Visibility.Visible;
        // While hidden, the 360 minimum is dropped so the helper column can reach zero. Column 1
        // is the 6-pixel divider.
        Panes.ColumnDefinitions[2].MinWidth=helperHidden?0:360;
        Panes.ColumnDefinitions[2].Width=helperHidden?new GridLength(0):new GridLength(helperWeight,GridUnitType.Star);
        Panes.ColumnDefinitions[1].Width=new GridLength(helperHidden?0:6);
        ToggleButton.Content=helperHidden?"보조 패널 보이기":"보조 패널 숨기기";
    }
    private void Fullscreen(object sender,RoutedEventArgs e)=>ToggleFullScreen();
    /// <summary>
    /// Entering full screen saves the current state and style, then maximizes borderless. Leaving
    /// restores both saved values.
    /// </summary>
    private void ToggleFullScreen(){
        fullScreen=!fullScreen;
        if(fullScreen){previousState=WindowState;previousStyle=WindowStyle;WindowStyle=WindowStyle.None;WindowState=WindowState.Maximized;}
        else{WindowStyle=previousStyle;WindowState=previousState;}
    }
    private void OnClosing(object sender,System.ComponentModel.CancelEventArgs e){
        try{
            // RestoreBounds gives the normal-window size even when the window is maximized, so
            // closing while maximized still saves a usable size.
            var bounds=RestoreBounds;
            // A hidden pane keeps the weight saved when it was hidden. A visible pane is measured
            // with the same ratio as in TogglePanel.
            var weight=helperHidden?helperWeight:Panes.ColumnDefinitions[2].ActualWidth/Math.Max(1,Panes.ColumnDefinitions[0].ActualWidth)*1.15;
            File.WriteAllText(Path.Combine(DataRoot,"window.json"),JsonSerializer.Serialize(new WindowSettings(bounds.Width,bounds.Height,Math.Clamp(weight,.4,3),WindowState==WindowState.Maximized)));
        }catch{}
        // Iterates over a copy because each popup's Closed handler removes it from the list during
        // the loop.
        foreach(var popup in popups.ToArray())popup.Close();
        Whooing.Dispose();Helper.Dispose();
    }
}
