using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaLin.Direct;

/// <summary>
/// Counts today's launch once, on the owner's behalf.
///
/// The day is decided here, in UTC, whatever the local clock says.
/// The day is marked as tried before the send: a send that fails is not retried again that day
/// by this run, so a server that is down does not take the launch with it.
/// </summary>
public sealed class InstallCounter
{
	/// <summary>Where the counter lives.</summary>
	public static readonly Uri Address = new("https://belsarel.com/api/v1/installs");

	/// <summary>This software, as the counter names it.</summary>
	public const string Product = "code";

	/// <summary>The operating-system family the version numbers belong to.</summary>
	public const string Platform = "windows";

	readonly HttpClient _http;
	readonly IInstallCountSettings _settings;
	readonly TimeProvider _time;
	readonly Uri _address;
	readonly Func<string?> _machine;

	/// <summary>A day that failed or was skipped, not to be tried again before tomorrow.</summary>
	string? _triedDay;

	/// <param name="time">Injected for tests; the system clock otherwise.</param>
	/// <param name="address">Injected for tests against a local server; the counter otherwise.</param>
	/// <param name="machine">
	/// Reads the machine fact the identifier is derived from; left out, the Windows machine
	/// identifier is read.
	/// </param>
	public InstallCounter(HttpClient http, IInstallCountSettings settings,
		TimeProvider? time = null, Uri? address = null, Func<string?>? machine = null)
	{
		_http = http;
		_settings = settings;
		_time = time ?? TimeProvider.System;
		_address = address ?? Address;
		_machine = machine ?? InstallationId.MachineId;
	}

	/// <summary>The UTC calendar day, in the form both this app and the site write.</summary>
	public static string Day(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

	/// <summary>A version with no fourth part, as the version check reads it.</summary>
	public static string ThreeParts(Version version)
		=> string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");

	/// <summary>The random identifier, newly made as a lowercase dashed GUID.</summary>
	public static string NewInstall() => Guid.NewGuid().ToString("D");

	/// <summary>
	/// Whether the text is a version-4 GUID with the standard variant, in exactly the lowercase
	/// dashed form <see cref="Guid"/> writes.
	/// </summary>
	public static bool IsInstall(string? text) => text is { Length: 36 }
		&& Guid.TryParseExact(text, "D", out Guid value) && value.ToString("D") == text
		&& text[14] == '4' && (text[19] is '8' or '9' or 'a' or 'b');

	/// <summary>
	/// Who this copy counts as: the machine-derived identifier when there is one, otherwise the
	/// random one, made and kept the first time it is asked for.
	/// </summary>
	public static string? InstallFor(IInstallCountSettings settings, Func<string?> machine)
	{
		// The machine-derived identifier wins. The stored random one is used only when there is no
		// machine fact.
		string? derived = InstallationId.From(Product, machine());
		if (derived is not null)
			return derived;

		// A stored value not in the exact lowercase version-4 form is replaced, so an edited file
		// cannot send a malformed identifier.
		if (!IsInstall(settings.Install))
			settings.Install = NewInstall();

		// The value is read back and checked again. If the settings did not keep a valid one, null
		// is returned and nothing is sent.
		string? install = settings.Install;
		return install is not null && IsInstall(install) ? install : null;
	}

	/// <summary>The body the site's <c>POST /api/v1/installs</c> takes, as its contract names it.</summary>
	public static string Body(string install, Version app, Version windows)
		=> new JsonObject
		{
			["install"] = install,
			["product"] = Product,
			["platform"] = Platform,
			["version"] = ThreeParts(app),
			["os"] = ThreeParts(windows)
		}.ToJsonString();

	/// <summary>Whether today's launch is still waiting to be counted.</summary>
	/// <returns>True when the counter is on, nothing has failed today and today is not already written down.</returns>
	public bool IsDue()
	{
		try
		{
			string today = Day(_time.GetUtcNow());
			// Any failure reading the clock or the settings counts as not due, so a launch never
			// fails here.
			return _settings.Enabled && _triedDay != today && _settings.LastSentDay != today;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>Sends today's launch, at most once per day.</summary>
	/// <param name="app">The app's version.</param>
	/// <param name="windows">The PC's version.</param>
	/// <returns>True when the day was counted by this send; false when nothing was due or the send failed.</returns>
	public async Task<bool> SendIfDueAsync(Version app, Version windows,
		CancellationToken cancel = default)
	{
		if (!IsDue())
			return false;

		string today = Day(_time.GetUtcNow());
		// Marked before anything below can return early or throw, so only one try is made today.
		// Only a success writes LastSentDay, which also survives a restart.
		_triedDay = today;

		try
		{
			string? install = InstallFor(_settings, _machine);
			if (install is null)
				return false;
			using HttpRequestMessage request = new(HttpMethod.Post, _address)
			{
				Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Body(install, app, windows)))
			};
			// ByteArrayContent carries no content type of its own.
			request.Content.Headers.ContentType = new("application/json");

			using HttpResponseMessage response = await _http
				.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
			// Only the status matters. With ResponseHeadersRead the body is never read.
			if (!response.IsSuccessStatusCode)
				return false;

			_settings.LastSentDay = today;
			return true;
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
		{
			// Reached for every failure except a cancellation the caller asked for, which is
			// rethrown. A timeout from HttpClient is caught here and returns false.
			return false;
		}
	}
}
