/*
 * Keeps a fixed list of four selectable interface languages and one current culture, and
 * translates English source text through a resource catalogue keyed by that text. SetLanguage
 * validates the code, makes it the current and default culture for every thread, then raises
 * LanguageChanged so subscribers can re-run TranslateTree. TranslateTree walks controls, tool
 * strips and drop-down items, recording each object's catalogued captions the first time it is
 * seen. Later passes therefore translate from the English source and not from an already
 * translated string.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ecomode;

internal sealed record AppLanguage(string Code, string NativeName)
{
	/// <summary>
	/// List and combo controls display an item through ToString, so each language appears in its
	/// own script.
	/// </summary>
	public override string ToString() => NativeName;
}

internal static class Localizer
{
	internal static readonly ResourceManager Resources = new("ecomode.Localization.Strings", typeof(Localizer).Assembly);
	internal static IReadOnlyList<AppLanguage> Languages { get; } = new ReadOnlyCollection<AppLanguage>(new AppLanguage[]
	{
		new("en", "English"),
		new("fr", "Français"),
		new("es", "Español"),
		new("zh-Hans", "简体中文")
	});

	private static CultureInfo _culture = CultureInfo.GetCultureInfo("en");
	/// <summary>
	/// Weak keys let a disposed control or item be collected along with its recorded captions.
	/// </summary>
	private static readonly ConditionalWeakTable<object, Captions> Sources = new();
	internal static string Language => _culture.Name;

	// This class owns localisation mechanics: detecting a fallback, changing the
	// current culture and replaying text assigned once by WinForms designer code.
	internal static event Action? LanguageChanged;

	internal static string DetectLanguage(CultureInfo culture)
	{
		// Only the two-letter language is compared, so fr-CA gives fr, zh-TW gives zh-Hans, and
		// any unlisted language gives en.
		return culture.TwoLetterISOLanguageName switch
		{
			"fr" => "fr",
			"es" => "es",
			"zh" => "zh-Hans",
			_ => "en"
		};
	}

	internal static void SetLanguage(string code)
	{
		// The check runs before any state changes, so an unknown code leaves the current culture
		// untouched.
		if (!Languages.Any(language => language.Code == code))
			throw new ArgumentOutOfRangeException(nameof(code));

		_culture = CultureInfo.GetCultureInfo(code);
		CultureInfo.DefaultThreadCurrentUICulture = _culture;
		CultureInfo.CurrentUICulture = _culture;
		CultureInfo.DefaultThreadCurrentCulture = _culture;
		CultureInfo.CurrentCulture = _culture;
		LanguageChanged?.Invoke();
	}

	internal static string Translate(string source, params object[] arguments)
	{
		// A missing entry falls back to the source text itself, and arguments are formatted with
		// the current culture.
		var catalogued = Resources.GetString(Key(source), _culture) ?? source;
		return arguments.Length == 0 ? catalogued : string.Format(_culture, catalogued, arguments);
	}

	internal static void TranslateTree(Control root)
	{
		// The factory runs only on the first visit, so the English captions seen then are reused
		// on every later language change.
		var captions = Sources.GetValue(root, _ =>
			new Captions(Known(root.Text), Known(root.AccessibleName), Known(root.AccessibleDescription)));
		// Text boxes and combo boxes hold user content, so their Text is never replaced.
		if (captions.Text is not null && root is not TextBoxBase and not ComboBox)
			root.Text = Translate(captions.Text);
		if (captions.Name is not null)
			root.AccessibleName = Translate(captions.Name);
		if (captions.Description is not null)
			root.AccessibleDescription = Translate(captions.Description);

		if (root is ToolStrip strip)
			TranslateItems(strip.Items);

		foreach (Control child in root.Controls)
			TranslateTree(child);
	}

	internal static void TranslateItems(ToolStripItemCollection items)
	{
		foreach (ToolStripItem item in items)
			TranslateItem(item);
	}

	private static void TranslateItem(ToolStripItem item)
	{
		var captions = Sources.GetValue(item, _ => new Captions(Known(item.Text), null, null));
		if (captions.Text is not null)
			item.Text = Translate(captions.Text);
		if (item is ToolStripDropDownItem dropDown)
			TranslateItems(dropDown.DropDownItems);
	}

	private static string? Known(string? value)
	{
		// Only text with an English catalogue entry is recorded, which leaves empty and
		// user-supplied strings alone.
		if (string.IsNullOrEmpty(value) || Resources.GetString(Key(value), CultureInfo.GetCultureInfo("en")) is null)
			return null;
		return value;
	}

	private static string Key(string source) => source == "Preset profile" ? "PresetProfileAccessibility" : source;

	private sealed record Captions(string? Text, string? Name, string? Description);
}
