/*
 * Runs the desktop client's main window, from sign-in through the embedded web view to local game
 * launches. On load it runs an API preflight and tries to restore a stored device session;
 * otherwise it shows a login form that sends a fresh bootstrap token, with a two-factor step when
 * the login result asks for one. Once authenticated, it asks the API for a one-time handoff code
 * and posts it in a form body to the consume URL inside WebView2. After each completed page load
 * it injects a script bridge whose messages are routed here: game state queries go to the game
 * library, launch links to the launch flow, and logout form submits to the session. Busy flags
 * keep update checks, handoffs and logouts from running twice at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cyvitro.Client.Models;
using Cyvitro.Client.Services;
using Microsoft.Web.WebView2.Core;

namespace Cyvitro.Client;

public partial class MainWindow : Window
{
    private readonly DeviceIdentityService _deviceService = new();
    private readonly CredentialStore _credentialStore = new();
    private readonly GameLibraryService _gameLibrary = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it is built around the same
    /// `_gameLibrary` instance that resolves game state.
    /// </summary>
    private readonly GameLaunchService _gameLauncher;
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Reentry guard for CheckUpdatesAsync, so the automatic check started on load and a button
    /// click cannot overlap.
    /// </summary>
    private bool _checkingUpdates;
    /// <summary>
    /// Hides the toast five seconds after it was last shown; ShowClientToast restarts the countdown
    /// each time.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer;
    /// <summary>
    /// Created or loaded once in the constructor and passed to the API client, so every request
    /// uses the same device identity.
    /// </summary>
    private DeviceIdentity _device;
    private readonly CyvitroApiClient _api;
    private readonly SessionService _session;
    /// <summary>
    /// Set only when a login result requires a second factor, and cleared when 2FA succeeds or the
    /// user goes back to login.
    /// </summary>
    private string? _challengeToken;
    /// <summary>
    /// Slug taken from the command-line arguments at startup; it is launched once, after the first
    /// successful navigation that completes on the site's host, and then cleared.
    /// </summary>
    private string? _pendingGameSlug;
    /// <summary>
    /// Replaced before every login attempt and after logout or an expired web session, so a login
    /// never reuses an older bootstrap token.
    /// </summary>
    private string? _bootstrapToken;
    /// <summary>
    /// Set only after the environment, settings and all event handlers are in place; the cached
    /// task below lets concurrent callers share one initialization.
    /// </summary>
    private bool _webInitialized;
    private System.Threading.Tasks.Task? _webInitializationTask;
    /// <summary>
    /// Keeps a retry click from starting a second handoff while one is in flight; the second call
    /// returns without waiting.
    /// </summary>
    private bool _webHandoffBusy;
    private bool _logoutBusy;
    /// <summary>
    /// Kept after initialization because the handoff POST request has to be built from this
    /// environment.
    /// </summary>
    private CoreWebView2Environment? _webEnvironment;
    /// <summary>
    /// Body of the handoff POST, kept in a field so it outlives NavigateWebSessionPost. It is
    /// disposed when a new handoff replaces it, when a later navigation completes on another path
    /// of the host, or on logout.
    /// </summary>
    private System.IO.MemoryStream? _handoffPostStream;
    /// <summary>
    /// Started by a trusted NavigationStarting and stopped on every NavigationCompleted, so the log
    /// shows load time; it reads -1 when no trusted start preceded the completion.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _webNavigationWatch = new();

    /// <summary>
    /// Services are created in dependency order: device identity, then the API client that carries
    /// it, then the session that uses the API and the credential store.
    /// </summary>
    public MainWindow(string[] args)
    {
        InitializeComponent();
        _gameLauncher = new GameLaunchService(_gameLibrary);
        _device = _deviceService.GetOrCreate();
        _api = new CyvitroApiClient(_device);
        _session = new SessionService(_api, _credentialStore);
        // Read before the window is shown, so a protocol launch that opened the app can wait until
        // the web session is ready.
        _pendingGameSlug = ProtocolRegistrationService.TryGetGameSlug(args);
        DeviceNameText.Text = $"{_device.DeviceName}\n{_device.DeviceId}";
        _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ClientToast.Visibility = Visibility.Collapsed; };
        // Initialization is awaited before the silent update check starts, and that check is not
        // awaited; with interactive false it shows no dialog when there is no release or the check
        // fails.
        Loaded += async (_, _) =>
        {
            await InitializeAsync();
            _ = CheckUpdatesAsync(false);
        };
        // Disposes the update service and API client when the window closes.
        Closed += (_, _) => { _updates.Dispose(); _api.Dispose(); };
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        => await CheckUpdatesAsync(true);

    /// <summary>
    /// With interactive true (the button), the "no release" and error dialogs are shown; with false
    /// they are suppressed. The notice about automatic install being disabled is shown in both
    /// modes.
    /// </summary>
    private async System.Threading.Tasks.Task CheckUpdatesAsync(bool interactive)
    {
        // A call that arrives during a running check returns at once instead of queuing.
        if (_checkingUpdates) return;
        _checkingUpdates = true;
        try
        {
            var release = await _updates.CheckAsync();
            if (release is null)
            {
                if (interactive)
                    System.Windows.MessageBox.Show(this, "Yayında yeni bir Cyvitro Windows sürümü bulunamadı. Sürüm kanalının sunucuda yayınlanmış olması gerekir.",
                        "Cyvitro Güncellemeleri", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // When signed installs are not possible, the method only reports the new version and
            // stops without downloading.
            if (!UpdateService.CanInstallSignedUpdates)
            {
                System.Windows.MessageBox.Show(this,
                    "Yeni sürüm: " + release.Version + "\n\nOtomatik kurulum, Cyvitro yayıncı sertifikası uygulamaya sabitlenene kadar güvenlik nedeniyle kapalı. Resmî indirme sayfasından manuel güncelleme yapılabilir.",
                    "Cyvitro Güncellemeleri", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (System.Windows.MessageBox.Show(this, $"Cyvitro Windows {release.Version} sürümü hazır.\n\n{release.Notes}\n\nGüvenli kurulum dosyası indirilsin mi?",
                "Cyvitro Güncellemesi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;
            // The Progress is created on the UI thread, so each report updates the title there; a
            // report of 42 shows the percentage 42 in the title.
            var progress = new Progress<int>(pct => Title = $"Cyvitro Client · Güncelleme %{pct}");
            string installer;
            // The finally restores the plain title whether the download and verification succeed
            // or throw.
            try { installer = await _updates.DownloadAndVerifyAsync(release, progress); }
            finally { Title = "Cyvitro Client"; }
            if (System.Windows.MessageBox.Show(this, "Güncelleme SHA-256 ve Windows yayıncı imzası doğrulandı.\n\nKurulumu başlatmak için Cyvitro kapatılacak. Devam edilsin mi?",
                "Güvenli güncelleme", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;
            // A false result is turned into an exception so it goes through the same logging and
            // warning path as other failures.
            if (!UpdateService.RunVerifiedInstaller(installer, release))
                throw new InvalidOperationException("İmzalı kurulum başlatılamadı.");
            // Shutdown happens only after the installer has been started, so the app stays open if
            // starting it fails.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged here, while the interactive dialog shows the
            // message.
            AppLog.Write("Update check/install failed: " + ex.GetType().Name);
            if (interactive)
                System.Windows.MessageBox.Show(this, "Güncelleme kontrolü başarısız veya sürüm kaynağı henüz hazır değil.\n\n" + ex.Message,
                    "Cyvitro Güncellemeleri", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            // Reset in finally, so a failed or declined update does not block later checks.
            _checkingUpdates = false;
        }
    }

    /// <summary>
    /// Shows the loading view, then picks one of three outcomes: preflight denied (login view with
    /// the server message), restored session (web view), or a fresh bootstrap and the login view.
    /// Any exception lands on the login view with a friendly error.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeAsync()
    {
        ShowAuthView(LoadingView);
        // Not awaited, so WebView2 environment creation overlaps the preflight. A failure is only
        // logged, and a later EnsureWebViewAsync tries again.
        _ = WarmWebViewAsync();
        try
        {
            LoadingText.Text = "Cyvitro API ön kontrolü yapılıyor...";
            // The preflight JSON document is disposed when the method ends; GetProperty throws if
            // "preflight" is missing, which sends control to the catch block.
            using var preflight = await _api.PreflightAsync();
            var root = preflight.RootElement.GetProperty("preflight");
            // A denied preflight returns before any bootstrap token is fetched; the login handler
            // fetches its own before each attempt.
            if (!JsonHelpers.BoolOrFalse(root, "allowed"))
            {
                SetApiState(false, JsonHelpers.StringOrEmpty(root, "message"));
                LoginError.Text = JsonHelpers.StringOrEmpty(root, "message");
                ShowAuthView(LoginView);
                return;
            }

            SetApiState(true, "API v1 bağlı");
            LoadingText.Text = "Güvenli cihaz oturumu kontrol ediliyor...";
            // A restored session skips the login form entirely and goes straight to the web
            // handoff.
            if (await _session.TryRestoreAsync())
            {
                await ShowWebParityAsync();
                return;
            }

            // A bootstrap failure here throws into the catch, so the login view is still shown,
            // but with a connection error.
            await RenewBootstrapAsync();
            ShowAuthView(LoginView);
            IdentityBox.Focus();
        }
        catch (Exception ex)
        {
            AppLog.Write("Initialize failed: " + ex);
            SetApiState(false, "Bağlantı başarısız");
            LoginError.Text = FriendlyError(ex);
            ShowAuthView(LoginView);
        }
    }

    /// <summary>
    /// Reads bootstrap.bootstrap_token from the response; a missing "bootstrap" object or a blank
    /// token throws, so callers never continue with an empty token.
    /// </summary>
    private async System.Threading.Tasks.Task RenewBootstrapAsync()
    {
        using var bootstrap = await _api.BootstrapAsync();
        _bootstrapToken = JsonHelpers.StringOrEmpty(bootstrap.RootElement.GetProperty("bootstrap"), "bootstrap_token");
        if (string.IsNullOrWhiteSpace(_bootstrapToken))
            throw new InvalidOperationException("Bootstrap token alınamadı.");
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        LoginError.Text = string.Empty;
        // The button is disabled for the whole request to prevent double submits; the finally
        // re-enables it, including after the early return for empty fields.
        LoginButton.IsEnabled = false;
        try
        {
            if (string.IsNullOrWhiteSpace(IdentityBox.Text) || PasswordBox.Password.Length == 0)
            {
                LoginError.Text = "Kullanıcı adı/e-posta ve parola zorunlu.";
                return;
            }
            // A new bootstrap token is fetched for each attempt, so a retry after a
            // "bootstrap_expired" error works without restarting the app.
            await RenewBootstrapAsync();
            var result = await _api.LoginAsync(IdentityBox.Text.Trim(), PasswordBox.Password, _bootstrapToken);
            // The password is cleared as soon as the login call returns, before either the 2FA or
            // the success branch runs; if the call throws, the field keeps its contents.
            PasswordBox.Clear();
            // In the two-factor branch no session is set yet; only the challenge token is kept for
            // TwoFactorButton_Click.
            if (result.TwoFactorRequired)
            {
                _challengeToken = result.ChallengeToken;
                ShowAuthView(TwoFactorView);
                TwoFactorCodeBox.Focus();
                return;
            }
            // Both tokens and user must be present before the session is marked as authenticated.
            if (result.Tokens is null || result.User is null)
                throw new InvalidOperationException("Giriş cevabı eksik.");
            _session.SetAuthenticated(result.Tokens, result.User);
            await ShowWebParityAsync();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the full exception.
            AppLog.Write("Login failed: " + ex.Message);
            LoginError.Text = FriendlyError(ex);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private async void TwoFactorButton_Click(object sender, RoutedEventArgs e)
    {
        TwoFactorError.Text = string.Empty;
        TwoFactorButton.IsEnabled = false;
        try
        {
            // The challenge is missing when BackToLogin cleared it or when a previous 2FA
            // succeeded, so the user has to log in again.
            if (string.IsNullOrWhiteSpace(_challengeToken))
                throw new InvalidOperationException("2FA challenge bulunamadı. Girişi yeniden başlat.");
            var result = await _api.VerifyTwoFactorAsync(_challengeToken, TwoFactorCodeBox.Text.Trim());
            if (result.Tokens is null || result.User is null)
                throw new InvalidOperationException("2FA cevabı eksik.");
            _session.SetAuthenticated(result.Tokens, result.User);
            TwoFactorCodeBox.Clear();
            // Cleared after success, so the same challenge cannot be submitted again from this
            // window.
            _challengeToken = null;
            await ShowWebParityAsync();
        }
        catch (Exception ex)
        {
            AppLog.Write("2FA failed: " + ex.Message);
            TwoFactorError.Text = FriendlyError(ex);
        }
        finally
        {
            TwoFactorButton.IsEnabled = true;
        }
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        _challengeToken = null;
        TwoFactorCodeBox.Clear();
        ShowAuthView(LoginView);
    }

    /// <summary>
    /// Fast path once ready; otherwise the warm-up and the handoff await the same cached task, so
    /// WebView2 is initialized only once.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureWebViewAsync()
    {
        if (_webInitialized) return;
        _webInitializationTask ??= EnsureWebViewCoreAsync();
        await _webInitializationTask;
    }

    /// <summary>
    /// Creates the environment with the app's WebView2 data folder, disables dev tools, host
    /// objects, default context menus and the status bar, and attaches every WebView2 event
    /// handler. Because initialization succeeds only once, the handlers are attached only once.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureWebViewCoreAsync()
    {
        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            AppPaths.Ensure();
            _webEnvironment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewData);
            await WebView.EnsureCoreWebView2Async(_webEnvironment);
            WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            WebView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            WebView.CoreWebView2.Settings.IsScriptEnabled = true;
            WebView.CoreWebView2.NavigationStarting += WebView_NavigationStarting;
            WebView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
            WebView.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
            WebView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
            WebView.CoreWebView2.ProcessFailed += WebView_ProcessFailed;
            // Set only after all handlers are attached, so the fast path never skips part of the
            // setup.
            _webInitialized = true;
            AppLog.Write($"WebView2 ready in {watch.ElapsedMilliseconds} ms");
        }
        catch
        {
            // Clearing the cached task makes the next caller start a new attempt instead of
            // awaiting the same failed task again.
            _webInitializationTask = null;
            throw;
        }
    }

    private async System.Threading.Tasks.Task WarmWebViewAsync()
    {
        try { await EnsureWebViewAsync(); }
        catch (Exception ex) { AppLog.Write("WebView2 warm-up deferred: " + ex.Message); }
    }

    /// <summary>
    /// The redirect path is passed to the server when the web session is created; the default is
    /// used on login, restore and retry.
    /// </summary>
    private async System.Threading.Tasks.Task ShowWebParityAsync(string redirect = "/sosyal")
    {
        if (_webHandoffBusy) return;
        // Throws before the busy flag is set, so the flag cannot stay stuck; callers such as the
        // login handlers catch and show the error.
        if (!_session.IsAuthenticated)
            throw new InvalidOperationException("Web arayüzü için kullanıcı oturumu gerekiyor.");
        _webHandoffBusy = true;
        // Switches to the web shell with the loading overlay before any network call;
        // NavigationCompleted or an error path hides the overlay later.
        AuthShell.Visibility = Visibility.Collapsed;
        WebShell.Visibility = Visibility.Visible;
        WebErrorOverlay.Visibility = Visibility.Collapsed;
        WebLoadingOverlay.Visibility = Visibility.Visible;
        WebLoadingText.Text = "Canlı Cyvitro web oturumu güvenli şekilde hazırlanıyor...";
        try
        {
            await EnsureWebViewAsync();
            var handoff = await CreateWebSessionWithRecoveryAsync(redirect);
            // Both a code and a consume URL are required. A response that marks the code as
            // travelling in the URL is rejected, so the code is only ever sent in a POST body.
            if (string.IsNullOrWhiteSpace(handoff.Code) || string.IsNullOrWhiteSpace(handoff.ConsumeUrl))
                throw new InvalidOperationException("Web Parity handoff cevabı eksik.");
            if (handoff.CodeInUrl)
                throw new InvalidOperationException("Güvenlik politikası: Web handoff kodu URL içinde taşınamaz.");

            WebLoadingText.Text = "Cyvitro web oturumu açılıyor...";
            NavigateWebSessionPost(handoff);
        }
        catch (ApiException authEx) when (authEx.StatusCode == 401)
        {
            AppLog.Write("Web parity authentication failed after recovery: " + authEx);
            _session.ClearLocalSession();
            WebLoadingOverlay.Visibility = Visibility.Collapsed;
            WebShell.Visibility = Visibility.Collapsed;
            AuthShell.Visibility = Visibility.Visible;
            LoginError.Text = "Windows oturumunun süresi dolmuş. Güvenli oturumu yenilemek için tekrar giriş yap.";
            await RenewBootstrapAsync();
            ShowAuthView(LoginView);
            IdentityBox.Focus();
            System.Windows.MessageBox.Show(this, LoginError.Text + "\n\nGünlük: " + AppPaths.LogFile,
                "Cyvitro Oturum Yenileme", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLog.Write("Web parity handoff failed: " + ex);
            WebLoadingOverlay.Visibility = Visibility.Collapsed;
            WebErrorText.Text = FriendlyError(ex);
            WebErrorOverlay.Visibility = Visibility.Visible;
            System.Windows.MessageBox.Show(this, WebErrorText.Text + "\n\nGünlük: " + AppPaths.LogFile,
                "Cyvitro Web Parity", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally { _webHandoffBusy = false; }
    }

    /// <summary>
    /// Retries exactly once, and only on a 401 whose code is one of the two token codes. Other 401
    /// codes, other errors, and a failure of the retry itself all propagate. Example: an expired
    /// token gets 401 invalid_or_expired_token, then ForceRefreshAsync, then a second call; if that
    /// also returns 401, the caller clears the session.
    /// </summary>
    private async System.Threading.Tasks.Task<WebSessionHandoff> CreateWebSessionWithRecoveryAsync(string redirect)
    {
        var accessToken = await _session.EnsureAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException("API access token alınamadı.");
        try
        {
            return await _api.CreateWebSessionAsync(accessToken, redirect);
        }
        catch (ApiException ex) when (ex.StatusCode == 401 &&
            (ex.Code.Equals("invalid_or_expired_token", StringComparison.OrdinalIgnoreCase) ||
             ex.Code.Equals("authentication_required", StringComparison.OrdinalIgnoreCase)))
        {
            AppLog.Write("Web parity access token rejected; forcing one refresh and retry. code=" + ex.Code);
            var refreshedToken = await _session.ForceRefreshAsync();
            if (string.IsNullOrWhiteSpace(refreshedToken))
                throw new InvalidOperationException("API oturumu yenilenemedi.");
            return await _api.CreateWebSessionAsync(refreshedToken, redirect);
        }
    }

    /// <summary>
    /// Validates the consume URL as absolute and trusted before the code is placed in any request.
    /// </summary>
    private void NavigateWebSessionPost(WebSessionHandoff handoff)
    {
        if (_webEnvironment is null || WebView.CoreWebView2 is null)
            throw new InvalidOperationException("WebView2 ortamı hazır değil.");
        if (!Uri.TryCreate(handoff.ConsumeUrl, UriKind.Absolute, out var consumeUri) ||
            !TrustedNavigationPolicy.IsCyvitroHttps(consumeUri))
            throw new InvalidOperationException("Web Parity consume adresi güvenilir değil.");
        // Disposes the previous handoff body before replacing it, so repeated handoffs do not
        // leave streams open.
        _handoffPostStream?.Dispose();
        // Form-encodes the code; for example a code "a b+c" becomes the body "code=a%20b%2Bc".
        var body = "code=" + Uri.EscapeDataString(handoff.Code);
        _handoffPostStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
        // Headers are CRLF-separated as CreateWebResourceRequest expects, and the no-store headers
        // ask caches not to keep the response.
        var headers = "Content-Type: application/x-www-form-urlencoded\r\nCache-Control: no-store\r\nPragma: no-cache\r\n";
        var request = _webEnvironment.CreateWebResourceRequest(consumeUri.ToString(), "POST", _handoffPostStream, headers);
        // Logs only scheme, host and path, so no query string is written to the log.
        AppLog.Write($"Web handoff POST started: {consumeUri.Scheme}://{consumeUri.Host}{consumeUri.AbsolutePath}");
        WebView.CoreWebView2.NavigateWithWebResourceRequest(request);
    }

    /// <summary>
    /// Exact, case-insensitive match against the two listed host names; any other subdomain does
    /// not match.
    /// </summary>
    private static bool IsCyvitroHost(string host)
        => string.Equals(host, "cyvitro.com", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(host, "www.cyvitro.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order of the checks matters. Custom-scheme links are cancelled and routed to the launch
    /// flow; about:blank, which logout uses, is allowed; trusted HTTPS continues and starts the
    /// load timer; other absolute URIs open externally; anything unparsable is cancelled. Every
    /// Cancel is set before the first await because WebView2 reads the arguments when this async
    /// void handler returns there.
    /// </summary>
    private async void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri.StartsWith("cyvitro://", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            var deepLinkSlug = ProtocolRegistrationService.TryGetGameSlug(e.Uri);
            if (!string.IsNullOrWhiteSpace(deepLinkSlug)) await LaunchBySlugAsync(deepLinkSlug);
            return;
        }
        if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            if (TrustedNavigationPolicy.IsCyvitroHttps(uri))
            {
                _webNavigationWatch.Restart();
                AppLog.Write($"Web navigation starting: {uri.Scheme}://{uri.Host}{uri.AbsolutePath}");
                return;
            }
            e.Cancel = true;
            TrustedNavigationPolicy.OpenExternalHttps(uri);
            return;
        }
        e.Cancel = true;
    }

    /// <summary>
    /// Reads the address from WebView.Source, not from the event arguments, and logs only the path
    /// for trusted URIs.
    /// </summary>
    private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var uri = WebView.Source;
        var elapsedMs = _webNavigationWatch.IsRunning ? _webNavigationWatch.ElapsedMilliseconds : -1L;
        _webNavigationWatch.Stop();
        AppLog.Write($"Web navigation completed: success={e.IsSuccess}; elapsed_ms={elapsedMs}; path={(uri is not null && TrustedNavigationPolicy.IsCyvitroHttps(uri) ? uri.AbsolutePath : "external-or-blank")}");
        // A cancelled navigation is ignored when no load is pending. For example, a blocked
        // external link while a page is shown stays silent, but a cancelled handoff while the
        // loading overlay is visible falls through to the error overlay.
        if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && WebLoadingOverlay.Visibility != Visibility.Visible) return;
        if (!e.IsSuccess)
        {
            WebLoadingOverlay.Visibility = Visibility.Collapsed;
            WebErrorText.Text = $"Cyvitro web sayfası yüklenemedi. WebView2 hata kodu: {e.WebErrorStatus}";
            WebErrorOverlay.Visibility = Visibility.Visible;
            System.Windows.MessageBox.Show(this, WebErrorText.Text + "\n\nGünlük: " + AppPaths.LogFile,
                "Cyvitro WebView2", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The steps below run only for pages on the two listed hosts.
        if (uri is null || !IsCyvitroHost(uri.Host)) return;
        // The handoff body is kept while the consume page is current and released after the first
        // completed navigation to any other path.
        if (!uri.AbsolutePath.Equals("/client-oturum.php", StringComparison.OrdinalIgnoreCase))
        {
            _handoffPostStream?.Dispose();
            _handoffPostStream = null;
        }
        WebLoadingOverlay.Visibility = Visibility.Collapsed;
        WebErrorOverlay.Visibility = Visibility.Collapsed;
        try
        {
            // The probe logs ready state, title, path and two length counts, not the page text
            // itself.
            AppLog.Write("Web DOM probe: " + await WebView.CoreWebView2.ExecuteScriptAsync(
                "JSON.stringify({ready:document.readyState,title:document.title,path:location.pathname,html:(document.documentElement&&document.documentElement.outerHTML?document.documentElement.outerHTML.length:0),body:(document.body&&document.body.innerText?document.body.innerText.length:0)})"));
        }
        catch (Exception ex) { AppLog.Write("Web DOM probe failed: " + ex.Message); }
        // Injected after every completed navigation because each new document loses the previous
        // script; the script's own window flag stops a double install within one document.
        await InstallWebBridgeScriptAsync();
        // The pending slug is cleared before launching, so later navigations do not start the same
        // game again.
        if (!string.IsNullOrWhiteSpace(_pendingGameSlug))
        {
            var slug = _pendingGameSlug;
            _pendingGameSlug = null;
            if (!string.IsNullOrWhiteSpace(slug)) await LaunchBySlugAsync(slug);
        }
    }

    /// <summary>
    /// Only logs and informs the user; no automatic recovery or reload is attempted here.
    /// </summary>
    private void WebView_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        AppLog.Write($"WebView2 process failed: {e.ProcessFailedKind}");
        System.Windows.MessageBox.Show(this,
            $"WebView2 işlemi beklenmedik şekilde durdu: {e.ProcessFailedKind}\n\nGünlük: {AppPaths.LogFile}",
            "Cyvitro WebView2", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Returns without doing anything until WebView2 is initialized. Failures while running the
    /// script are only logged, so a page without the bridge still works as a normal site.
    /// </summary>
    private async System.Threading.Tasks.Task InstallWebBridgeScriptAsync()
    {
        if (!_webInitialized || WebView.CoreWebView2 is null) return;
        try
        {
            // Installs once per document. It tags each anchor whose href matches
            // game/<slug>/launch on the custom scheme (for example slug "my-game") and asks for
            // its state. Replies update matching anchors, with label priority ready, then
            // installed, then requiresLink, then source, then status. Capturing click and submit
            // listeners turn custom-scheme links into launch messages and same-origin /cikis form
            // submits into logout messages. The final bridge_ready message matches no branch in
            // the host handler.
            _ = await WebView.CoreWebView2.ExecuteScriptAsync(@"(() => {
  if (window.__cyvitroClientBridgeInstalled) return;
  window.__cyvitroClientBridgeInstalled = true;
  const send = (payload) => {
    try { window.chrome.webview.postMessage(JSON.stringify(payload)); } catch (_) {}
  };
  const gameSlugFromHref = (href) => {
    const match = String(href || '').match(/^cyvitro:\/\/game\/([^/]+)\/launch$/i);
    if (!match) return '';
    try { return decodeURIComponent(match[1]); } catch (_) { return match[1]; }
  };
  const requestGameState = (anchor) => {
    const href = anchor.getAttribute('href') || '';
    const slug = gameSlugFromHref(href);
    if (!slug) return;
    anchor.dataset.cyvitroNativeGame = slug;
    const small = anchor.querySelector('small');
    if (small) small.textContent = 'Windows durumu kontrol ediliyor…';
    send({ type: 'game_state', slug });
  };
  const refreshGameButtons = () => {
    document.querySelectorAll('a[href^=""cyvitro://game/""]').forEach(requestGameState);
  };
  if (window.chrome && window.chrome.webview && window.chrome.webview.addEventListener) {
    window.chrome.webview.addEventListener('message', (event) => {
      const data = event.data || {};
      if (data.type !== 'game_state_result' || !data.slug) return;
      document.querySelectorAll('a[data-cyvitro-native-game]').forEach((anchor) => {
        if (anchor.dataset.cyvitroNativeGame !== data.slug) return;
        const small = anchor.querySelector('small');
        let label = data.status || 'Windows Client';
        if (data.ready) label = `Hazır · ${data.source || 'Windows'}`;
        else if (data.installed) label = `Doğrulama gerekli · ${data.source || 'Windows'}`;
        else if (data.requiresLink) label = 'Oyun dosyasını eşleştir';
        else if (data.source) label = `Kurulu değil · ${data.source}`;
        if (small) small.textContent = label;
        anchor.title = data.status || label;
        anchor.dataset.cyvitroReady = data.ready ? '1' : '0';
      });
    });
  }
  document.addEventListener('click', (event) => {
    const anchor = event.target && event.target.closest ? event.target.closest('a[href]') : null;
    if (!anchor) return;
    const href = anchor.getAttribute('href') || '';
    if (href.toLowerCase().startsWith('cyvitro://')) {
      event.preventDefault();
      send({ type: 'launch', uri: href });
    }
  }, true);
  document.addEventListener('submit', (event) => {
    const form = event.target;
    if (!form || !form.action) return;
    try {
      const url = new URL(form.action, window.location.href);
      if (url.origin === window.location.origin && url.pathname === '/cikis') {
        event.preventDefault();
        send({ type: 'logout' });
      }
    } catch (_) {}
  }, true);
  refreshGameButtons();
  send({ type: 'bridge_ready', path: window.location.pathname });
})();");
        }
        catch (Exception ex) { AppLog.Write("Web bridge injection failed: " + ex.Message); }
    }

    /// <summary>
    /// Every message must come from a trusted HTTPS source. The body must be a JSON string, as the
    /// bridge sends it; anything else throws into the catch and is logged. Only logout, game_state
    /// and launch types are acted on, and the launch URI goes through the same slug parser as deep
    /// links.
    /// </summary>
    private async void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (!TrustedNavigationPolicy.IsCyvitroHttps(e.Source))
            {
                AppLog.Write("Untrusted WebView message blocked.");
                return;
            }
            var json = e.TryGetWebMessageAsString();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = JsonHelpers.StringOrEmpty(root, "type");
            if (type == "logout")
            {
                await NativeLogoutAsync();
                return;
            }
            if (type == "game_state")
            {
                var slug = JsonHelpers.StringOrEmpty(root, "slug");
                if (!string.IsNullOrWhiteSpace(slug)) await SendGameStateToWebAsync(slug);
                return;
            }
            if (type == "launch")
            {
                var uri = JsonHelpers.StringOrEmpty(root, "uri");
                var slug = ProtocolRegistrationService.TryGetGameSlug(uri);
                if (!string.IsNullOrWhiteSpace(slug)) await LaunchBySlugAsync(slug);
            }
        }
        catch (Exception ex) { AppLog.Write("Web message failed: " + ex.Message); }
    }

    /// <summary>
    /// Handled is set before the first await, so WebView2 never opens its own popup window.
    /// Custom-scheme links launch, HTTPS pages on the listed hosts load in the current view, other
    /// absolute URIs go to the external opener, and unparsable ones are dropped.
    /// </summary>
    private async void WebView_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        var uriText = e.Uri ?? string.Empty;
        if (uriText.StartsWith("cyvitro://", StringComparison.OrdinalIgnoreCase))
        {
            var slug = ProtocolRegistrationService.TryGetGameSlug(uriText);
            if (!string.IsNullOrWhiteSpace(slug)) await LaunchBySlugAsync(slug);
            return;
        }

        if (Uri.TryCreate(uriText, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == Uri.UriSchemeHttps && IsCyvitroHost(uri.Host))
                WebView.CoreWebView2.Navigate(uri.ToString());
            else
                TrustedNavigationPolicy.OpenExternalHttps(uri);
        }
    }

    /// <summary>
    /// Builds one of three payloads: profile not allowed, resolved local state, or a fallback after
    /// an error. The page's "checking" label is therefore replaced even when the lookup fails.
    /// PostWebMessageAsJson delivers the payload to the bridge as an already parsed event.data
    /// object.
    /// </summary>
    private async System.Threading.Tasks.Task SendGameStateToWebAsync(string slug)
    {
        if (!_webInitialized || WebView.CoreWebView2 is null) return;
        object payload;
        try
        {
            var contract = await _api.GetGameClientProfileAsync(slug);
            if (!contract.Allowed)
            {
                payload = new { type = "game_state_result", slug, installed = false, ready = false, source = "Cyvitro", status = "Bu oyun için Windows başlatma profili hazır değil.", requiresLink = false };
            }
            else
            {
                var state = await _gameLibrary.ResolveAsync(contract);
                payload = new
                {
                    type = "game_state_result",
                    slug,
                    installed = state.Installed,
                    ready = state.ReadyToLaunch,
                    source = state.Source,
                    status = state.Status,
                    requiresLink = contract.LaunchType.Equals("native", StringComparison.OrdinalIgnoreCase) && state.Mapping is null
                };
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Game state bridge failed: " + ex.Message);
            payload = new { type = "game_state_result", slug, installed = false, ready = false, source = "Cyvitro", status = "Yerel oyun durumu alınamadı.", requiresLink = false };
        }
        try
        {
            WebView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(payload));
        }
        catch (Exception ex) { AppLog.Write("Game state web message failed: " + ex.Message); }
    }

    /// <summary>
    /// Resolves the launch contract and local state, offers to link an executable for native games
    /// that are not ready, and falls back to the download page or a status message. Otherwise it
    /// asks for confirmation and launches. The web state is pushed again after linking, after a
    /// not-ready result and after a launch, so the page labels stay current.
    /// </summary>
    private async System.Threading.Tasks.Task LaunchBySlugAsync(string slug)
    {
        try
        {
            ShowClientToast("Oyun hazırlanıyor", slug + " için güvenli başlatma profili alınıyor...");
            // Launching needs a user session token; a blank token is treated as failure and
            // reported through the catch dialog and toast.
            var accessToken = await _session.EnsureAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new InvalidOperationException("Oyun başlatmak için Cyvitro oturumu gerekiyor.");
            var contract = await _api.GetLaunchContractAsync(slug, accessToken);
            var state = await _gameLibrary.ResolveAsync(contract);

            // The link prompt is offered only for native launch types; other types go straight to
            // the not-ready handling below.
            if (!state.ReadyToLaunch && contract.LaunchType.Equals("native", StringComparison.OrdinalIgnoreCase))
            {
                var prompt = System.Windows.MessageBox.Show(
                    this,
                    contract.Game.Name + " bu bilgisayardaki oyun dosyasıyla henüz eşleştirilmemiş.\n\n.exe dosyasını şimdi seçmek ister misin?",
                    "Cyvitro · Yerel Oyun Eşleme",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);

                if (prompt == System.Windows.MessageBoxResult.Yes)
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = contract.Game.Name + " çalıştırılabilir dosyasını seç",
                        Filter = "Oyun çalıştırılabilir dosyası (*.exe)|*.exe",
                        CheckFileExists = true,
                        Multiselect = false
                    };

                    if (dialog.ShowDialog(this) == true)
                    {
                        await _gameLibrary.LinkNativeExecutableAsync(contract, dialog.FileName);
                        // State is resolved again after linking, so a successful link can lead
                        // straight to the confirmation below in the same call.
                        state = await _gameLibrary.ResolveAsync(contract);
                        await SendGameStateToWebAsync(slug);
                    }
                }
            }

            if (!state.ReadyToLaunch)
            {
                // The download page is offered only for an absolute HTTPS URL; otherwise a plain
                // status message is shown.
                if (Uri.TryCreate(contract.DownloadUrl, UriKind.Absolute, out var download) && download.Scheme == Uri.UriSchemeHttps)
                {
                    var openDownload = System.Windows.MessageBox.Show(
                        this,
                        state.Status + "\n\nOyunun indirme sayfası açılsın mı?",
                        "Cyvitro · Oyun Hazır Değil",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Information);
                    if (openDownload == System.Windows.MessageBoxResult.Yes)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = download.ToString(), UseShellExecute = true });
                }
                else
                {
                    System.Windows.MessageBox.Show(this, state.Status, "Cyvitro · Oyun Hazır Değil", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                ShowClientToast("Oyun hazır değil", state.Status);
                await SendGameStateToWebAsync(slug);
                return;
            }

            var confirmation = System.Windows.MessageBox.Show(
                this,
                $"{contract.Game.Name} başlatılsın mı?\n\nKaynak: {state.Source}\n{(string.IsNullOrWhiteSpace(state.InstallLocation) ? string.Empty : state.InstallLocation)}",
                "Cyvitro · Oyunu Aç",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            // Declining the confirmation ends quietly, without a toast or a state refresh.
            if (confirmation != System.Windows.MessageBoxResult.Yes) return;

            await _gameLauncher.LaunchAsync(contract, state);
            ShowClientToast("Oyun başlatıldı", contract.Game.Name + " Windows'a iletildi.");
            await SendGameStateToWebAsync(slug);
        }
        catch (Exception ex)
        {
            AppLog.Write("Game launch failed: " + ex);
            System.Windows.MessageBox.Show(this, FriendlyError(ex), "Oyun başlatılamadı", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // FriendlyError is used both for the dialog and the toast, so the two show the same
            // text.
            ShowClientToast("Başlatma başarısız", FriendlyError(ex));
        }
    }

    private void ShowClientToast(string title, string message)
    {
        ClientToastTitle.Text = title;
        ClientToastText.Text = message;
        ClientToast.Visibility = Visibility.Visible;
        // Stop followed by Start resets the countdown, so each new toast stays for the full five
        // seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// Retries the whole handoff with the default redirect; the busy flag ignores clicks while a
    /// handoff is running.
    /// </summary>
    private async void RetryWebButton_Click(object sender, RoutedEventArgs e)
        => await ShowWebParityAsync();

    private async void WebLogoutButton_Click(object sender, RoutedEventArgs e)
        => await NativeLogoutAsync();

    /// <summary>
    /// Reentry-guarded. The server logout runs first; then the handoff body is released, cookies
    /// are deleted and the view is set to about:blank, which NavigationStarting lets through, so no
    /// web session is left in WebView2. Finally a new bootstrap token is fetched for the login
    /// form.
    /// </summary>
    private async System.Threading.Tasks.Task NativeLogoutAsync()
    {
        if (_logoutBusy) return;
        _logoutBusy = true;
        try
        {
            await _session.LogoutAsync();
            _handoffPostStream?.Dispose();
            _handoffPostStream = null;
            if (_webInitialized && WebView.CoreWebView2 is not null)
            {
                // Each WebView2 cleanup step is wrapped in its own try, so a failure in one does
                // not skip the other or stop the return to login.
                try { WebView.CoreWebView2.CookieManager.DeleteAllCookies(); } catch { /* best effort */ }
                try { WebView.CoreWebView2.Navigate("about:blank"); } catch { /* best effort */ }
            }
            WebShell.Visibility = Visibility.Collapsed;
            AuthShell.Visibility = Visibility.Visible;
            WebErrorOverlay.Visibility = Visibility.Collapsed;
            WebLoadingOverlay.Visibility = Visibility.Collapsed;
            await RenewBootstrapAsync();
            ShowAuthView(LoginView);
            IdentityBox.Focus();
        }
        catch (Exception ex)
        {
            AppLog.Write("Native logout failed: " + ex.Message);
            LoginError.Text = FriendlyError(ex);
            WebShell.Visibility = Visibility.Collapsed;
            AuthShell.Visibility = Visibility.Visible;
            ShowAuthView(LoginView);
        }
        finally
        {
            _logoutBusy = false;
        }
    }

    /// <summary>
    /// Shows exactly one of the three auth views when one of them is passed; any other target hides
    /// all three.
    /// </summary>
    private void ShowAuthView(UIElement target)
    {
        AuthShell.Visibility = Visibility.Visible;
        WebShell.Visibility = Visibility.Collapsed;
        LoadingView.Visibility = target == LoadingView ? Visibility.Visible : Visibility.Collapsed;
        LoginView.Visibility = target == LoginView ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorView.Visibility = target == TwoFactorView ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetApiState(bool online, string text)
    {
        // Green for online, red for offline; the hex string is parsed into a new brush on each
        // call.
        ApiDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(online ? "#39C978" : "#FF5F68"));
        ApiStatusText.Text = text;
    }

    /// <summary>
    /// Known API error codes map to fixed localized messages. login_failed, two_factor_failed and
    /// unknown codes pass the server's message through, and non-API exceptions use their own
    /// Message.
    /// </summary>
    private static string FriendlyError(Exception ex)
    {
        if (ex is ApiException api)
        {
            return api.Code switch
            {
                "maintenance" => "Cyvitro Client şu anda bakımda.",
                "client_update_required" => "Bu Client sürümü güncellenmeli.",
                "bootstrap_expired" => "Giriş hazırlığının süresi doldu. Yeniden dene.",
                "login_failed" => api.Message,
                "two_factor_failed" => api.Message,
                "rate_limited" => "Çok fazla istek gönderildi. Bir süre sonra tekrar dene.",
                "game_client_not_ready" => "Bu oyun için Windows Client başlatma profili henüz aktif değil.",
                "web_parity_not_ready" => "Web Parity sunucu güncellemesi henüz hazır değil.",
                _ => api.Message,
            };
        }
        return ex.Message;
    }
}
