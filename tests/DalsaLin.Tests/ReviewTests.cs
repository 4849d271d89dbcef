/*
 * Checks sending a review: the rules a draft must meet, how the draft is normalised into the
 * request body, and how the site's status codes map to outcomes. A Reviewer keeps a draft in the
 * settings and sends it through a ReviewSender under the install identifier. Once the site holds
 * the review, the Reviewer marks it sent and drops the draft. Refused or failed sends keep the
 * draft for another try. A network failure becomes TryLater, while a caller's cancellation is
 * thrown.
 */
using System.Net;
using System.Text.Json;
using DalsaLin.Direct;

namespace DalsaLin.Tests;

public class ReviewTests
{
	/// <summary>
	/// The padded name with a tab inside and the CRLF text exercise the normalisation checked in
	/// the body below.
	/// </summary>
	static readonly ReviewDraft Good = new(4, "  Jo \t Ann ", "Works well on my PC.\r\nThank you!");

	[Fact]
	public async Task A_review_is_sent_under_the_install_and_then_counts_as_sent()
	{
		using var folder = new TempFolder();
		var settings = new DirectSettings(folder.File("direct.json"));
		var site = FakeHandler.Status(HttpStatusCode.Created);
		var reviewer = new Reviewer(new ReviewSender(site.Client()), settings, "code", () => "MACHINE-1");
		reviewer.Keep(Good);

		// Only three version parts are sent, as in the install count.
		var outcome = await reviewer.SendAsync(Good, new Version(1, 2, 3, 4), new Version(10, 0, 26100, 2605), "de");

		Assert.IsType<ReviewOutcome.Sent>(outcome);
		var (request, body) = Assert.Single(site.Requests);
		Assert.Equal(ReviewSender.Address, request.RequestUri);
		var json = JsonDocument.Parse(body).RootElement;
		Assert.Equal(InstallationId.From("code", "MACHINE-1"), json.GetProperty("install").GetString());
		Assert.Equal("code", json.GetProperty("product").GetString());
		Assert.Equal(4, json.GetProperty("rating").GetInt32());
		// The name is trimmed, and its inner run of spaces and tab collapses to one space.
		Assert.Equal("Jo Ann", json.GetProperty("name").GetString());
		// CRLF becomes a plain line feed.
		Assert.Equal("Works well on my PC.\nThank you!", json.GetProperty("text").GetString());
		Assert.Equal("1.2.3", json.GetProperty("version").GetString());
		Assert.Equal("10.0.26100", json.GetProperty("os").GetString());
		Assert.Equal("de", json.GetProperty("language").GetString());
		var reloaded = new DirectSettings(folder.File("direct.json"));
		Assert.True(reloaded.ReviewSent);
		Assert.Null(reloaded.Draft);
	}

	/// <summary>
	/// 409 means the site already holds a review from this install, so it counts as sent. A 422
	/// names the bad field, mapped to Name or Other. A 422 without readable JSON and a 500 are both
	/// TryLater.
	/// </summary>
	[Theory]
	[InlineData(409, "", "AlreadySent { }", true)]
	[InlineData(422, """{"field": "name"}""", "Invalid { Part = Name, Field = name }", false)]
	[InlineData(422, """{"field": "email"}""", "Invalid { Part = Other, Field = email }", false)]
	[InlineData(422, "not json", "TryLater { }", false)]
	[InlineData(500, "", "TryLater { }", false)]
	public async Task The_sites_answers_map_to_outcomes(int status, string body, string expected, bool sent)
	{
		var settings = new DirectSettings(null);
		var reviewer = new Reviewer(new ReviewSender(FakeHandler.Status((HttpStatusCode)status, body).Client()), settings, "code", () => null);
		reviewer.Keep(Good);

		var outcome = await reviewer.SendAsync(Good, new Version(1, 0), new Version(10, 0), "en");

		Assert.Equal(expected, outcome.ToString());
		Assert.Equal(sent, settings.ReviewSent);
		// The draft survives every outcome except a sent one.
		Assert.Equal(sent ? null : Good, reviewer.Draft);
	}

