// Stands in for the provider's API server, which can't be had here. It keeps in memory one account
// (demo / demo123), the guests that it makes and four lines with their servers, and answers from
// that state in the client's envelope {"code":0,"msg":"","data":...}. Its servers and probes are on
// this machine: a TCP probe on 127.0.0.1:5081 writes "OK" to each connection.
// Start: dotnet run --project stubs/ApiServer --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

const string ServerHost = "127.0.0.1";
const int ProbePort = 5081;
// Nothing listens here: the client's probe fails and it asks for the line's next server.
const int DeadProbePort = 5082;
const int LocalPort = 10808;

var users = new ConcurrentDictionary<string, User>();
var account = new User { Name = "demo", Password = "demo123", UserType = "1", Expiry = DateTime.UtcNow.AddHours(2) };
users[account.Token] = account;
int guests = 0;

var lines = new[]
{
    new Line("1", "us", "Los Angeles", 1, 86, new Server("11", ServerHost, 10811, ProbePort)),
    new Line("2", "jp", "Tokyo", 1, 52, new Server("21", ServerHost, 10821, null)),
    new Line("3", "sg", "Singapore", 0, 47, new Server("31", ServerHost, 10831, DeadProbePort), new Server("32", ServerHost, 10832, ProbePort)),
    new Line("4", "hk", "Hong Kong", 0, 31, new Server("41", ServerHost, 10841, ProbePort)),
};

var probe = new TcpListener(IPAddress.Loopback, ProbePort);
probe.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using TcpClient client = await probe.AcceptTcpClientAsync();
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("OK"));
    }
});

var app = WebApplication.Create(args);

IResult Ok(JsonNode data) => Results.Json(new JsonObject { ["code"] = 0, ["msg"] = "", ["data"] = data });
IResult Error(string msg) => Results.Json(new JsonObject { ["code"] = 1, ["msg"] = msg, ["data"] = null });
async Task<JsonObject> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
User Find(JsonObject body) => users.GetValueOrDefault((string)body["token"] ?? "");

app.MapPost("/api/login", async (HttpRequest request) =>
{
    JsonObject body = await Body(request);
    string username = (string)body["username"];
    if (string.IsNullOrEmpty(username))
    {
        var guest = new User { Name = $"guest{Interlocked.Increment(ref guests)}", UserType = "0", Expiry = DateTime.UtcNow };
        users[guest.Token] = guest;
        return Ok(guest.ToJson());
    }
    if (username != account.Name || (string)body["password"] != account.Password)
    {
        return Error("Wrong account or password");
    }
    return Ok(account.ToJson());
});

app.MapPost("/api/user_info", async (HttpRequest request) =>
{
    User user = Find(await Body(request));
    return user == null ? Error("Please log in again") : Ok(user.ToJson());
});

app.MapPost("/api/line_list", () => Ok(new JsonArray(lines.Select(line => (JsonNode)new JsonObject
{
    ["id"] = line.Id,
    ["flag"] = line.Flag,
    ["title"] = line.Title,
    ["is_free"] = line.IsFree,
    ["usable"] = 1,
    ["summary"] = line.IsFree == 1 ? "Free line" : "VIP line",
    ["ping"] = line.Ping,
}).ToArray())));

app.MapPost("/api/receive", async (HttpRequest request) =>
{
    User user = Find(await Body(request));
    if (user == null)
    {
        return Error("Please log in again");
    }
    lock (user)
    {
        if (user.Received == 1)
        {
            return Error("The free time was claimed already");
        }
        user.Expiry = (user.Expiry > DateTime.UtcNow ? user.Expiry : DateTime.UtcNow).AddHours(1);
        user.Received = 1;
    }
    return Ok(user.ToJson());
});

app.MapPost("/api/connect_info", async (HttpRequest request) =>
{
    JsonObject body = await Body(request);
    User user = Find(body);
    Line line = lines.FirstOrDefault(l => l.Id == (string)body["line_id"]);
    if (user == null || line == null)
    {
        return Error(user == null ? "Please log in again" : "No such line");
    }
    if (line.IsFree == 0 && user.TimeLeft == 0)
    {
        return Ok(new JsonObject { ["type"] = "1" });
    }
    string ignored = (string)body["ignore_server_ids"] ?? "";
    Server server = line.Servers.FirstOrDefault(s => !ignored.Split(',').Contains(s.Id));
    if (server == null)
    {
        return Error("No server of this line can be reached");
    }
    var test = new JsonObject();
    if (server.ProbePort != null)
    {
        test["server_ip"] = ServerHost;
        test["server_port"] = server.ProbePort;
    }
    return Ok(new JsonObject
    {
        ["config"] = new JsonObject { ["config"] = CoreConfig(server, (string)body["mode"] == "1"), ["local_port"] = LocalPort },
        ["test"] = test,
        ["ignore_server_ids"] = ignored == "" ? server.Id : $"{ignored},{server.Id}",
    });
});

string[] pages = { "register", "pay", "changepassword", "customer", "help" };
app.MapGet("/{page}", (string page, string token) =>
{
    User user = users.Values.FirstOrDefault(u => u.UserStr == token);
    return pages.Contains(page) ? Results.Text($"The {page} page of {user?.Name ?? "no account"}") : Results.NotFound();
});

app.Run();

/// <summary>
/// The config of the client's core: a socks inbound on 127.0.0.1:LocalPort and a vmess outbound
/// to the server; in rule mode private address ranges go direct.
/// </summary>
JsonObject CoreConfig(Server server, bool ruleMode)
{
    var rules = new JsonArray();
    if (ruleMode)
    {
        rules.Add(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("geoip:private"), ["outboundTag"] = "direct" });
    }
    return new JsonObject
    {
        ["inbounds"] = new JsonArray(new JsonObject
        {
            ["listen"] = "127.0.0.1",
            ["port"] = LocalPort,
            ["protocol"] = "socks",
            ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true },
        }),
        ["outbounds"] = new JsonArray(
            new JsonObject
            {
                ["tag"] = "proxy",
                ["protocol"] = "vmess",
                ["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(new JsonObject
                    {
                        ["address"] = server.Address,
                        ["port"] = server.Port,
                        ["users"] = new JsonArray(new JsonObject { ["id"] = server.Uuid, ["alterId"] = 0, ["security"] = "auto" }),
                    }),
                },
            },
            new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
        ["routing"] = new JsonObject { ["rules"] = rules },
    };
}

class User
{
    public string Name;
    public string Password;
    public string Token = Guid.NewGuid().ToString("N");
    public string UserStr = Guid.NewGuid().ToString("N");
    public string UserType;
    public DateTime Expiry;
    public int Received;

    /// <summary>
    /// Seconds until the stored expiry, 0 once it is past.
    /// </summary>
    public long TimeLeft => Math.Max(0, (long)(Expiry - DateTime.UtcNow).TotalSeconds);

    public JsonObject ToJson() => new JsonObject
    {
        ["name"] = Name,
        ["token"] = Token,
        ["user_str"] = UserStr,
        ["user_type"] = UserType,
        ["time_left"] = TimeLeft,
        ["vip_time_hour"] = (TimeLeft / 3600.0).ToString("0.0"),
        ["received"] = Received,
    };
}

record Server(string Id, string Address, int Port, int? ProbePort)
{
    public string Uuid { get; } = Guid.NewGuid().ToString();
}

record Line(string Id, string Flag, string Title, int IsFree, int Ping, params Server[] Servers);
