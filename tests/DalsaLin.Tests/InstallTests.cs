/*
 * Checks the once-a-day install count, the install identifier it sends and the settings file that
 * stores both. Each test builds settings, either on a temporary file or with a null path, along
 * with a recording fake HTTP handler and an install counter. It then drives the counter and
 * inspects the recorded requests and the saved settings. The identifier comes from the product and
 * a machine string when that string has text. Otherwise it comes from a stored value, which is
 * replaced and saved when malformed. Settings are written on every property set and raise Changed
 * only after writing.
 */
using System.Net;
using System.Text.Json;
using DalsaLin.Direct;

namespace DalsaLin.Tests;

public class InstallTests
{
	/// <summary>
	/// Both carry a fourth part so the tests can show that only three parts reach the request body.
	/// </summary>
	static readonly Version App = new(1, 4, 2, 7), Windows = new(10, 0, 26100, 2605);

	/// <summary>
	/// A TimeProvider whose time the test sets by hand, so day boundaries are crossed without
	/// waiting.
	/// </summary>
	sealed class Clock(DateTimeOffset now) : TimeProvider
	{
		public DateTimeOffset Now = now;
		public override DateTimeOffset GetUtcNow() => Now;
	}

	[Fact]
	public async Task A_launch_is_counted_once_a_UTC_day_with_the_contract_body()
	{
		using var folder = new TempFolder();
		var settings = new DirectSettings(folder.File("direct.json"));
		var site = FakeHandler.Status(HttpStatusCode.Created);
		// 23:30 at UTC+2 is 21:30 UTC. The later steps reach 22:30 UTC, which is local midnight
		// but the same UTC day, and then 00:30 UTC on the next day, when the second send is due.
		var clock = new Clock(new DateTimeOffset(2026, 12, 16, 23, 30, 0, TimeSpan.FromHours(2)));
		var counter = new InstallCounter(site.Client(), settings, clock, machine: () => "Machine-A");

		Assert.True(await counter.SendIfDueAsync(App, Windows));
		// A second call on the same UTC day is not due and sends nothing.
		Assert.False(await counter.SendIfDueAsync(App, Windows));
		// Midnight where the clock is; the UTC day is still the same.
		clock.Now = clock.Now.AddHours(1);
		Assert.False(await counter.SendIfDueAsync(App, Windows));
		clock.Now = clock.Now.AddHours(2);
		Assert.True(await counter.SendIfDueAsync(App, Windows));

		// Two requests in all: the first call, and the one after the UTC day changed.
		Assert.Equal(2, site.Requests.Count);
		var (request, body) = site.Requests[0];
		Assert.Equal(InstallCounter.Address, request.RequestUri);
		Assert.Equal("application/json", request.Content!.Headers.ContentType!.MediaType);
		var json = JsonDocument.Parse(body).RootElement;
		Assert.Equal(InstallationId.From("code", "Machine-A"), json.GetProperty("install").GetString());
		Assert.Equal("code", json.GetProperty("product").GetString());
		Assert.Equal("windows", json.GetProperty("platform").GetString());
		Assert.Equal("1.4.2", json.GetProperty("version").GetString());
		Assert.Equal("10.0.26100", json.GetProperty("os").GetString());
		// A fresh instance reads the file, proving the sent day was written to disk as the UTC
		// date rather than the local one.
		Assert.Equal("2026-12-17", new DirectSettings(folder.File("direct.json")).LastSentDay);
	}

