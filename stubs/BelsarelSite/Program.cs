// A stand-in for the belsarel.com endpoints that DalsaLin.Direct calls, for runs on this machine:
// the update file and its installer, the install counter and the reviews. It is not the site:
// it keeps what it is sent in memory, signs with a key it makes at start, and listens on loopback only.
//
//   dotnet run --project stubs/BelsarelSite -- --urls http://127.0.0.1:5080 --release 2.0.0
//     [--critical] [--minimum-os 10.0.19041] [--installer FILE]
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalsaLin.Direct;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

string? Arg(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

var urls = Arg("--urls") ?? "http://127.0.0.1:5080";
if (urls.Split(';').Any(url => !new Uri(url).IsLoopback))
{
	Console.Error.WriteLine("The stand-in site listens on this machine only: give --urls http://127.0.0.1:PORT.");
	return 1;
}
var release = Arg("--release") ?? "";
if (UpdateManifest.ParseVersion(release) is null)
{
	Console.Error.WriteLine("Give the release it offers: --release VERSION, such as 2.0.0.");
	return 1;
}

// Without a file of its own, the installer is bytes made now: an MZ header and random content.
var installer = Arg("--installer") is { } file ? File.ReadAllBytes(file) : [(byte)'M', (byte)'Z', .. RandomNumberGenerator.GetBytes(64 * 1024)];
var privateKey = new byte[Ed25519.SecretKeySize];
Ed25519.GeneratePrivateKey(new SecureRandom(), privateKey);
var publicKey = new byte[Ed25519.PublicKeySize];
Ed25519.GeneratePublicKey(privateKey, 0, publicKey, 0);
var signature = new byte[Ed25519.SignatureSize];
Ed25519.Sign(privateKey, 0, installer, 0, installer.Length, signature, 0);

var installerName = $"DalsaLin-Setup-{release}.exe";
var manifest = new JsonObject
{
	["version"] = release,
	["critical"] = args.Contains("--critical"),
	["download"] = "https://belsarel.com/code/download",
	["notes"] = "https://belsarel.com/code/whats-new",
	["file"] = $"https://belsarel.com/updates/{installerName}",
	["length"] = installer.Length,
	["sha256"] = Convert.ToHexStringLower(SHA256.HashData(installer)),
	["ed_signature"] = Convert.ToBase64String(signature),
};
if (Arg("--minimum-os") is { } minimumOs) manifest["minimum_os"] = minimumOs;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = ["--urls", urls] });
builder.Logging.ClearProviders();
var site = builder.Build();

site.MapGet("/api/v1/updates/code-windows", () => Results.Text(manifest.ToJsonString(), "application/json"));
site.MapGet("/updates/code-windows.json", () => Results.Text(manifest.ToJsonString(), "application/json"));
site.MapGet("/updates/{name}", (string name) => name == installerName ? Results.Bytes(installer, "application/octet-stream") : Results.NotFound());

// One count per install and UTC day.
var counted = new HashSet<(string Install, string Day)>();
site.MapPost("/api/v1/installs", async (HttpRequest request) =>
{
	var body = await Body(request);
	if (body is null || !InstallCounter.IsInstall(Text(body, "install")) || Text(body, "product") != InstallCounter.Product
		|| Text(body, "platform") != InstallCounter.Platform || !IsThreeParts(Text(body, "version")) || !IsThreeParts(Text(body, "os")))
		return Results.BadRequest();
	var day = InstallCounter.Day(DateTimeOffset.UtcNow);
	lock (counted)
	{
		var added = counted.Add((Text(body, "install")!, day));
		Console.WriteLine($"installs: {Text(body, "install")} on {day}, version {Text(body, "version")}, os {Text(body, "os")}: "
			+ (added ? "counted" : "already counted") + $"; {counted.Count(c => c.Day == day)} today");
		return added ? Results.Created() : Results.Ok();
	}
});

// One review per install, checked against the limits the app's ReviewRules share with the site.
var reviews = new Dictionary<string, JsonObject>();
site.MapPost("/api/v1/reviews", async (HttpRequest request) =>
{
	var body = await Body(request);
	var install = body is null ? null : Text(body, "install");
	if (body is null || !InstallCounter.IsInstall(install) || Text(body, "product") is null)
		return Results.BadRequest();
	var rating = body["rating"]?.GetValueKind() == JsonValueKind.Number && body["rating"]!.AsValue().TryGetValue(out int stars) ? stars : 0;
	if (ReviewRules.Problem(new ReviewDraft(rating, Text(body, "name") ?? "", Text(body, "text") ?? "")) is { } problem)
		return Results.Json(new { field = problem.ToString().ToLowerInvariant() }, statusCode: 422);
	lock (reviews)
	{
		if (!reviews.TryAdd(install!, body))
			return Results.Conflict();
		Console.WriteLine($"reviews: {install} gave {rating} stars as \"{Text(body, "name")}\" ({Text(body, "language")}, version {Text(body, "version")}): {Text(body, "text")}");
		return Results.Created();
	}
});

Console.WriteLine($"Stand-in belsarel.com on {urls}, offering {release} ({installer.Length} bytes, {installerName})");
Console.WriteLine($"public key: {Convert.ToBase64String(publicKey)}");
site.Run();
return 0;

static async Task<JsonObject?> Body(HttpRequest request)
{
	try { return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
	catch (JsonException) { return null; }
}

static string? Text(JsonObject body, string name) => body[name]?.GetValueKind() == JsonValueKind.String ? body[name]!.GetValue<string>() : null;

static bool IsThreeParts(string? version) => version?.Split('.') is { Length: 3 } parts && parts.All(part => part.Length > 0 && part.All(char.IsAsciiDigit));
