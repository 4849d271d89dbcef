/*
 * Checks how site links are built from a culture or a language tag. A culture walks up its parents
 * until one has a language folder, and English or an unknown language maps to the site root. The
 * same folder rule serves the page links, the coffee link, the idea and review pages, and the
 * language name returned for requests.
 */
using System.Globalization;
using DalsaLin.Direct;

namespace DalsaLin.Tests;

public class WebsiteTests
{
	/// <summary>
	/// de-AT falls back to de, and zh-Hant-TW stops at zh-Hant. pt-BR has its own folder, but
	/// pt-PT's parent pt has none, so it goes to the root with "en", as do English and the
	/// invariant culture.
	/// </summary>
	[Theory]
	[InlineData("de-AT", "https://belsarel.com/de/code/whats-new", "https://belsarel.com/de/#coffee", "de")]
	[InlineData("zh-Hant-TW", "https://belsarel.com/zh-hant/code/whats-new", "https://belsarel.com/zh-hant/#coffee", "zh-Hant")]
	[InlineData("pt-BR", "https://belsarel.com/pt-br/code/whats-new", "https://belsarel.com/pt-br/#coffee", "pt-BR")]
	[InlineData("pt-PT", "https://belsarel.com/code/whats-new", "https://belsarel.com/#coffee", "en")]
	[InlineData("en-GB", "https://belsarel.com/code/whats-new", "https://belsarel.com/#coffee", "en")]
	[InlineData("", "https://belsarel.com/code/whats-new", "https://belsarel.com/#coffee", "en")]
	public void Links_go_to_the_language_folder_of_the_culture_or_its_parents(string culture, string whatsNew, string coffee, string language)
	{
		var info = CultureInfo.GetCultureInfo(culture);
		Assert.Equal(whatsNew, Website.Url(Website.Page.WhatsNew, info));
		Assert.Equal(coffee, Website.CoffeeUrl(info));
		Assert.Equal(language, Website.Language(info));
	}

	/// <summary>
	/// An undefined page value falls back to the support path.
	/// </summary>
	[Theory]
	[InlineData(Website.Page.Home, "https://belsarel.com/fr/code")]
	[InlineData(Website.Page.Privacy, "https://belsarel.com/fr/code/privacy")]
	[InlineData(Website.Page.Support, "https://belsarel.com/fr/support")]
	[InlineData((Website.Page)99, "https://belsarel.com/fr/support")]
	public void Pages_have_their_paths(Website.Page page, string url)
		=> Assert.Equal(url, Website.Url(page, "fr"));

	/// <summary>
	/// Underscores become hyphens and case is lowered. English has no folder because it lives at
	/// the root.
	/// </summary>
	[Theory]
	[InlineData("pt_BR", "pt-br")]
	[InlineData("ZH-HANS", "zh-hans")]
	[InlineData("en", null)]
	[InlineData("xx", null)]
	[InlineData(null, null)]
	public void A_language_tag_finds_its_folder(string? language, string? folder)
		=> Assert.Equal(folder, Website.Folder(language!));

	/// <summary>
	/// The space and the ampersand in the subject are percent-encoded as %20 and %26.
	/// </summary>
	[Fact]
	public void The_support_mail_has_the_app_as_its_subject()
		=> Assert.Equal("mailto:support@belsarel.com?subject=Dalsa%20Lin%20%26%20Co", Website.SupportMailUrl("Dalsa Lin & Co"));

	/// <summary>
	/// Tags match regardless of case, and the install identifier travels in the fragment after
	/// #install=.
	/// </summary>
	[Theory]
	[InlineData("pt-br", "https://belsarel.com/pt-br/ideas/new?app=code#install=abc", "https://belsarel.com/pt-br/code/review#install=abc")]
	[InlineData("EL", "https://belsarel.com/el/ideas/new?app=code#install=abc", "https://belsarel.com/el/code/review#install=abc")]
	[InlineData("en", "https://belsarel.com/ideas/new?app=code#install=abc", "https://belsarel.com/code/review#install=abc")]
	[InlineData("pt", "https://belsarel.com/ideas/new?app=code#install=abc", "https://belsarel.com/code/review#install=abc")]
	[InlineData(null, "https://belsarel.com/ideas/new?app=code#install=abc", "https://belsarel.com/code/review#install=abc")]
	public void Idea_and_review_pages_are_in_the_language_or_at_the_root(string? language, string idea, string review)
	{
		Assert.Equal(idea, WebIdea.Address(WebIdea.App, language!, "abc").AbsoluteUri);
		Assert.Equal(review, WebReview.Address(WebReview.Page, language!, "abc").AbsoluteUri);
	}
}
