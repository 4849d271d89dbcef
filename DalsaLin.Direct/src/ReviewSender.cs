using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaLin.Direct;

/// <summary>How the site answered a review.</summary>
public abstract record ReviewOutcome
{
	/// <summary>The site took the review.</summary>
	public sealed record Sent : ReviewOutcome;

	/// <summary>This install has reviewed before; the site keeps one review per install.</summary>
	public sealed record AlreadySent : ReviewOutcome;

	/// <summary>The site refused one field. <paramref name="Field"/> is its name as the site wrote it, for a field the app does not know.</summary>
	public sealed record Invalid(ReviewField Part, string Field) : ReviewOutcome;

	/// <summary>The site could not be reached or did not answer as its contract says.</summary>
	public sealed record TryLater : ReviewOutcome;
}

/// <summary>
/// Sends the owner's review to the site, in the manner of <see cref="InstallCounter"/>: the same
/// identifier, versions in three parts, and every failure but a cancellation the caller asked for
/// turned into an answer.
/// </summary>
public sealed class ReviewSender
{
	/// <summary>Where the reviews go.</summary>
	public static readonly Uri Address = new("https://belsarel.com/api/v1/reviews");

	readonly HttpClient _http;
	readonly Uri _address;

	/// <param name="address">Injected for tests against a local server; the site otherwise.</param>
	public ReviewSender(HttpClient http, Uri? address = null)
	{
		_http = http;
		_address = address ?? Address;
	}

	/// <summary>A client of its own that gives up after 20 seconds, like the app's other requests.</summary>
	public static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(20) };

	/// <summary>The body the site's <c>POST /api/v1/reviews</c> takes, with name and text as the site counts them.</summary>
	public static string Body(string install, string product, ReviewDraft draft, Version app, Version windows, string language)
		=> new JsonObject
		{
			["install"] = install,
			["product"] = product,
			["rating"] = draft.Rating,
			["name"] = ReviewRules.CleanName(draft.Name),
			["text"] = ReviewRules.CleanText(draft.Text),
			["version"] = InstallCounter.ThreeParts(app),
			["os"] = InstallCounter.ThreeParts(windows),
			["language"] = language
		}.ToJsonString();

	/// <summary>Sends the review and tells how the site took it.</summary>
	public async Task<ReviewOutcome> SendAsync(string install, string product, ReviewDraft draft,
		Version app, Version windows, string language, CancellationToken cancel = default)
	{
		try
		{
			using HttpRequestMessage request = new(HttpMethod.Post, _address)
			{
				Content = new StringContent(Body(install, product, draft, app, windows, language), Encoding.UTF8, "application/json")
			};
			using HttpResponseMessage response = await _http.SendAsync(request, cancel);
			if (response.IsSuccessStatusCode)
				return new ReviewOutcome.Sent();
			if (response.StatusCode == HttpStatusCode.Conflict)
				return new ReviewOutcome.AlreadySent();
			// 422 names the refused field in its body; one without a field name is no answer the
			// contract knows.
			if (response.StatusCode == HttpStatusCode.UnprocessableEntity
				&& JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel)) is JsonObject body
				&& body["field"]?.GetValueKind() == JsonValueKind.String)
			{
				string field = body["field"]!.GetValue<string>();
				return new ReviewOutcome.Invalid(field switch
				{
					"rating" => ReviewField.Rating,
					"name" => ReviewField.Name,
					"text" => ReviewField.Text,
					_ => ReviewField.Other
				}, field);
			}
			return new ReviewOutcome.TryLater();
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !cancel.IsCancellationRequested)
		{
			// A network failure, a timeout from HttpClient or a body that is not JSON: the owner
			// may try again later. A cancellation the caller asked for is rethrown.
			return new ReviewOutcome.TryLater();
		}
	}
}
