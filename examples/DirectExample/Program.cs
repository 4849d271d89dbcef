// A caller's use of DalsaLin.Direct against the stand-in site (stubs/BelsarelSite): check for an
// update, fetch and verify its installer, count this launch, and send a review.
//
//   dotnet run --project examples/DirectExample -- --site http://127.0.0.1:5080 --key BASE64
//     --settings /tmp/direct.json --current 1.0.0 [--windows 10.0.26100] [--rating 5 --name Ann --text "..."]
using DalsaLin.Direct;

string? Arg(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

// --site is the setting that points belsarel.com at this machine.
var site = new Uri(Arg("--site") ?? "http://127.0.0.1:5080");
var http = new HttpClient(new ToSite(site) { InnerHandler = new HttpClientHandler() }) { Timeout = TimeSpan.FromSeconds(20) };
var current = UpdateManifest.ParseVersion(Arg("--current") ?? "1.0.0") ?? new Version(1, 0);
var windows = UpdateManifest.ParseVersion(Arg("--windows") ?? "10.0.26100") ?? new Version(10, 0);
var settings = new DirectSettings(Arg("--settings") ?? Path.Combine(Path.GetTempPath(), "DalsaLin Example", "direct.json"));

var check = await new UpdateChecker(http).CheckAsync(current, windows);
Console.WriteLine($"update check from {current}: {check.Status}"
	+ (check.Update is { } update ? $" {update.Version}{(update.Critical ? " (critical)" : "")}, notes {update.Notes}" : ""));
if (check.Update?.Installer is { } installer)
{
	// The site's key stands in for BelsaRel's; UpdateSignature.PublicKey stays the library's own.
	var key = Arg("--key") is { } text ? Convert.FromBase64String(text) : null;
	try
	{
		var path = await new UpdateDownloader(http, key!).DownloadAsync(installer, Path.Combine(Path.GetTempPath(), "DalsaLin Example"));
		Console.WriteLine($"installer verified: {path}, {new FileInfo(path).Length} bytes");
	}
	catch (Exception e) when (e is InvalidDataException or HttpRequestException)
	{
		Console.WriteLine($"installer refused: {e.Message}");
	}
}

var counted = await new InstallCounter(http, settings).SendIfDueAsync(current, windows);
Console.WriteLine(counted ? $"launch counted for {settings.LastSentDay}" : $"launch not counted (on: {settings.CountInstallation}, last day sent: {settings.LastSentDay ?? "none"})");

if (int.TryParse(Arg("--rating"), out var rating))
{
	var reviewer = new Reviewer(new ReviewSender(http), settings, InstallCounter.Product, InstallationId.MachineId);
	var outcome = await reviewer.SendAsync(new ReviewDraft(rating, Arg("--name") ?? "", Arg("--text") ?? ""), current, windows, "en");
	Console.WriteLine($"review: {outcome}");
}

/// <summary>Sends what the library addresses to https://belsarel.com to the stand-in site instead.</summary>
sealed class ToSite(Uri site) : DelegatingHandler
{
	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
	{
		if (request.RequestUri is { Host: "belsarel.com" } address)
			request.RequestUri = new Uri(site, address.PathAndQuery);
		return base.SendAsync(request, cancel);
	}
}