	[Fact]
	public async Task A_disabled_counter_sends_nothing()
	{
		var settings = new DirectSettings(null) { CountInstallation = false };
		var site = FakeHandler.Status(HttpStatusCode.Created);
		var counter = new InstallCounter(site.Client(), settings, machine: () => "m");

		// With counting switched off the counter is never due, so the send returns false before
		// any request.
		Assert.False(counter.IsDue());
		Assert.False(await counter.SendIfDueAsync(App, Windows));
		Assert.Empty(site.Requests);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task A_failed_send_is_not_tried_again_that_day_and_leaves_the_day_unsent(bool offline)
	{
		var settings = new DirectSettings(null);
		// Both a thrown network exception and a server error must be absorbed as failures rather
		// than rethrown.
		var site = new FakeHandler(_ => offline ? throw new HttpRequestException("down") : new HttpResponseMessage(HttpStatusCode.InternalServerError));
		var counter = new InstallCounter(site.Client(), settings, machine: () => "m");

		Assert.False(await counter.SendIfDueAsync(App, Windows));
		// The failed attempt still uses up the day: the counter is not due again, yet the day is
		// not recorded as sent.
		Assert.False(counter.IsDue());
		Assert.False(await counter.SendIfDueAsync(App, Windows));

		Assert.Single(site.Requests);
		Assert.Null(settings.LastSentDay);
	}

	[Fact]
	public async Task A_callers_cancellation_is_thrown()
	{
		using var cancel = new CancellationTokenSource();
		cancel.Cancel();
		var counter = new InstallCounter(FakeHandler.Status(HttpStatusCode.Created).Client(), new DirectSettings(null), machine: () => "m");
		// A token cancelled before the call surfaces as an exception instead of the false that
		// other failures give.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => counter.SendIfDueAsync(App, Windows, cancel.Token));
	}

	[Fact]
	public void The_machine_derived_install_wins_over_the_stored_one()
	{
		var settings = new DirectSettings(null) { Install = InstallCounter.NewInstall() };
		// Even with a freshly made value stored, a non-blank machine string decides the
		// identifier.
		Assert.Equal(InstallationId.From("code", "m"), InstallCounter.InstallFor(settings, () => "m"));
	}

	/// <summary>
	/// The bad values differ from the kept one only by being absent or empty, upper case, wrapped
	/// in braces, or having another first digit in the third or fourth group.
	/// </summary>
	[Theory]
	[InlineData(null)]
	[InlineData("")]
	[InlineData("6F9619FF-8B86-4011-B42D-00C04FC964FF")]
	[InlineData("6f9619ff-8b86-1011-b42d-00c04fc964ff")]
	[InlineData("6f9619ff-8b86-4011-c42d-00c04fc964ff")]
	[InlineData("{6f9619ff-8b86-4011-b42d-00c04fc964ff}")]
	public void Without_a_machine_fact_a_malformed_stored_install_is_replaced(string? stored)
	{
		var settings = new DirectSettings(null) { Install = stored };

		// A whitespace-only machine string counts as no machine fact.
		var install = InstallCounter.InstallFor(settings, () => "  ");

		Assert.True(InstallCounter.IsInstall(install));
		// The replacement is written back into the settings, and a later call with a null machine
		// string returns it unchanged.
		Assert.Equal(install, settings.Install);
		Assert.Equal(install, InstallCounter.InstallFor(settings, () => null));
	}

	[Fact]
	public void A_well_formed_stored_install_is_kept()
	{
		var settings = new DirectSettings(null) { Install = "6f9619ff-8b86-4011-b42d-00c04fc964ff" };
		Assert.Equal("6f9619ff-8b86-4011-b42d-00c04fc964ff", InstallCounter.InstallFor(settings, () => null));
	}

	[Fact]
	public void The_machine_derived_install_is_stable_across_case_and_padding_and_differs_by_product()
	{
		var id = InstallationId.From("code", "ABCD-1234");
		Assert.True(InstallCounter.IsInstall(id));
		// Derivation ignores letter case and surrounding whitespace, tabs included.
		Assert.Equal(id, InstallationId.From("code", "  abcd-1234\t"));
		Assert.NotEqual(id, InstallationId.From("other", "ABCD-1234"));
		// A blank machine string gives no identifier at all.
		Assert.Null(InstallationId.From("code", " "));
	}

	[Fact]
	public void Settings_survive_a_reload()
	{
		using var folder = new TempFolder();
		var path = folder.File("sub/direct.json");
		var draft = new ReviewDraft(3, "Ann", "Half written");
		var alert = new UpdateAlert("2.0.1", DateTimeOffset.UnixEpoch);
		// There is no explicit save: each property set in the initializer writes the file, and the
		// reload below shows the missing sub folder was created.
		new DirectSettings(path)
		{
			CountInstallation = false, CheckForUpdates = false, Install = "i", LastSentDay = "2026-12-16",
			AvailableUpdate = new StoredUpdate("2.0.1", "d", "n", Critical: true), AnnouncedUpdate = "2.0.1",
			CriticalUpdateAlert = alert, ReviewSent = true, Draft = draft,
		};

		var reloaded = new DirectSettings(path);

		Assert.False(reloaded.CountInstallation);
		Assert.False(reloaded.CheckForUpdates);
		Assert.Equal("i", reloaded.Install);
		Assert.Equal("2026-12-16", reloaded.LastSentDay);
		Assert.Equal(new StoredUpdate("2.0.1", "d", "n", Critical: true), reloaded.AvailableUpdate);
		Assert.Equal("2.0.1", reloaded.AnnouncedUpdate);
		Assert.Equal(alert, reloaded.CriticalUpdateAlert);
		Assert.True(reloaded.ReviewSent);
		Assert.Equal(draft, reloaded.Draft);
	}

	/// <summary>
	/// Truncated JSON, a JSON null and a wrongly typed value all fall back to the defaults, just as
	/// a missing file does.
	/// </summary>
	[Theory]
	[InlineData(null)]
	[InlineData("{\"count_installation\": ")]
	[InlineData("null")]
	[InlineData("{\"count_installation\": \"no\"}")]
	public void A_missing_malformed_or_null_file_gives_the_defaults(string? text)
	{
		using var folder = new TempFolder();
		var path = folder.File("direct.json");
		if (text is not null) File.WriteAllText(path, text);

		var settings = new DirectSettings(path);

		Assert.True(settings.CountInstallation);
		Assert.True(settings.CheckForUpdates);
		Assert.Null(settings.Install);
	}

	[Fact]
	public void Changed_is_raised_after_the_save()
	{
		using var folder = new TempFolder();
		var path = folder.File("direct.json");
		var settings = new DirectSettings(path);
		bool? saved = null;
		// The handler reads the file through a second instance, so it sees false only if the write
		// happened before the event.
		settings.Changed += () => saved = new DirectSettings(path).CheckForUpdates;

		settings.CheckForUpdates = false;

		Assert.False(saved);
	}
}
