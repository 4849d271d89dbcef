using System;
using System.Threading.Tasks;

namespace DalsaLin.Direct;

/// <summary>
/// The review as the app keeps and sends it: the draft between sessions, and whether a review
/// has gone out from this install.
/// </summary>
public sealed class Reviewer
{
	readonly ReviewSender _sender;
	readonly IReviewSettings _settings;
	readonly string _product;
	readonly Func<string?> _machine;

	/// <param name="machine">Reads the machine fact the identifier is derived from, as the install counter does.</param>
	public Reviewer(ReviewSender sender, IReviewSettings settings, string product, Func<string?> machine)
	{
		_sender = sender;
		_settings = settings;
		_product = product;
		_machine = machine;
	}

	/// <summary>What was written and not sent, or null.</summary>
	public ReviewDraft? Draft => _settings.Draft;

	/// <summary>Keeps what was written for next time; a blank draft clears what was kept.</summary>
	public void Keep(ReviewDraft draft) => _settings.Draft = draft.IsEmpty ? null! : draft;

	/// <summary>
	/// Sends the review under the identifier the install count uses, so the site can keep one
	/// review per install. Once the site has it, the review counts as sent and the draft is cleared.
	/// </summary>
	public async Task<ReviewOutcome> SendAsync(ReviewDraft draft, Version app, Version windows, string language)
	{
		// The machine-derived identifier wins; otherwise the stored random one, replaced when it
		// is not in the exact form the counter sends.
		string? install = InstallationId.From(_product, _machine());
		if (install is null)
		{
			if (!InstallCounter.IsInstall(_settings.Install))
				_settings.Install = InstallCounter.NewInstall();
			install = _settings.Install;
		}

		ReviewOutcome outcome = await _sender.SendAsync(install, _product, draft, app, windows, language);
		if (outcome is ReviewOutcome.Sent or ReviewOutcome.AlreadySent)
		{
			_settings.ReviewSent = true;
			_settings.Draft = null!;
		}
		return outcome;
	}
}
