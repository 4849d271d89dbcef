using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace DalsaLin.Direct;

/// <summary>
/// What the owner has written so far, so closing Settings does not lose a half-written note.
/// </summary>
public sealed record ReviewDraft(int Rating, string Name, string Text)
{
	/// <summary>The blank draft.</summary>
	public static readonly ReviewDraft Empty = new(0, "", "");

	/// <summary>True when 
	/// the owner has not written anything yet.</summary>
	[JsonIgnore]
	public bool IsEmpty => Rating == 0 && string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Text);
}

/// <summary>
/// What the site will accept, so Settings can say it before the owner presses Send.
/// The limits match the site's validation. Raise these together with the site's if it ever changes.
/// </summary>
public static class ReviewRules
{
	/// <summary>The shortest name the site keeps, after its spaces are collapsed.</summary>
	public const int NameMin = 2;

	/// <summary>The longest name the site keeps.</summary>
	public const int NameMax = 60;

	/// <summary>The shortest note the site keeps.</summary>
	public const int TextMin = 20;

	/// <summary>The longest note the site keeps.</summary>
	public const int TextMax = 800;

	/// <summary>The name as the site will count it, with its spaces collapsed to one.</summary>
	public static string CleanName(string? name)
		=> string.Join(' ', (name ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

	/// <summary>The note as the site will count it, with each pressed Enter kept as one.</summary>
	public static string CleanText(string? text)
		=> (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

	/// <summary>Characters, in the sense the site counts them with, so a character outside the Basic Multilingual Plane is one.</summary>
	public static int Length(string text)
		=> text.EnumerateRunes().Count();

	/// <summary>
	/// Whether every character is one the site counts as printable: a letter, digit, mark,
	/// punctuation, symbol or a plain space. Other whitespace, separators, control, format,
	/// surrogate, private-use and unassigned characters are the ones the site rejects.
	/// </summary>
	public static bool IsPrintable(string name)
	{
		// Runes make a surrogate pair, such as an emoji, one character judged by its own category.
		foreach (Rune rune in name.EnumerateRunes())
		{
			// A plain space is the only whitespace let through. Its category, SpaceSeparator,
			// would otherwise fail below.
			if (rune.Value == 32)
				continue;

			switch (Rune.GetUnicodeCategory(rune))
			{
				case UnicodeCategory.LowercaseLetter:
				case UnicodeCategory.UppercaseLetter:
				case UnicodeCategory.TitlecaseLetter:
				case UnicodeCategory.ModifierLetter:
				case UnicodeCategory.OtherLetter:
				case UnicodeCategory.DecimalDigitNumber:
				case UnicodeCategory.LetterNumber:
				case UnicodeCategory.OtherNumber:
				case UnicodeCategory.NonSpacingMark:
				case UnicodeCategory.SpacingCombiningMark:
				case UnicodeCategory.EnclosingMark:
				case UnicodeCategory.ConnectorPunctuation:
				case UnicodeCategory.DashPunctuation:
				case UnicodeCategory.OpenPunctuation:
				case UnicodeCategory.ClosePunctuation:
				case UnicodeCategory.InitialQuotePunctuation:
				case UnicodeCategory.FinalQuotePunctuation:
				case UnicodeCategory.OtherPunctuation:
				case UnicodeCategory.MathSymbol:
				case UnicodeCategory.CurrencySymbol:
				case UnicodeCategory.ModifierSymbol:
				case UnicodeCategory.OtherSymbol:
					continue;
				// Tabs, line breaks, other separators, control, format, surrogate, private-use and
				// unassigned characters all land here.
				default:
					return false;
			}
		}

		// An empty name passes here. The length check in IsNameValid is what rejects it.
		return true;
	}

	/// <summary>True when a name of an allowed length and of allowed characters would be accepted.</summary>
	public static bool IsNameValid(string? name)
	{
		// Length and characters are judged on the cleaned name. "  Jo \t Ann " becomes "Jo Ann", 6
		// characters, and its tab has become a plain space.
		string cleaned = CleanName(name);
		int length = Length(cleaned);

		return length >= NameMin && length <= NameMax && IsPrintable(cleaned);
	}

	/// <summary>True when a note of an allowed length would be accepted.</summary>
	public static bool IsTextValid(string? text)
	{
		// Windows line breaks count once. "ab\r\ncd" cleans to "ab\ncd", 5 characters rather than
		// 6.
		int length = Length(CleanText(text));

		return length >= TextMin && length <= TextMax;
	}

	/// <summary>What is wrong with the draft, starting from the top of the card, or null when nothing is.</summary>
	public static ReviewField? Problem(ReviewDraft draft)
	{
		// Checked top to bottom, so only the first wrong field is reported. The blank draft's
		// rating of 0 fails here first.
		if (draft.Rating is < 1 or > 5)
			return ReviewField.Rating;

		if (!IsNameValid(draft.Name))
			return ReviewField.Name;

		if (!IsTextValid(draft.Text))
			return ReviewField.Text;

		return null;
	}
}
