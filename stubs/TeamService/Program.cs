// Stand-in for the team sign-in service, for running the desktop program locally. It keeps users,
// sessions, teams, templates and orders in memory only (all lost when it stops), serves HTTPS on
// 127.0.0.1 with a self-signed certificate made at start, and writes team-service.json (base URL and
// certificate SHA-256 pin) for TeamClient. Billing never takes money: every order stays unpaid.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = 5443;
string outPath = "team-service.json";
for (int i = 0; i < args.Length; i += 2)
{
    if (i + 1 < args.Length && args[i] == "--port" && int.TryParse(args[i + 1], out int p) && p is > 0 and < 65536) port = p;
    else if (i + 1 < args.Length && args[i] == "--out") outPath = args[i + 1];
    else { Console.Error.WriteLine("用法：TeamService [--port N] [--out PATH]"); return 2; }
}

// Self-signed server certificate for 127.0.0.1 and localhost. The PFX round trip gives Kestrel a
// key it can use on every platform.
using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
CertificateRequest certRequest = new("CN=localhost", key, HashAlgorithmName.SHA256);
SubjectAlternativeNameBuilder san = new();
san.AddIpAddress(IPAddress.Loopback);
san.AddDnsName("localhost");
certRequest.CertificateExtensions.Add(san.Build());
certRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
X509Certificate2 certificate;
using (X509Certificate2 made = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
    certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

JsonSerializerOptions json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string[] flows = ["registration-challenge", "profile-update", "password-change", "register", "login", "payment-create",
    "payment-status", "membership", "template-context", "template-list", "template-get", "template-save", "send-code", "me",
    "logout", "create", "join", "team-directory", "team-select", "team-password", "team-messages-read", "rename", "role",
    "remove", "transfer", "leave"];

// All state lives here and is touched only under lock (state).
object state = new();
Dictionary<string, int> challenges = [];
Dictionary<string, User> users = [];
Dictionary<string, User> accounts = new(StringComparer.OrdinalIgnoreCase);
Dictionary<string, string> tokens = [];
Dictionary<string, Team> teams = [];
List<Template> templates = [];
Dictionary<string, string> orders = [];
HashSet<string> paymentRequests = [];

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/user/heartbeat", async (HttpContext http) =>
{
    JsonObject? body = await ReadBody(http.Request);
    lock (state)
    {
        if (UserOf(http) is not User user) return Reply(Error("not_logged_in", "请先登录。"), 401);
        string shop = Str(body, "shopId")?.Trim() ?? "";
        if (shop.Length == 0) return Reply(Error("invalid_payload", "缺少店铺 ID。"), 400);
        user.Heartbeat = (shop, http.Request.Query["semi"] == "true", DateTimeOffset.UtcNow);
        return Reply(new JsonObject { ["success"] = true });
    }
});

app.MapPost("/user/{flow}", async (string flow, HttpContext http) =>
{
    if (!flows.Contains(flow)) return Reply(Error("invalid_request", "未知的请求。"), 404);
    JsonObject? body = await ReadBody(http.Request);
    lock (state)
    {
        try
        {
            JsonObject result = Handle(flow, body ?? throw new Fail("invalid_payload", "请求内容无效。"), http);
            result["success"] = true;
            return Reply(result);
        }
        catch (Fail fail) { return Reply(Error(fail.Code, fail.Message), fail.Code == "not_logged_in" ? 401 : 200); }
    }
});

await app.StartAsync();
string baseUrl = $"https://127.0.0.1:{port}/";
string config = new JsonObject { ["baseUrl"] = baseUrl, ["certificateSha256"] = certificate.GetCertHashString(HashAlgorithmName.SHA256) }
    .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
string outFull = Path.GetFullPath(outPath);
Directory.CreateDirectory(Path.GetDirectoryName(outFull)!);
File.WriteAllText(outFull, config);
Console.WriteLine($"团队服务替身已启动：{baseUrl}（数据仅保存在内存中）");
Console.WriteLine($"已写入 {outFull}：");
Console.WriteLine(config);
await app.WaitForShutdownAsync();
return 0;