	[Fact]
	public async Task Without_a_machine_fact_the_stored_install_is_made_and_kept()
	{
		// A stored value that is not a GUID, with no machine string, is replaced, and the
		// replacement is both saved and sent.
		var settings = new DirectSettings(null) { Install = "not-a-guid" };
		var site = FakeHandler.Status(HttpStatusCode.Created);
		var reviewer = new Reviewer(new ReviewSender(site.Client()), settings, "code", () => null);

		await reviewer.SendAsync(Good, new Version(1, 0), new Version(10, 0), "en");

		Assert.True(InstallCounter.IsInstall(settings.Install));
		Assert.Equal(settings.Install, JsonDocument.Parse(site.Requests[0].Body).RootElement.GetProperty("install").GetString());
	}

	[Fact]
	public async Task A_failed_network_is_try_later_and_a_callers_cancellation_is_thrown()
	{
		var down = new ReviewSender(new FakeHandler(_ => throw new HttpRequestException("down")).Client());
		// A network exception comes back as an outcome, not as an exception.
		Assert.IsType<ReviewOutcome.TryLater>(await down.SendAsync("i", "code", Good, new Version(1, 0), new Version(10, 0), "en"));

		using var cancel = new CancellationTokenSource();
		cancel.Cancel();
		var site = new ReviewSender(FakeHandler.Status(HttpStatusCode.Created).Client());
		await Assert.ThrowsAnyAsync<OperationCanceledException>(
			() => site.SendAsync("i", "code", Good, new Version(1, 0), new Version(10, 0), "en", cancel.Token));
	}

	[Fact]
	public void Keeping_an_empty_draft_clears_the_kept_one()
	{
		var settings = new DirectSettings(null);
		var reviewer = new Reviewer(new ReviewSender(new HttpClient()), settings, "code", () => null);
		reviewer.Keep(Good);
		Assert.Equal(Good, reviewer.Draft);

		// A zero rating with whitespace-only name and text counts as empty.
		reviewer.Keep(new ReviewDraft(0, " ", "\n"));

		Assert.Null(reviewer.Draft);
	}
	/// <summary>
	/// Rating must be 1 to 5. A one-character name is too short once trimmed, and control
	/// characters are refused. Text needs 20 characters, with a trailing line break not counted and
	/// CRLF counted as one. Fields are checked rating, name, text, so the first row names Rating
	/// although all three are wrong. Example: "nineteen\r\ncharacters" is 20 characters as written
	/// but 19 with CRLF as one, so it fails until "!" is added.
	/// </summary>
	[Theory]
	[InlineData(0, "A", "short", "Rating")]
	[InlineData(6, "Ann", "long enough to be a review", "Rating")]
	[InlineData(5, "A", "short", "Name")]
	[InlineData(5, " A ", "long enough to be a review", "Name")]
	[InlineData(5, "Ann\u0001", "long enough to be a review", "Name")]
	[InlineData(5, "Jo \t Ann", "long enough to be a review", null)]
	[InlineData(5, "Ann", "short", "Text")]
	[InlineData(5, "Ann", "nineteen characters\r\n", "Text")]
	[InlineData(5, "Ann", "nineteen\r\ncharacters", "Text")]
	[InlineData(5, "Ann", "nineteen\r\ncharacters!", null)]
	public void The_first_wrong_field_from_the_top_is_named(int rating, string name, string text, string? field)
		=> Assert.Equal(field, ReviewRules.Problem(new ReviewDraft(rating, name, text))?.ToString());

	/// <summary>
	/// The limits are 60 for the name and 800 for the text, counted per character as written. An
	/// emoji made of two UTF-16 units counts once, so 60 emoji make a valid name although its
	/// string length is 120.
	/// </summary>
	[Theory]
	[InlineData("name", "x", 60, true)]
	[InlineData("name", "x", 61, false)]
	[InlineData("name", "\U0001F600", 60, true)]
	[InlineData("name", "\U0001F600", 61, false)]
	[InlineData("text", "x", 800, true)]
	[InlineData("text", "x", 801, false)]
	[InlineData("text", "\U0001F600", 800, true)]
	public void Name_and_text_are_counted_as_the_site_counts_them(string part, string unit, int count, bool valid)
	{
		var written = string.Concat(Enumerable.Repeat(unit, count));
		var draft = part == "name" ? new ReviewDraft(5, written, "long enough to be a review") : new ReviewDraft(5, "Ann", written);
		Assert.Equal(valid, ReviewRules.Problem(draft) is null);
	}
}
