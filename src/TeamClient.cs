/*
 * Connects the desktop app to a team service over HTTPS and provides the sign-in and registration
 * window for it. TeamClient reads its service settings from a `team-service.json` file beside the
 * executable, or from an embedded default, and builds one HttpClient. It also restores a session
 * token saved for the current Windows user. Request checks each JSON payload against a per-flow
 * field list, posts it, turns failure replies into ShellException categories and saves any new
 * token. Calls to Request run one at a time. TeamLoginWindow drives login and registration through
 * Request and reports the outcome through Completion.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ObtaRix.Desktop;

/// <summary>
/// Holds the bearer token in memory and in an encrypted file, and routes every flow to
/// `user/&lt;flow&gt;`. If no configuration stream is found, `http` stays null, Request throws and
/// ShopHeartbeat does nothing.
/// </summary>
internal sealed class TeamClient : IDisposable
{
    /// <summary>
    /// Lists the JSON property names allowed for each flow. A flow not listed here is rejected
    /// before any network call, and an empty array allows no fields except `flow`.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields = new()
    {
        ["registration-challenge"] = Array.Empty<string>(),
        ["profile-update"] = new[] { "name" },
        ["password-change"] = new[] { "oldPassword", "password", "confirmPassword" },
        ["register"] = new[] { "account", "inviteCode", "password", "confirmPassword", "challengeId", "answer", "remember" },
        ["login"] = new[] { "account", "password", "remember" },
        ["payment-create"] = new[] { "plan", "requestId" }, ["payment-status"] = new[] { "orderId" },
        ["membership"] = Array.Empty<string>(),
        ["template-context"] = Array.Empty<string>(),
        ["template-list"] = new[] { "kind", "teamId" },
        ["template-get"] = new[] { "id", "kind", "teamId" },
        ["template-save"] = new[] { "content", "kind", "teamId" },
        ["send-code"] = new[] { "channel", "destination" }, ["me"] = Array.Empty<string>(), ["logout"] = Array.Empty<string>(),
        ["create"] = new[] { "name", "password" }, ["join"] = new[] { "name", "password" },
        ["team-directory"] = new[] { "page" }, ["team-select"] = new[] { "teamId" },
        ["team-password"] = new[] { "teamId", "revision", "password" },
        ["team-messages-read"] = new[] { "messageId" },
        ["rename"] = new[] { "teamId", "revision", "name" },
        ["role"] = new[] { "teamId", "revision", "userId", "role" },
        ["remove"] = new[] { "teamId", "revision", "userId" }, ["transfer"] = new[] { "teamId", "revision", "userId" },
        ["leave"] = new[] { "teamId", "revision" }
    };

    /// <summary>
    /// The default location is under LocalApplicationData. A path passed to the constructor
    /// replaces it, so separate sessions can use separate files.
    /// </summary>
    private readonly string sessionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRix", "team-session.bin");
    private readonly HttpClient? http;
    /// <summary>
    /// Extra entropy for DPAPI, set to the SHA-256 of the service URL. A token saved for one
    /// service URL cannot be decrypted when a different URL is configured.
    /// </summary>
    private byte[] entropy = Array.Empty<byte>();
    /// <summary>
    /// Null means signed out. It is set only from a successful reply or a restored file, and
    /// cleared by ForgetSession.
    /// </summary>
    private string? token;
    /// <summary>
    /// Has a count of one, so overlapping Request calls wait in turn and token and file updates do
    /// not interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public bool HasSession => token is not null;

    public TeamClient(string? sessionPath = null)
    {
        if (sessionPath is not null) sessionFile = sessionPath;
        string sidecar = Path.Combine(AppContext.BaseDirectory, "team-service.json");
        using Stream? stream = File.Exists(sidecar)
            ? File.OpenRead(sidecar)
            : typeof(TeamClient).Assembly.GetManifestResourceStream("TeamService.Default.json");
        if (stream is null) return;
        // Only `baseUrl` is required. A missing key or a value that is not a string throws out of
        // the constructor.
        JsonNode config = JsonNode.Parse(stream)!;
        var endpoint = new Uri(config["baseUrl"]!.GetValue<string>());
        if (endpoint.Scheme != "https" || endpoint.UserInfo.Length != 0 ||
            endpoint.AbsolutePath != "/" || endpoint.Query != "" || endpoint.Fragment != "")
            throw new InvalidOperationException("团队服务必须使用 HTTPS 根地址。");
        string pin = config["certificateSha256"]?.GetValue<string>() ?? "";
        HttpClientHandler handler = new() { AllowAutoRedirect = false, UseCookies = false };
        // An empty or missing pin leaves default certificate validation in place. Otherwise the
        // pin must be exactly 64 hex characters, the length of a SHA-256 hex digest.
        if (pin.Length > 0)
        {
            if (pin.Length != 64 || !pin.All(Uri.IsHexDigit))
                throw new InvalidOperationException("团队服务证书指纹无效。");
            // The pinned callback accepts a certificate when its SHA-256 hash matches the pin,
            // ignoring case, and the current UTC time falls within its validity dates.
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert is not null &&
                DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() && DateTime.UtcNow <= cert.NotAfter.ToUniversalTime() &&
                string.Equals(cert.GetCertHashString(HashAlgorithmName.SHA256), pin, StringComparison.OrdinalIgnoreCase);
        }
        // The 20-second timeout and the 512 KiB buffer limit apply to every request, heartbeats
        // included.
        http = new HttpClient(handler)
        {
            BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 512 * 1024
        };
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.AbsoluteUri));
        // A missing file leaves the token null. An unreadable or undecryptable file is treated as
        // signed out rather than failing construction.
        try { if (File.Exists(sessionFile)) token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException) { token = null; }
    }

    public async Task<JsonObject> Request(JsonElement payload, CancellationToken cancellation = default)
    {
        if (http is null) throw new ShellException("未配置团队服务。");
        // The wait happens before the try block, so a cancelled wait throws without reaching
        // `finally` and without releasing a slot that was never taken.
        await gate.WaitAsync(cancellation);
        try
        {
            string flow = payload.GetProperty("flow").GetString() ?? "";
            // For `{"flow":"login","value":{...}}` the inner object is checked and sent. Otherwise
            // the payload itself is checked, and `flow` is tolerated there and sent along with the
            // other fields.
            JsonElement fields = payload.TryGetProperty("value", out JsonElement inner) && inner.ValueKind == JsonValueKind.Object ? inner : payload;
            // Any extra property fails the check. For example, a login payload that carries
            // `inviteCode` is rejected with InvalidPayload.
            if (!Fields.TryGetValue(flow, out string[]? names) || fields.EnumerateObject().Any(p => p.Name != "flow" && !names.Contains(p.Name)))
                throw new ShellException("请求内容无效。", ErrorCode.InvalidPayload);
            using HttpRequestMessage request = new(HttpMethod.Post, flow is "me" ? "user/me" : "user/" + flow);
            // These flows are sent without a bearer header. Every other flow, "me" included so the
            // service knows whose session is checked, gets one, with an empty value when no token is held.
            if (flow is not "registration-challenge" and not "register" and not "login" and not "send-code") request.Headers.Authorization = new("Bearer", token ?? "");
            request.Content = new StringContent(fields.GetRawText(), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.SendAsync(request, cancellation);
            byte[] data = response.Content.Headers.ContentLength is > 512 * 1024
                ? throw new ShellException("服务响应过大。", ErrorCode.Internal)
                : await response.Content.ReadAsByteArrayAsync(cancellation);
            if (data.Length > 512 * 1024) throw new ShellException("服务响应过大。", ErrorCode.Internal);
            // A reply of JSON `null` makes this null, and the later cast and lookups then fail
            // rather than returning a body.
            JsonNode parsed = JsonNode.Parse(data)!;
            // A top-level array is wrapped as one successful page. For example, 3 items give
            // success true, snapshots of 3, page 1, pages 1, total 3.
            JsonObject body = parsed.GetValueKind() == JsonValueKind.Array ? new JsonObject { ["success"] = true, ["snapshots"] = parsed.DeepClone(), ["page"] = 1, ["pages"] = 1, ["total"] = parsed.AsArray().Count } : (JsonObject)parsed;
            // `success` must be a JSON boolean. A missing value, or a string such as `"true"`,
            // counts as an invalid reply.
            string success = body["success"]?.GetValueKind() == JsonValueKind.True ? "true" : body["success"]?.GetValueKind() == JsonValueKind.False ? "false" : throw new ShellException("团队服务响应无效。", ErrorCode.Internal);
            // Both a non-200 status and `success:false` take the error path, so a 200 reply is
            // required even for a wrapped array.
            if (response.StatusCode != HttpStatusCode.OK || success != "true")
            {
                string code = body["code"]?.GetValue<string>() ?? "";
                string message = body["message"]?.GetValue<string>() ?? "";
                // These codes and messages mean the session is no longer usable. The token and
                // file are cleared before throwing, so HasSession becomes false.
                if (code is "not_logged_in" or "session_conflict" or "session_expired" or "login_required" ||
                    message is "session_expired" or "login_required" or "internal_error") { ForgetSession(); throw new ShellException("团队会话已失效。", ErrorCode.Authentication); }
                if (code == "device_banned") { ForgetSession(); throw new ShellException("此设备已被团队管理员禁用。", ErrorCode.Authentication); }
                // Known codes keep the service's message under a category. Any other code is
                // replaced with a generic unavailable message.
                throw code switch
                {
                    "invalid_payload" or "invalid_account" or "weak_password" or "invalid_team_name" or "invalid_request" => new ShellException(message, ErrorCode.InvalidPayload),
                    "verification_failed" or "team_password_required" or "invalid_credentials" or "team_password_mismatch" => new ShellException(message, ErrorCode.Authentication),
                    "account_exists" or "team_name_exists" or "duplicate_request" => new ShellException(message, ErrorCode.Conflict),
                    "quota_exceeded" => new ShellException(message, ErrorCode.QuotaExceeded),
                    _ => new ShellException("团队服务暂时不可用。", ErrorCode.Internal)
                };
            }
            // Logout clears the session even if the reply carries a token. For any other flow, a
            // string token replaces the current one and is saved.
            if (flow is "logout") ForgetSession();
            else if (body["token"]?.GetValueKind() == JsonValueKind.String)
            {
                string next = body["token"]!.GetValue<string>();
                if (next.Length == 0) throw new ShellException("会话无效。", ErrorCode.Internal);
                token = next;
                string folder = Path.GetDirectoryName(sessionFile)!;
                Directory.CreateDirectory(folder);
                // The temporary name includes the process id, so two processes saving the same
                // session file do not write the same temporary file. The move then overwrites the
                // target, and `finally` removes the temporary file if the move failed.
                string temporary = sessionFile + "." + Environment.ProcessId + ".tmp";
                File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(next), entropy, DataProtectionScope.CurrentUser));
                try { File.Move(temporary, sessionFile, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            return body;
        }
        catch (TaskCanceledException) { throw new ShellException("团队服务连接超时。"); }
        catch (HttpRequestException) { throw new ShellException("无法连接团队服务。"); }
        catch (CryptographicException) { throw new ShellException("本机无法保护团队会话。"); }
        catch (IOException ex) { throw new ShellException("团队会话无法保存。", ErrorCode.Internal, ex); }
        catch (System.Text.Json.JsonException ex) { throw new ShellException("团队服务响应无效。", ErrorCode.Internal, ex); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Copies the token once so a concurrent sign-out cannot change it mid-call. Returns quietly
    /// when there is no service or no session. A non-success status throws HttpRequestException to
    /// the caller without translation.
    /// </summary>
    internal async Task ShopHeartbeat(string mall, bool semi, CancellationToken stop)
    {
        string? bearer = token;
        if (http is null || bearer is null) return;
        using HttpRequestMessage request = new(HttpMethod.Post, "user/heartbeat?semi=" + (semi ? "true" : "false"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Content = new StringContent(new JsonObject { ["shopId"] = mall }.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.SendAsync(request, stop);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reports whether a service is configured and whether a token is held. It does not contact the
    /// service.
    /// </summary>
    public object Status() => new
    {
        configured = http is not null,
        signedIn = token is not null
    };

    /// <summary>
    /// Deletes the file as well as the in-memory token, so the next construction starts signed out.
    /// </summary>
    private void ForgetSession()
    {
        token = null;
        if (File.Exists(sessionFile)) File.Delete(sessionFile);
    }

    public void Dispose() => http?.Dispose();
}

public partial class TeamLoginWindow : Window
{
    private readonly TeamClient client;
    /// <summary>
    /// `register` selects the registration layout and flow. `busy` blocks a second click while a
    /// request is running.
    /// </summary>
    private bool register, busy;
    /// <summary>
    /// Set from the last registration-challenge reply, and cleared on mode switch and refresh so a
    /// stale id is never submitted.
    /// </summary>
    private string? challengeId;
    /// <summary>
    /// Cancelled when the window closes. This cancels any running Request and stops late results
    /// from touching the closed window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Completes once. After a successful sign-in, Close raises Closed, whose `cancelled:true`
    /// TrySetResult then has no effect. Continuations run asynchronously rather than inside the
    /// setter.
    /// </summary>
    internal TaskCompletionSource<JsonObject> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal TeamLoginWindow(TeamClient client)
    {
        InitializeComponent();
        this.client = client;
        Loaded += (_, _) => { PlayBrand(); Account.Focus(); };
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            // Passing null removes the running frame animation from the image.
            BrandAnimation.BeginAnimation(System.Windows.Controls.Image.SourceProperty, null);
            Password.Clear();
            Completion.TrySetResult(new JsonObject { ["cancelled"] = true });
        };
    }

    private void PlayBrand()
    {
        using Stream stream = Application.GetResourceStream(new Uri("Assets/login-brand.gif", UriKind.Relative)).Stream;
        GifBitmapDecoder gif = new(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // With client-area animation turned off in system settings, only the final frame is shown.
        if (!SystemParameters.ClientAreaAnimation)
        {
            BrandAnimation.Source = gif.Frames[^1];
            return;
        }
        // HoldEnd with no repeat behavior plays the GIF once and keeps its last frame.
        ObjectAnimationUsingKeyFrames animation = new() { FillBehavior = FillBehavior.HoldEnd };
        double elapsed = 0;
        foreach (BitmapFrame frame in gif.Frames)
        {
            // Freezing makes each frame read-only, which lets the animation hold it as a key-frame
            // value.
            frame.Freeze();
            animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(elapsed))));
            // GIF delays are in hundredths of a second. 8 becomes 80 ms, 1 becomes 10 and is
            // raised to 20, and a missing delay uses 250.
            int delay = frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/grctlext/Delay") is ushort centiseconds
                ? Math.Max(20, centiseconds * 10) : 250;
            elapsed += delay;
        }
        // The duration is the sum of all delays. Frames with delays 10, 10 and none start at 0,
        // 100 and 200 ms, for a total of 450 ms.
        animation.Duration = TimeSpan.FromMilliseconds(elapsed);
        BrandAnimation.BeginAnimation(System.Windows.Controls.Image.SourceProperty, animation);
    }

    private async void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        register = !register;
        Password.Clear();
        ErrorText.Text = "";
        InvitePanel.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        Title = register ? "注册 · 源创POD" : "登录 · 源创POD";
        // The target height is capped at the work area height so the taller registration form fits
        // on small screens.
        Height = Math.Min(register ? 780 : 580, SystemParameters.WorkArea.Height);
        VerificationPanel.Visibility = InvitePanel.Visibility;
        ConfirmPassword.Clear();
        Answer.Clear();
        challengeId = null;
        RegistrationInvite.Clear();
        Submit.Content = register ? "注册并登录" : "登录";
        SwitchMode.Content = register ? "已有账号？登录" : "没有账号？注册";
        Account.Focus();
        // Entering registration mode fetches a question at once, since submit requires a challenge
        // id.
        if (register) await RefreshChallenge();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshChallenge();

    private async Task RefreshChallenge()
    {
        // Does nothing while another request runs, in login mode, or after the window has closed.
        if (busy || !register || lifetime.IsCancellationRequested) return;
        busy = true;
        FormPanel.IsEnabled = Submit.IsEnabled = SwitchMode.IsEnabled = false;
        challengeId = null;
        Answer.Clear();
        Question.Text = "加载中…";
        try
        {
            JsonObject result = await client.Request(JsonSerializer.SerializeToElement(new { flow = "registration-challenge" }), lifetime.Token);
            // A reply without `challengeId` or `question` throws here, and the catch shows the
            // exception message.
            challengeId = result["challengeId"]!.GetValue<string>();
            Question.Text = result["question"]!.GetValue<string>();
        }
        catch (Exception ex)
        {
            // Errors after close are dropped because the controls belong to a closed window.
            if (!lifetime.IsCancellationRequested) { Question.Text = "未获取到题目"; ErrorText.Text = ex.Message; }
        }
        finally
        {
            busy = false;
            FormPanel.IsEnabled = Submit.IsEnabled = SwitchMode.IsEnabled = true;
        }
    }

    /// <summary>
    /// Validation runs in a fixed order: account, invite code, password length, confirmation, then
    /// challenge. Only the first failure is shown, and focus moves to that field.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (string.IsNullOrWhiteSpace(Account.Text))
        {
            ErrorText.Text = "请输入账号。"; Account.Focus(); return;
        }
        if (register && string.IsNullOrWhiteSpace(RegistrationInvite.Text))
        {
            ErrorText.Text = "请输入邀请码。"; RegistrationInvite.Focus(); return;
        }
        // Counts characters, so an 8-character password is refused before any request is made.
        if (Password.Password.Length < 9)
        {
            ErrorText.Text = "密码至少需要 9 位。"; Password.Focus(); return;
        }
        if (register && Password.Password != ConfirmPassword.Password)
        {
            ErrorText.Text = "两次输入的密码不一致。"; ConfirmPassword.Focus(); return;
        }
        if (register && (challengeId is null || string.IsNullOrWhiteSpace(Answer.Text)))
        {
            ErrorText.Text = "请获取验证码并填写计算结果。"; Answer.Focus(); return;
        }

        busy = true;
        FormPanel.IsEnabled = Submit.IsEnabled = SwitchMode.IsEnabled = RememberLogin.IsEnabled = false;
        ErrorText.Text = "";
        Submit.Content = "正在连接…";
        try
        {
            // These keys, plus the registration-only ones below, match the `login` and `register`
            // entries of TeamClient's field list.
            JsonObject value = new()
            {
                ["account"] = Account.Text.Trim(),
                ["password"] = Password.Password,
                ["remember"] = RememberLogin.IsChecked == true
            };
            if (register)
            {
                value["confirmPassword"] = ConfirmPassword.Password;
                value["challengeId"] = challengeId;
                value["answer"] = Answer.Text.Trim();
                value["inviteCode"] = RegistrationInvite.Text.Trim();
            }
            // Wrapping the fields in `value` makes Request send only the inner object.
            JsonElement request = JsonSerializer.SerializeToElement(new { flow = register ? "register" : "login", value });
            JsonObject session = await client.Request(request, lifetime.Token);
            // If the window closed during the request, Closed has already completed with
            // `cancelled:true`.
            if (lifetime.IsCancellationRequested) return;
            Completion.TrySetResult(new JsonObject { ["cancelled"] = false, ["snapshot"] = session });
            Close();
        }
        catch (Exception ex) { if (!lifetime.IsCancellationRequested) ErrorText.Text = ex is ShellException ? ex.Message : "登录未完成，请重试。"; }
        finally
        {
            // Passwords are always cleared after a login attempt. A failed registration keeps them
            // so the user can correct the answer, unless the window has closed.
            if (!register || lifetime.IsCancellationRequested) { Password.Clear(); ConfirmPassword.Clear(); }
            busy = false;
            FormPanel.IsEnabled = Submit.IsEnabled = SwitchMode.IsEnabled = RememberLogin.IsEnabled = true;
            Submit.Content = register ? "注册并登录" : "登录";
            // Runs after `busy` is reset so the guard in RefreshChallenge passes. A still-open
            // window in registration mode gets a fresh question after each failed attempt.
            if (register && !lifetime.IsCancellationRequested) await RefreshChallenge();
        }
    }

    /// <summary>
    /// Lets the caller show a message in the window's error line.
    /// </summary>
    internal void SetMessage(string message) => ErrorText.Text = message;
}
