// Stand-in for the hotel lock server: the web API that VisionlineWebService and VisionlineRequestManager call,
// over HTTPS on 127.0.0.1 with a self-signed certificate made at start. Its data (doors, members, member groups,
// cards, alarm types and alarms) is read from a JSON file and kept in memory. The locks are simulated: a door
// command prints what the lock would do, and a line typed on the console makes a lock report an event.
// A signed request must carry a date within 15 minutes of the server's clock, which each answer tells.
//
// Usage: LockServer <port> [data.json]
// Console: "event <door> <code> [card]", "emi <door> <code>", "end-sessions", "clock <minutes>" (sets the server's
// clock that far from this machine's), "fault [door]" (that door's record and cards cannot be read; none without a door).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

var port = int.Parse(args[0]);
var dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "lockserver.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
var sessions = new Dictionary<string, string>();
var subscriptions = new Dictionary<string, Subscription>();
var gate = new object();
var clockSkew = TimeSpan.Zero;
string faultyDoor = null;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(MakeCertificate())));
var app = builder.Build();

app.Run(async context =>
{
    var request = context.Request;
    context.Response.Headers["x-amz-security-token"] = DateTime.UtcNow.Add(clockSkew).ToString("R");
    var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    var path = request.Path.Value.TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(WebUtility.UrlDecode).ToArray();
    var query = request.Query;
    Result result;

    if (request.Method == "POST" && path.SequenceEqual(new[] { "session" }))
    {
        var login = JsonNode.Parse(body);
        if (Text(login, "username") != Text(data["login"], "username") || Text(login, "password") != Text(data["login"], "password"))
        {
            result = Error(401, 40101, "Wrong username or password");
        }
        else
        {
            var session = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["accessKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) };
            lock (gate) sessions[Text(session, "id")] = Text(session, "accessKey");
            result = Ok(session);
        }
    }
    else if (Authorise(request, body) is Result refused)
    {
        result = refused;
    }
    else if (path.Length > 2 && path[0] == "system" && path[1] == "callback" && request.Method == "GET")
    {
        result = await WaitForCallback(path[2]);
    }
    else
    {
        lock (gate) result = Handle(request.Method, path, query, body);
    }

    context.Response.StatusCode = result.Status;
    if (result.Body != null)
    {
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(result.Body.ToJsonString());
    }
});

_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        lock (gate) Console.WriteLine(Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
    }
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Lock server listening on https://127.0.0.1:{port}/api/"));
app.Run();

Result Authorise(HttpRequest request, string body)
{
    var authorization = request.Headers.Authorization.ToString();
    var parts = authorization.StartsWith("SharedKeyLite ") ? authorization.Substring(14).Split(':', 2) : new string[0];
    string key = null;
    lock (gate)
    {
        if (parts.Length != 2 || !sessions.TryGetValue(parts[0], out key))
        {
            return Error(401, 40103, "Session has ended");
        }
    }

    var target = request.HttpContext.Features.Get<IHttpRequestFeature>().RawTarget;
    var contentType = body.Length > 0 ? request.ContentType : "";
    var toSign = request.Method + "\n" + request.Headers["Content-MD5"] + "\n" + contentType + "\n" + request.Headers["x-amz-security-token"] + "\n" + target;
    var signature = Convert.ToBase64String(new HMACSHA1(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(toSign)));
    if (signature != parts[1]) return Error(401, 40101, "Signature does not match");
    var sent = DateTime.TryParseExact(request.Headers["x-amz-security-token"], "R", null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) ? date : DateTime.MinValue;
    return (sent - DateTime.UtcNow.Add(clockSkew)).Duration() <= TimeSpan.FromMinutes(15) ? null : Error(401, 40101, "Request date is missing or off the server's clock");
}

Result Handle(string method, string[] path, IQueryCollection query, string body)
{
    if (method == "DELETE" && path.Length == 2 && path[0] == "session")
    {
        sessions.Remove(path[1]);
        return Ok(null);
    }

    if (method == "GET" && faultyDoor != null && (path.Length > 2 && path[1] == "door" ? path[2] : query["door"].ToString()) == faultyDoor)
    {
        return Error(500, 50000, "Door " + faultyDoor + " does not answer");
    }

    var resource = method + " " + string.Join("/", path.Take(2)) + (path.Length > 2 ? "/{id}" : "");
    var id = path.Length > 2 ? path[2] : null;
    switch (resource)
    {
        case "GET system/alarms/{id}" when id == "types":
            return Ok(data["alarmTypes"]);
        case "GET system/alarms":
            var since = Date(query["lastUpdated"]);
            var types = query["type"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            return Ok(List("alarms", a => Date(Text(a, "updateTime")) >= since && (types.Length == 0 || types.Contains(Text(a, "alarmType")))));
        case "GET system/door":
            return Ok(List("doors", d => string.IsNullOrEmpty(query["group"]) || Text(d, "doorGroup") == query["group"]));
        case "GET system/door/{id}":
            return Found(Find("doors", id));
        case "POST system/door/{id}":
            return DoorCommand(Find("doors", id), JsonNode.Parse(body), query["timeout"]);
        case "GET system/member/{id}":
            return Found(Find("members", id));
        case "GET system/member-group/{id}":
            return Found(Find("memberGroups", id));
        case "PUT system/member/{id}":
            if (Find("members", id) != null) return Error(409, 40900, "Member exists: " + id);
            var member = JsonNode.Parse(body);
            member["id"] = id;
            data["members"].AsArray().Add(member);
            return Ok(new JsonArray(member.DeepClone()));
        case "POST system/member/{id}":
            return UpdateMember(Find("members", id), JsonNode.Parse(body));
        case "DELETE system/member/{id}":
            var deleted = Find("members", id);
            if (deleted == null) return Found(null);
            data["members"].AsArray().Remove(deleted);
            return Ok(deleted);
        case "GET system/card":
            var validAt = string.IsNullOrEmpty(query["validAt"]) ? (DateTime?)null : Date(query["validAt"]);
            var door = Find("doors", query["door"]);
            return Ok(List("cards", c =>
                (string.IsNullOrEmpty(query["member"]) || Text(c, "cardHolder") == query["member"]) &&
                (validAt == null || (c["cancelled"]?.GetValue<bool>() != true && Date(Text(c, "startTime")) <= validAt && validAt <= Date(Text(c, "expireTime")))) &&
                (string.IsNullOrEmpty(query["door"]) || Operations(c).Any(o => Texts(o, "doors").Contains(query["door"].ToString()) || (door != null && Texts(o, "doorGroups").Contains(Text(door, "doorGroup")))))));
        case "GET system/card/{id}":
            return Found(Find("cards", id));
        case "POST system/card" when query["command"] == "encode":
            var card = JsonNode.Parse(body).AsObject();
            card["id"] ??= "C" + (data["cards"].AsArray().Count + 1);
            card["serialNumbers"] ??= new JsonArray(Convert.ToHexString(RandomNumberGenerator.GetBytes(4)));
            card["created"] = DateTime.Now.ToString("s");
            card["doorOperations"] ??= new JsonArray();
            data["cards"].AsArray().Add(card);
            Console.WriteLine($"Encoder {query["encoderId"]} encodes card {card["id"]} for {card["cardHolder"]}");
            CardChanged(card);
            return Ok(card);
        case "POST system/card/{id}":
            var existing = Find("cards", id);
            if (existing == null) return Found(null);
            foreach (var field in JsonNode.Parse(body).AsObject().ToList()) existing[field.Key] = field.Value?.DeepClone();
            existing["id"] = id;
            CardChanged(existing);
            return Ok(existing);
        case "POST system/callback":
            var setup = JsonNode.Parse(body)["resources"];
            var subscription = new Subscription(Guid.NewGuid().ToString("N"), setup["cards"] != null, setup["emiEvents"] != null,
                setup["events"]?["eventCode"]?.AsArray().Select(c => c.GetValue<int>()).ToList() ?? new List<int>());
            subscriptions[subscription.Id] = subscription;
            return Ok(new JsonObject { ["id"] = subscription.Id, ["resources"] = new JsonObject() });
        case "DELETE system/callback/{id}":
            return subscriptions.Remove(id) ? Ok(null) : Found(null);
    }

    return Error(404, 40400, "No such resource: " + method + " " + string.Join("/", path));
}

Result DoorCommand(JsonNode door, JsonNode command, string timeout)
{
    if (door == null) return Found(null);
    string action =
        command["open"] != null ? "unlocks for a moment" :
        command["emergencyOpen"] != null ? (command["emergencyOpen"].GetValue<bool>() ? "enters emergency open" : "leaves emergency open") :
        command["checkedOut"] != null ? "is checked out and locks" :
        command["standOpenTime"] != null ? "stands open until " + command["standOpenTime"] :
        command.AsObject().Count == 0 ? "stands open for its configured time" : null;
    if (action == null) return Error(400, 40000, "Unknown door command: " + command.ToJsonString());
    Console.WriteLine($"Lock {door["id"]} ({door["doorName"]}) {action} (timeout {timeout})");
    return Ok(null);
}

Result UpdateMember(JsonNode member, JsonNode update)
{
    if (member == null) return Found(null);
    if (update["cancelled"]?.GetValue<bool>() == true)
    {
        foreach (var card in List("cards", c => Text(c, "cardHolder") == Text(member, "id")))
        {
            card["cancelled"] = true;
            CardChanged(card);
        }
        Console.WriteLine($"Member {member["id"]} cancelled");
        return Ok(null);
    }

    foreach (var field in update.AsObject().ToList()) member[field.Key] = field.Value?.DeepClone();
    return Ok(new JsonArray(member.DeepClone()));
}

// Hands a card change to every subscription that asked for cards.
void CardChanged(JsonNode card)
{
    var expired = Date(Text(card, "expireTime")) < DateTime.Now;
    var change = new JsonObject
    {
        ["cardNameID"] = Text(card, "id"),
        ["status"] = card["cancelled"]?.GetValue<bool>() == true ? 0 : expired ? 4 : 1,
        ["serialNumber"] = Texts(card, "serialNumbers").FirstOrDefault(),
        ["startTime"] = Text(card, "startTime"),
        ["expireTime"] = Text(card, "expireTime"),
    };
    foreach (var subscription in subscriptions.Values.Where(s => s.Cards)) subscription.Add("cards", change);
}

string Command(string[] words)
{
    switch (words.FirstOrDefault())
    {
        case "event" when words.Length >= 3:
            var lockEvent = new JsonObject { ["doorID"] = words[1], ["eventCode"] = int.Parse(words[2]), ["eventTime"] = DateTime.Now.ToString("s"), ["registrationNumber"] = "LS1", ["cardNameID"] = words.ElementAtOrDefault(3) };
            var heard = subscriptions.Values.Where(s => s.EventCodes.Contains(int.Parse(words[2]))).ToList();
            heard.ForEach(s => s.Add("events", lockEvent));
            return $"Lock {words[1]} reports event {words[2]} to {heard.Count} subscriber(s)";
        case "emi" when words.Length >= 3:
            var emiEvent = new JsonObject { ["doorID"] = words[1], ["eventCode"] = int.Parse(words[2]), ["registrationNumber"] = "LS1" };
            var told = subscriptions.Values.Where(s => s.EmiEvents).ToList();
            told.ForEach(s => s.Add("emiEvents", emiEvent));
            return $"Lock {words[1]} reports EMI event {words[2]} to {told.Count} subscriber(s)";
        case "end-sessions":
            sessions.Clear();
            return "All sessions ended";
        case "clock" when words.Length >= 2:
            clockSkew = TimeSpan.FromMinutes(int.Parse(words[1]));
            return $"Server clock is {words[1]} minutes from this machine's";
        case "fault":
            var mended = faultyDoor;
            faultyDoor = words.ElementAtOrDefault(1);
            return faultyDoor == null ? $"Door {mended} answers again" : $"Door {faultyDoor} does not answer";
        default:
            return "Commands: event <door> <code> [card] | emi <door> <code> | end-sessions | clock <minutes> | fault [door]";
    }
}

// Waits a few seconds for something to hand over, then answers empty.
async Task<Result> WaitForCallback(string id)
{
    for (var wait = 0; wait < 30; wait++)
    {
        lock (gate)
        {
            if (!subscriptions.TryGetValue(id, out var subscription)) return Found(null);
            if (subscription.Pending.Count > 0)
            {
                var resources = new JsonObject();
                foreach (var kind in subscription.Pending) resources[kind.Key] = kind.Value;
                subscription.Pending.Clear();
                return Ok(new JsonObject { ["id"] = id, ["resources"] = resources });
            }
        }
        await Task.Delay(100);
    }
    return Ok(null);
}

IEnumerable<JsonNode> Operations(JsonNode card) => card["doorOperations"]?.AsArray() ?? new JsonArray();

JsonNode Find(string collection, string id) => id == null ? null : data[collection].AsArray().FirstOrDefault(n => Text(n, "id") == id);

List<JsonNode> List(string collection, Func<JsonNode, bool> filter) => data[collection].AsArray().Where(filter).ToList();

static string Text(JsonNode node, string name) => node?[name]?.ToString();

static List<string> Texts(JsonNode node, string name) => node?[name]?.AsArray().Select(n => n.ToString()).ToList() ?? new List<string>();

static DateTime Date(string text) =>
    DateTime.TryParseExact(text, new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMdd'T'HHmm" }, null, System.Globalization.DateTimeStyles.None, out var date) ? date
    : DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) ? date : DateTime.MinValue;

static Result Ok(object body) => new Result(200, body switch { null => null, JsonNode node => node.DeepClone(), _ => JsonSerializer.SerializeToNode(body) });

static Result Found(JsonNode node) => node == null ? Error(404, 40400, "Not found") : Ok(node);

static Result Error(int status, int code, string message) => new Result(status, new JsonObject { ["status"] = status, ["code"] = code, ["message"] = message, ["developerMessage"] = message });

static X509Certificate2 MakeCertificate()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}

record Result(int Status, JsonNode Body);

class Subscription(string id, bool cards, bool emiEvents, List<int> eventCodes)
{
    public string Id => id;
    public bool Cards => cards;
    public bool EmiEvents => emiEvents;
    public List<int> EventCodes => eventCodes;
    public Dictionary<string, JsonArray> Pending { get; } = new Dictionary<string, JsonArray>();

    public void Add(string kind, JsonNode item)
    {
        if (!Pending.TryGetValue(kind, out var items)) Pending[kind] = items = new JsonArray();
        items.Add(item.DeepClone());
    }
}
