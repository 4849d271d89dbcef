/*
 * Checks the update path from the check to an installer on disk. UpdateChecker asks the server
 * address first and falls back to the published manifest. UpdateManifest.Read turns either answer
 * into a status and an update, dropping the installer description when any part of it is unusable.
 * UpdateDownloader fetches that installer and checks its length, SHA-256 and Ed25519 signature
 * against a public key before leaving it in the folder. UpdateAnnouncement decides when an offered
 * version is shown again.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DalsaLin.Direct;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace DalsaLin.Tests;

public class UpdateTests
{
	static readonly Version Current = new(1, 0, 0, 0), Windows = new(10, 0, 26100, 0);

	/// <summary>An installer, a key pair made here, and the update file that describes the installer.</summary>
	sealed class Release
	{
		/// <summary>
		/// Two fixed leading bytes then 4096 random ones, so each release has its own hash and
		/// signature; the length is 4098.
		/// </summary>
		public byte[] Installer = [(byte)'M', (byte)'Z', .. RandomNumberGenerator.GetBytes(4096)];
		public byte[] PublicKey = new byte[Ed25519.PublicKeySize];
		public byte[] Signature = new byte[Ed25519.SignatureSize];

		public Release()
		{
			var privateKey = new byte[Ed25519.SecretKeySize];
			// BouncyCastle's Ed25519 works on raw byte arrays: a secret key, the public key
			// derived from it, and a detached signature over the whole installer.
			Ed25519.GeneratePrivateKey(new SecureRandom(), privateKey);
			Ed25519.GeneratePublicKey(privateKey, 0, PublicKey, 0);
			Ed25519.Sign(privateKey, 0, Installer, 0, Installer.Length, Signature, 0);
		}

		/// <summary>
		/// Carries the length, an upper-case hex SHA-256 and a base64 signature, the facts the
		/// downloader checks.
		/// </summary>
		public JsonObject Manifest(string version = "2.0.0") => new()
		{
			["version"] = version,
			["download"] = "https://belsarel.com/code/download?v=2",
			["notes"] = "https://www.belsarel.com/code/whats-new",
			["file"] = "https://belsarel.com/updates/DalsaLin-Setup-2.0.0.exe",
			["length"] = Installer.Length,
			["sha256"] = Convert.ToHexString(SHA256.HashData(Installer)),
			["ed_signature"] = Convert.ToBase64String(Signature),
		};

		/// <summary>
		/// Takes the parsed installer description and swaps only its file address, so download
		/// tests can vary the saved name.
		/// </summary>
		public UpdateInstaller Described(string file = "https://belsarel.com/updates/DalsaLin-Setup-2.0.0.exe")
			=> UpdateManifest.Read(Manifest().ToJsonString(), Current, Windows).Update!.Installer! with { File = new Uri(file) };
	}

	[Fact]
	public async Task The_server_answer_is_used_and_the_published_file_is_not_asked()
	{
		var release = new Release();
		var site = FakeHandler.Status(HttpStatusCode.OK, release.Manifest().ToJsonString());

		var check = await new UpdateChecker(site.Client()).CheckAsync(Current, Windows);

		Assert.Equal(UpdateStatus.Available, check.Status);
		Assert.Equal(new Version(2, 0, 0, 0), check.Update!.Version);
		Assert.Equal(new Uri("https://belsarel.com/code/download?v=2"), check.Update.Download);
		Assert.Equal(release.Installer.Length, check.Update.Installer!.Length);
		// Exactly one request, to the server address: a good answer ends the search.
		Assert.Equal(UpdateManifest.ServerAddress, Assert.Single(site.Requests).Request.RequestUri);
	}

	[Theory]
	[InlineData("offline")]
	[InlineData("500")]
	[InlineData("broken")]
	public async Task Offline_or_failed_from_the_server_falls_to_the_published_file(string server)
	{
		var published = new Release().Manifest("3.1").ToJsonString();
		// The published manifest always answers; the server address fails in the way the case
		// names.
		var site = new FakeHandler(request => request.RequestUri == UpdateManifest.Address
			? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(published) }
			: server switch
			{
				"offline" => throw new HttpRequestException("no route"),
				"500" => new HttpResponseMessage(HttpStatusCode.InternalServerError),
				_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"version\":") },
			});

		var check = await new UpdateChecker(site.Client()).CheckAsync(Current, Windows);

		Assert.Equal(new Version(3, 1, 0, 0), check.Update!.Version);
		// One failed server request plus the published one, and "3.1" comes back as 3.1.0.0.
		Assert.Equal(2, site.Requests.Count);
	}

	[Fact]
	public async Task A_users_cancellation_is_thrown_and_nothing_more_is_asked()
	{
		var site = FakeHandler.Status(HttpStatusCode.OK, "{}");
		using var cancel = new CancellationTokenSource();
		cancel.Cancel();

		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new UpdateChecker(site.Client()).CheckAsync(Current, Windows, cancel.Token));
		// A token already cancelled stops the check before the first request.
		Assert.Empty(site.Requests);
	}

	/// <summary>
	/// Missing parts become zero and surrounding spaces are trimmed. More than four parts, an empty
	/// part or a sign are refused.
	/// </summary>
	[Theory]
	[InlineData("1.2.3", "1.2.3.0")]
	[InlineData(" 2.0 ", "2.0.0.0")]
	[InlineData("1.2.3.4.5", null)]
	[InlineData("1..2", null)]
	[InlineData("2.", null)]
	[InlineData("+1", null)]
	[InlineData("", null)]
	public void Versions_are_one_to_four_plain_numbers(string text, string? expected)
		=> Assert.Equal(expected, UpdateManifest.ParseVersion(text)?.ToString());

	[Theory]
	[InlineData("2.0", null, "Available")]
	[InlineData("1.0", null, "UpToDate")]
	[InlineData("1.0.0.1", null, "Available")]
	[InlineData("2.0", "10.0.26100", "Available")]
	[InlineData("2.0", "10.0.26200", "UpToDate")]
	[InlineData("two", null, "Failed")]
	public void A_version_is_offered_when_newer_and_this_Windows_is_enough(string version, string? minimumOs, string status)
	{
		var manifest = new Release().Manifest(version);
		if (minimumOs is not null) manifest["minimum_os"] = minimumOs;
		Assert.Equal(status, UpdateManifest.Read(manifest.ToJsonString(), Current, Windows).Status.ToString());
	}

	/// <summary>
	/// A JSON string "true" and the number 1 are not the boolean true and give a non-critical
	/// update, as does a missing flag.
	/// </summary>
	[Theory]
	[InlineData("true", true)]
	[InlineData("\"true\"", false)]
	[InlineData("1", false)]
	[InlineData(null, false)]
	public void Only_a_JSON_true_is_critical(string? flag, bool critical)
	{
		var manifest = new Release().Manifest();
		if (flag is not null) manifest["critical"] = JsonNode.Parse(flag);
		Assert.Equal(critical, UpdateManifest.Read(manifest.ToJsonString(), Current, Windows).Update!.Critical);
	}

	/// <summary>
	/// Kept links must be HTTPS on the site's own host or a subdomain of it. A host that merely
	/// ends in the same letters, plain HTTP, or a relative path all fall back to the defaults.
	/// </summary>
	[Theory]
	[InlineData("https://belsarel.com/code/download?v=2", true)]
	[InlineData("https://get.belsarel.com/code", true)]
	[InlineData("https://notbelsarel.com/code", false)]
	[InlineData("http://belsarel.com/code", false)]
	[InlineData("/code/download", false)]
	public void Links_outside_https_belsarel_com_fall_back(string link, bool kept)
	{
		var manifest = new Release().Manifest();
		manifest["download"] = link;
		manifest["notes"] = link;
		var update = UpdateManifest.Read(manifest.ToJsonString(), Current, Windows).Update!;
		Assert.Equal(kept ? new Uri(link) : UpdateManifest.DefaultDownload, update.Download);
		Assert.Equal(kept ? new Uri(link) : UpdateManifest.DefaultNotes, update.Notes);
	}

	/// <summary>
	/// Each row spoils one fact: a file on another host, a length given as a string or as zero, a
	/// hash of the wrong size, a signature that is not base64 or is too short, or no signature.
	/// Only the installer description is dropped; the version is still offered.
	/// </summary>
	[Theory]
	[InlineData("file", "\"https://example.com/DalsaLin-Setup.exe\"")]
	[InlineData("length", "\"4098\"")]
	[InlineData("length", "0")]
	[InlineData("sha256", "\"abc\"")]
	[InlineData("ed_signature", "\"not base64!\"")]
	[InlineData("ed_signature", "\"AAAA\"")]
	[InlineData("ed_signature", null)]
	public void An_incompletely_described_installer_is_null_and_the_update_still_offered(string field, string? value)
	{
		var manifest = new Release().Manifest();
		manifest[field] = value is null ? null : JsonNode.Parse(value);
		var check = UpdateManifest.Read(manifest.ToJsonString(), Current, Windows);
		Assert.Equal(UpdateStatus.Available, check.Status);
		Assert.Null(check.Update!.Installer);
	}

	/// <summary>
	/// Truncated JSON, an array instead of an object, and a version given as a number all fail.
	/// </summary>
	[Theory]
	[InlineData("{\"version\": ")]
	[InlineData("[\"2.0\"]")]
	[InlineData("{\"version\": 2}")]
	public void A_broken_or_versionless_file_is_failed(string json)
		=> Assert.Equal(UpdateStatus.Failed, UpdateManifest.Read(json, Current, Windows).Status);

	/// <summary>
	/// A file address whose last segment is not an .exe name is saved under a default setup name.
	/// </summary>
	[Theory]
	[InlineData("https://belsarel.com/updates/DalsaLin-Setup-2.0.0.exe", "DalsaLin-Setup-2.0.0.exe")]
	[InlineData("https://belsarel.com/updates/latest", "DalsaLin-Setup.exe")]
	public async Task A_signed_installer_lands_in_the_folder(string file, string name)
	{
		var release = new Release();
		using var folder = new TempFolder();
		var progress = new List<double>();

		// Progress is reported synchronously, so the final 1.0 is already in the list when the
		// download returns.
		var path = await new UpdateDownloader(FakeHandler.Installer(release.Installer).Client(), release.PublicKey)
			.DownloadAsync(release.Described(file), folder.Path, new SyncProgress(progress.Add));

		Assert.Equal(Path.Combine(folder.Path, name), path);
		Assert.Equal(release.Installer, File.ReadAllBytes(path));
		Assert.Equal(1.0, progress[^1]);
	}

	[Theory]
	[InlineData("content-length")]
	[InlineData("short")]
	[InlineData("long")]
	[InlineData("hash")]
	[InlineData("signature")]
	[InlineData("key")]
	[InlineData("404")]
	public async Task A_wrong_installer_throws_and_writes_nothing(string fault)
	{
		var release = new Release();
		var installer = release.Described();
		byte[] body = release.Installer;
		long? length = null;
		switch (fault)
		{
			// The Content-Length header truthfully announces a body one byte longer than
			// described, so the mismatch shows from the header. The "long" case sends the same
			// body without the header.
			case "content-length": body = [.. body, 0]; length = body.Length; break;
			case "short": body = body[..^1]; break;
			case "long": body = [.. body, 0]; break;
			// Sixty-four zeros form a well-formed hash that cannot match.
			case "hash": installer = installer with { Sha256 = new string('0', 64) }; break;
			case "signature": installer = installer with { Signature = new byte[Ed25519.SignatureSize] }; break;
			// A key from another release checks a correct signature against the wrong public key.
			case "key": release.PublicKey = new Release().PublicKey; break;
		}
		var site = fault == "404" ? FakeHandler.Status(HttpStatusCode.NotFound) : FakeHandler.Installer(body, length);
		using var folder = new TempFolder();
		var target = Path.Combine(folder.Path, "update");

		await Assert.ThrowsAnyAsync<Exception>(() => new UpdateDownloader(site.Client(), release.PublicKey).DownloadAsync(installer, target));

		// Every failure leaves the target folder absent, so no partial installer stays behind.
		Assert.False(Directory.Exists(target));
	}

	/// <summary>
	/// A version never announced is announced, and so is one newer than the last announced. A
	/// non-critical version already announced stays quiet. A critical one alerted an hour ago
	/// announces again only when the boolean before the time is true.
	/// </summary>
	[Theory]
	[InlineData("2.0.1", false, null, false, "announce")]
	[InlineData("2.0.1", false, "2.0.1", true, "quiet")]
	[InlineData("2.0.1", true, "2.0.1", true, "announce")]
	[InlineData("2.0.1", true, "2.0.1", false, "quiet")]
	[InlineData("2.0.2", true, "2.0.1", false, "announce")]
	[InlineData("2.0.1", true, null, false, "announce")]
	public void Updates_are_announced_once_and_critical_ones_again(string version, bool critical, string? alerted, bool first, string expected)
	{
		var now = DateTimeOffset.UtcNow;
		(string, DateTimeOffset)? alert = alerted is null ? null : (alerted, now.AddHours(-1));
		// The same string serves as the last announced version and, paired with a time an hour
		// back, as the last critical alert.
		Assert.Equal(expected == "announce", UpdateAnnouncement.ShouldAnnounce(version, critical, alerted!, alert, first, now));
	}

	[Fact]
	public void A_critical_update_is_announced_again_after_the_reminder()
	{
		var now = DateTimeOffset.UtcNow;
		// The boundary is inclusive: one minute short of CriticalReminder stays quiet, while
		// exactly CriticalReminder announces again.
		Assert.False(UpdateAnnouncement.ShouldAnnounce("2.0.1", true, "2.0.1", ("2.0.1", now - UpdateAnnouncement.CriticalReminder + TimeSpan.FromMinutes(1)), false, now));
		Assert.True(UpdateAnnouncement.ShouldAnnounce("2.0.1", true, "2.0.1", ("2.0.1", now - UpdateAnnouncement.CriticalReminder), false, now));
	}

	/// <summary>Reports at once, on the calling thread, unlike <see cref="Progress{T}"/>.</summary>
	sealed class SyncProgress(Action<double> report) : IProgress<double>
	{
		public void Report(double value) => report(value);
	}
}