JsonObject Handle(string flow, JsonObject b, HttpContext http)
{
    // Flows TeamClient sends without a bearer header.
    switch (flow)
    {
        case "registration-challenge":
        {
            int x = RandomNumberGenerator.GetInt32(1, 20), y = RandomNumberGenerator.GetInt32(1, 20);
            string id = NewId();
            challenges[id] = x + y;
            return new() { ["challengeId"] = id, ["question"] = $"{x} + {y} = ?" };
        }
        case "register":
        {
            // The challenge is used up by this attempt whatever its outcome.
            if (Str(b, "challengeId") is not string challengeId || !challenges.Remove(challengeId, out int expected) ||
                Str(b, "answer")?.Trim() != expected.ToString())
                throw new Fail("verification_failed", "计算结果不正确，请重新获取题目。");
            string account = Str(b, "account")?.Trim() ?? "";
            if (account.Length is 0 or > 64) throw new Fail("invalid_account", "账号不能为空，且不超过 64 个字符。");
            if (string.IsNullOrWhiteSpace(Str(b, "inviteCode"))) throw new Fail("invalid_payload", "请输入邀请码。");
            string password = Str(b, "password") ?? "";
            if (password.Length < 9) throw new Fail("weak_password", "密码至少需要 9 位。");
            if (Str(b, "confirmPassword") != password) throw new Fail("invalid_payload", "两次输入的密码不一致。");
            if (accounts.ContainsKey(account)) throw new Fail("account_exists", "该账号已被注册。");
            User user = new(NewId(), account, Hash(password));
            users[user.Id] = user;
            accounts[account] = user;
            return SignIn(user);
        }
        case "login":
        {
            if (!accounts.TryGetValue(Str(b, "account")?.Trim() ?? "", out User? user) || !Verify(Str(b, "password") ?? "", user.Password))
                throw new Fail("invalid_credentials", "账号或密码不正确。");
            return SignIn(user);
        }
        case "send-code":
        {
            string channel = Str(b, "channel")?.Trim() ?? "", destination = Str(b, "destination")?.Trim() ?? "";
            if (channel.Length == 0 || destination.Length == 0) throw new Fail("invalid_payload", "请填写接收方式和接收地址。");
            // The stand-in has no SMS or mail gateway; the code only goes to the console.
            Console.WriteLine($"验证码（未实际发送）{channel} {destination}：{RandomNumberGenerator.GetInt32(0, 1_000_000):D6}");
            return new();
        }
    }

    User me = UserOf(http) ?? throw new Fail("not_logged_in", "请先登录。");
    switch (flow)
    {
        case "me": return new() { ["user"] = UserJson(me) };
        case "logout": tokens.Remove(TokenOf(http)!); return new();
        case "profile-update":
        {
            string name = Str(b, "name")?.Trim() ?? "";
            if (name.Length is 0 or > 32) throw new Fail("invalid_payload", "昵称不能为空，且不超过 32 个字符。");
            me.Name = name;
            return new() { ["user"] = UserJson(me) };
        }
        case "password-change":
        {
            if (!Verify(Str(b, "oldPassword") ?? "", me.Password)) throw new Fail("invalid_credentials", "原密码不正确。");
            string password = Str(b, "password") ?? "";
            if (password.Length < 9) throw new Fail("weak_password", "密码至少需要 9 位。");
            if (Str(b, "confirmPassword") != password) throw new Fail("invalid_payload", "两次输入的密码不一致。");
            me.Password = Hash(password);
            return new();
        }
        case "membership": return new() { ["membership"] = new JsonObject { ["active"] = false, ["plan"] = null } };
        case "payment-create":
        {
            string plan = Str(b, "plan")?.Trim() ?? "", requestId = Str(b, "requestId")?.Trim() ?? "";
            if (plan.Length == 0 || requestId.Length == 0) throw new Fail("invalid_payload", "请选择套餐。");
            if (!paymentRequests.Add(me.Id + "\n" + requestId)) throw new Fail("duplicate_request", "该订单已提交，请勿重复操作。");
            string orderId = NewId();
            orders[orderId] = me.Id;
            return new() { ["orderId"] = orderId, ["status"] = "unpaid" };
        }
        case "payment-status":
        {
            string orderId = Str(b, "orderId") ?? "";
            if (orders.GetValueOrDefault(orderId) != me.Id) throw new Fail("invalid_request", "订单不存在。");
            return new() { ["orderId"] = orderId, ["status"] = "unpaid", ["paid"] = false };
        }
        case "template-context":
            return new()
            {
                ["teams"] = new JsonArray(TeamsOf(me).Select(t => (JsonNode)new JsonObject
                    { ["id"] = t.Id, ["name"] = t.Name, ["role"] = t.Members.First(m => m.UserId == me.Id).Role }).ToArray()),
                ["selectedTeamId"] = me.SelectedTeam
            };
        case "template-list" or "template-get" or "template-save":
        {
            string kind = Str(b, "kind")?.Trim() ?? "";
            if (kind.Length is 0 or > 64) throw new Fail("invalid_payload", "模板类型无效。");
            Team team = MemberTeam(b, me, out _);
            if (flow == "template-save")
            {
                if (b["content"] is not JsonNode content) throw new Fail("invalid_payload", "模板内容为空。");
                Template saved = new(NewId(), team.Id, kind, content.DeepClone(), DateTimeOffset.UtcNow, me.Name);
                templates.Add(saved);
                return new() { ["id"] = saved.Id };
            }
            if (flow == "template-list")
                return new()
                {
                    ["templates"] = new JsonArray(templates.Where(t => t.TeamId == team.Id && t.Kind == kind).Reverse()
                        .Select(t => (JsonNode)TemplateJson(t, false)).ToArray())
                };
            Template found = templates.Find(t => t.Id == Str(b, "id") && t.TeamId == team.Id && t.Kind == kind)
                ?? throw new Fail("invalid_request", "模板不存在。");
            return new() { ["template"] = TemplateJson(found, true) };
        }
        case "team-directory":
        {
            const int size = 20;
            int page = b["page"] is JsonValue v && v.TryGetValue(out int n) && n > 0 ? n : 1;
            Team[] mine = TeamsOf(me).OrderBy(t => t.Name, StringComparer.Ordinal).ToArray();
            return new()
            {
                ["snapshots"] = new JsonArray(mine.Skip((page - 1) * size).Take(size).Select(t => (JsonNode)Snapshot(t, me)).ToArray()),
                ["page"] = page, ["pages"] = Math.Max(1, (mine.Length + size - 1) / size), ["total"] = mine.Length,
                ["selectedTeamId"] = me.SelectedTeam
            };
        }
        case "create":
        {
            string name = Str(b, "name")?.Trim() ?? "", password = Str(b, "password") ?? "";
            if (name.Length is 0 or > 32) throw new Fail("invalid_team_name", "团队名称不能为空，且不超过 32 个字符。");
            if (password.Length == 0) throw new Fail("team_password_required", "请设置团队密码。");
            if (teams.Values.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Fail("team_name_exists", "该团队名称已被使用。");
            Team team = new(NewId(), name, Hash(password));
            team.Members.Add(new Member(me.Id, "owner"));
            teams[team.Id] = team;
            Note(team, $"{me.Name} 创建了团队");
            me.SelectedTeam = team.Id;
            return TeamResult(team, me);
        }
        case "join":
        {
            string name = Str(b, "name")?.Trim() ?? "", password = Str(b, "password") ?? "";
            if (password.Length == 0) throw new Fail("team_password_required", "请输入团队密码。");
            Team team = teams.Values.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && Verify(password, t.Password))
                ?? throw new Fail("team_password_mismatch", "团队名称或密码不正确。");
            if (team.Members.Any(m => m.UserId == me.Id)) throw new Fail("invalid_request", "你已在该团队中。");
            team.Members.Add(new Member(me.Id, "member"));
            team.Revision++;
            Note(team, $"{me.Name} 加入了团队");
            me.SelectedTeam = team.Id;
            return TeamResult(team, me);
        }
        case "team-select":
        {
            Team team = MemberTeam(b, me, out _);
            me.SelectedTeam = team.Id;
            return TeamResult(team, me);
        }
        case "team-messages-read":
        {
            string id = Str(b, "messageId") ?? "";
            Team team = TeamsOf(me).FirstOrDefault(t => t.Messages.Any(m => m.Id == id)) ?? throw new Fail("invalid_request", "消息不存在。");
            team.Messages.First(m => m.Id == id).ReadBy.Add(me.Id);
            return TeamResult(team, me);
        }
    }

    // Team write flows: the caller must be a member and name the team's current revision.
    Team target = MemberTeam(b, me, out Member self);
    if (b["revision"] is not JsonValue rv || !rv.TryGetValue(out long revision) || revision != target.Revision)
        throw new Fail("invalid_request", "团队信息已变更，请刷新后重试。");
    bool manager = self.Role is "owner" or "admin";
    switch (flow)
    {
        case "leave":
            if (self.Role == "owner" && target.Members.Count > 1) throw new Fail("invalid_request", "团队所有者需先转让团队才能退出。");
            Drop(target, me);
            Note(target, $"{me.Name} 退出了团队");
            // The last member leaving dissolves the team.
            if (target.Members.Count == 0) { teams.Remove(target.Id); templates.RemoveAll(t => t.TeamId == target.Id); }
            target.Revision++;
            return new() { ["team"] = null, ["selectedTeamId"] = me.SelectedTeam };
        case "rename":
        {
            if (!manager) throw new Fail("invalid_request", "只有团队所有者或管理员可以修改团队名称。");
            string name = Str(b, "name")?.Trim() ?? "";
            if (name.Length is 0 or > 32) throw new Fail("invalid_team_name", "团队名称不能为空，且不超过 32 个字符。");
            if (teams.Values.Any(t => t != target && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Fail("team_name_exists", "该团队名称已被使用。");
            target.Name = name;
            Note(target, $"{me.Name} 将团队更名为 {name}");
            break;
        }
        case "team-password":
        {
            if (!manager) throw new Fail("invalid_request", "只有团队所有者或管理员可以修改团队密码。");
            string password = Str(b, "password") ?? "";
            if (password.Length == 0) throw new Fail("team_password_required", "请输入新的团队密码。");
            target.Password = Hash(password);
            Note(target, $"{me.Name} 修改了团队密码");
            break;
        }
        default:
        {
            // role, remove and transfer act on another member who is not the owner.
            Member other = target.Members.Find(m => m.UserId == Str(b, "userId")) ?? throw new Fail("invalid_request", "该成员不在团队中。");
            if (other == self) throw new Fail("invalid_request", "不能对自己执行此操作。");
            if (other.Role == "owner") throw new Fail("invalid_request", "不能对团队所有者执行此操作。");
            string otherName = users[other.UserId].Name;
            if (flow == "transfer")
            {
                if (self.Role != "owner") throw new Fail("invalid_request", "只有团队所有者可以转让团队。");
                other.Role = "owner";
                self.Role = "admin";
                Note(target, $"{me.Name} 将团队转让给 {otherName}");
            }
            else if (!manager) throw new Fail("invalid_request", "只有团队所有者或管理员可以管理成员。");
            else if (flow == "remove")
            {
                Drop(target, users[other.UserId]);
                Note(target, $"{me.Name} 将 {otherName} 移出了团队");
            }
            else
            {
                string role = Str(b, "role") ?? "";
                if (role is not ("admin" or "member")) throw new Fail("invalid_payload", "角色只能是管理员或成员。");
                other.Role = role;
                Note(target, $"{me.Name} 将 {otherName} 设为{(role == "admin" ? "管理员" : "成员")}");
            }
            break;
        }
    }
    target.Revision++;
    return TeamResult(target, me);
}

JsonObject SignIn(User user)
{
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = user.Id;
    return new() { ["token"] = token, ["user"] = UserJson(user) };
}

string? TokenOf(HttpContext http)
{
    string header = http.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
}

User? UserOf(HttpContext http) => TokenOf(http) is string token && tokens.TryGetValue(token, out string? id) ? users[id] : null;

IEnumerable<Team> TeamsOf(User user) => teams.Values.Where(t => t.Members.Any(m => m.UserId == user.Id));

Team MemberTeam(JsonObject b, User user, out Member self)
{
    Team? team = teams.GetValueOrDefault(Str(b, "teamId") ?? "");
    self = team?.Members.Find(m => m.UserId == user.Id) ?? throw new Fail("invalid_request", "你不是该团队成员。");
    return team!;
}

void Drop(Team team, User user)
{
    team.Members.RemoveAll(m => m.UserId == user.Id);
    if (user.SelectedTeam == team.Id) user.SelectedTeam = null;
}

void Note(Team team, string text) => team.Messages.Add(new Message(NewId(), text, DateTimeOffset.UtcNow));

JsonObject TeamResult(Team team, User viewer) => new() { ["team"] = Snapshot(team, viewer), ["selectedTeamId"] = viewer.SelectedTeam };

JsonObject UserJson(User user) => new() { ["id"] = user.Id, ["account"] = user.Account, ["name"] = user.Name };

JsonObject Snapshot(Team team, User viewer) => new()
{
    ["id"] = team.Id, ["name"] = team.Name, ["revision"] = team.Revision,
    ["members"] = new JsonArray(team.Members.Select(m => (JsonNode)new JsonObject
        { ["userId"] = m.UserId, ["account"] = users[m.UserId].Account, ["name"] = users[m.UserId].Name, ["role"] = m.Role }).ToArray()),
    ["messages"] = new JsonArray(team.Messages.Select(m => (JsonNode)new JsonObject
        { ["id"] = m.Id, ["text"] = m.Text, ["time"] = m.Time, ["read"] = m.ReadBy.Contains(viewer.Id) }).ToArray())
};

JsonObject TemplateJson(Template t, bool withContent)
{
    JsonObject node = new() { ["id"] = t.Id, ["kind"] = t.Kind, ["teamId"] = t.TeamId, ["savedAt"] = t.SavedAt, ["savedBy"] = t.SavedBy };
    if (withContent) node["content"] = t.Content?.DeepClone();
    return node;
}

IResult Reply(JsonObject body, int status = 200) => Results.Text(body.ToJsonString(json), "application/json", Encoding.UTF8, status);

static JsonObject Error(string code, string message) => new() { ["success"] = false, ["code"] = code, ["message"] = message };

static async Task<JsonObject?> ReadBody(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
    catch (JsonException) { return null; }
}

static string? Str(JsonObject? body, string name) => body?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

// Passwords are kept as a 16-byte salt followed by a PBKDF2-SHA256 hash.
static byte[] Hash(string password, byte[]? salt = null)
{
    salt ??= RandomNumberGenerator.GetBytes(16);
    return [.. salt, .. Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32)];
}

static bool Verify(string password, byte[] stored) => CryptographicOperations.FixedTimeEquals(Hash(password, stored[..16]), stored);

sealed class Fail(string code, string message) : Exception(message) { public string Code { get; } = code; }

sealed class User(string id, string account, byte[] password)
{
    public string Id = id, Account = account, Name = account;
    public byte[] Password = password;
    public string? SelectedTeam;
    public (string Shop, bool Semi, DateTimeOffset At)? Heartbeat;
}

sealed class Team(string id, string name, byte[] password)
{
    public string Id = id, Name = name;
    public byte[] Password = password;
    public long Revision = 1;
    public List<Member> Members = [];
    public List<Message> Messages = [];
}

sealed class Member(string userId, string role) { public string UserId = userId, Role = role; }

sealed record Message(string Id, string Text, DateTimeOffset Time) { public HashSet<string> ReadBy { get; } = []; }

sealed record Template(string Id, string TeamId, string Kind, JsonNode? Content, DateTimeOffset SavedAt, string SavedBy);
