/*
 * Stores the user's choices as JSON files in an EcoMode folder under roaming application data,
 * each written through a FileSettingsSnapshotStore. AppState holds the main settings. Normalize
 * cleans them on every parse and save, and defaults are used when the file is missing or
 * unreadable. Built-in presets are embedded JSON resources parsed the same way. Automation,
 * language and view preferences each keep one value in their own file, and a read failure or
 * unknown value counts as unset.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ecomode;

public sealed class AppState
{
    /// <summary>
    /// Normalize always sets this to null, so a state that has been parsed or saved never carries
    /// it.
    /// </summary>
    public string[]? EcoQosProcesses { get; set; }

    public bool IncludePowerPlan { get; set; } = true;
    public bool IncludeEdge { get; set; } = true;
    public bool IncludeChrome { get; set; } = true;
    public bool IncludeGpuPref { get; set; } = true;
    public bool IncludeEcoQos { get; set; } = true;
    /// <summary>
    /// These defaults apply only when the JSON omits the property; a JSON null becomes an empty
    /// list through NormalizeNames.
    /// </summary>
    public string[] GpuPrefApps { get; set; } =
    {
        @"C:\Program Files\Google\Chrome\Application\chrome.exe",
        @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe"
    };
    public string[] BypassProcesses { get; set; } = Array.Empty<string>();

    public static string ConfigPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EcoMode",
            "settings.json"
        );

    internal void Normalize()
    {
        GpuPrefApps = NormalizeNames(GpuPrefApps);
        BypassProcesses = NormalizeNames(BypassProcesses);
        // This check runs after cleaning, so surrounding quotes and spaces are already gone: "
        // \"C:\a\b.EXE\" " becomes C:\a\b.EXE and passes, while "chrome.exe" throws.
        if (GpuPrefApps.Any(path => !Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(Localizer.Translate("GPU applications must be absolute paths to .exe files."));

        EcoQosProcesses = null;
    }

    /// <summary>
    /// Example: [" a.exe ", "\"A.EXE\"", "", null] becomes ["a.exe"]. Blank entries are dropped,
    /// outer quotes and spaces are trimmed, and names that differ only in case collapse to the
    /// first spelling.
    /// </summary>
    private static string[] NormalizeNames(string[]? names) =>
        (names ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim().Trim('"').Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    internal static AppState Parse(string json)
    {
        // A JSON literal null deserializes to null and is rejected here; a bad GPU path throws
        // later, from Normalize.
        var state = JsonSerializer.Deserialize<AppState>(json)
            ?? throw new InvalidDataException(Localizer.Translate("The profile contains no settings."));
        state.Normalize();
        return state;
    }

    public void Save(string? path = null)
    {
        // Normalize changes this instance and can throw before anything is written, so an invalid
        // GPU path never reaches the file.
        Normalize();
        new FileSettingsSnapshotStore(path ?? ConfigPath).Write(
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })
        );
    }

    public static AppState Load(string? path = null)
    {
        // An unreadable or corrupt stored customization must not block the
        // application.
        try
        {
            var settingsPath = path ?? ConfigPath;
            // A missing file is not an error and yields defaults, as do the listed exceptions; any
            // other exception type propagates.
            if (File.Exists(settingsPath))
                return Parse(File.ReadAllText(settingsPath));
        }
        catch (Exception ex)
        when (ex is JsonException
              or IOException
              or InvalidDataException
              or UnauthorizedAccessException
              or ArgumentException)
        {
        }
        return new();
    }
}

internal sealed class AutomationPreferences
{
    private readonly FileSettingsSnapshotStore _store;

    public AutomationPreferences(string? path = null) =>
        _store = new(
            path
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EcoMode",
                    "automation-settings.json"
                )
        );

    internal bool Load()
    {
        try
        {
            // Only a stored true enables the option; a missing file, a null document or OnBattery
            // false all give false.
            return _store.Exists
                ? JsonSerializer.Deserialize<Preference>(_store.Read())?.OnBattery == true
                : false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    internal void Save(bool enabled) =>
        _store.Write(JsonSerializer.Serialize(new Preference { OnBattery = enabled }));

    private sealed class Preference
    {
        public bool OnBattery { get; init; }
    }
}

internal sealed class LanguagePreferences
{
    private readonly FileSettingsSnapshotStore _store;

    public LanguagePreferences(string? path = null) =>
        _store = new(
            path
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EcoMode",
                    "language-settings.json"
                )
        );

    internal string? Load()
    {
        try
        {
            if (!_store.Exists)
                return null;

            var code = JsonSerializer.Deserialize<Preference>(_store.Read())?.Language;
            // Codes not in Localizer.Languages are treated as unset, so an edited or outdated file is
            // ignored.
            return Localizer.Languages.Any(language => language.Code == code) ? code : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Save(string code)
    {
        // Save rejects the same codes that Load would discard, so a saved file always reads back.
        if (!Localizer.Languages.Any(language => language.Code == code))
            throw new ArgumentOutOfRangeException(nameof(code));

        _store.Write(JsonSerializer.Serialize(new Preference { Language = code }));
    }

    private sealed class Preference
    {
        public string? Language { get; init; }
    }
}

internal sealed record ProfilePreset(string Id, string NameSource, string DescriptionSource)
{
    // Profile text comes from the active Localizer so each preset appears in the user's
    // language with everything else in the window.
    internal string Name => Localizer.Translate(NameSource);

    internal string Description => Localizer.Translate(DescriptionSource);

    public override string ToString() => Name;

    internal AppState CreateState()
    {
        // Example: id "gaming" reads resource ecomode.profiles.gaming.json. The text goes through
        // Parse, so presets get the same normalization and GPU path checks as user files.
        var resource = $"ecomode.profiles.{Id}.json";
        using var stream = typeof(ProfilePreset).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException(Localizer.Translate("The {0} preset is missing.", Name));
        using var reader = new StreamReader(stream);
        return AppState.Parse(reader.ReadToEnd());
    }
}

static class ProfilePresets
{
    /// <summary>
    /// Ids are matched with ordinal, case-sensitive equality.
    /// </summary>
    internal static ProfilePreset Get(string id) =>
        All.FirstOrDefault(preset => preset.Id == id)
        ?? throw new ArgumentException(Localizer.Translate("Unknown profile preset."), nameof(id));

    /// <summary>
    /// Each Id must match an embedded resource name, because CreateState builds the name from it;
    /// NameSource and DescriptionSource are translation keys, not the text shown.
    /// </summary>
    internal static IReadOnlyList<ProfilePreset> All { get; } =
        Array.AsReadOnly<ProfilePreset>(
        [
            new(
                "balanced",
                "Balanced",
                "Background EcoQoS and power-saving browser GPU preferences. Keeps your power plan and browser policies."
            ),
            new(
                "battery-saver",
                "Battery Saver",
                "Enables every saving option, including reduced CPU boost and browser acceleration. May slow demanding tasks."
            ),
            new(
                "gaming",
                "Gaming",
                "Background EcoQoS; keeps power, browser and GPU settings. Add your game names to the bypass list to protect background games."
            ),
            new(
                "development",
                "Development",
                "Background EcoQoS with common build tools and runtimes bypassed. Add any other build or container processes you use."
            ),
            new(
                "production",
                "Creative Work",
                "Background EcoQoS with common editors, renderers and encoders bypassed. Keeps power, browser and GPU settings."
            ),
            new(
                "video-calls",
                "Video Calls",
                "Background EcoQoS with common meeting apps and browsers bypassed. Keeps power, browser and GPU settings."
            )
        ]);
}

internal sealed class ViewPreferences
{
    /// <summary>
    /// The converter stores views by name, so the file holds text such as "Advanced" rather than a
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter<AppView>() }
    };

    private readonly FileSettingsSnapshotStore _store;

    public ViewPreferences(string? path = null) => _store = new(path ?? DefaultPath);

    internal static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EcoMode",
            "view-settings.json"
        );

    internal AppView? Load()
    {
        try
        {
            if (!_store.Exists)
                return null;

            var view = JsonSerializer.Deserialize<Preference>(_store.Read(), JsonOptions)?.View;
            // The converter also accepts numbers by default, so IsDefined filters out values
            // outside the enum; null or unknown values mean no saved view.
            return view is { } known && Enum.IsDefined(known) ? known : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Save(AppView view)
    {
        if (!Enum.IsDefined(view))
            throw new ArgumentOutOfRangeException(nameof(view));

        _store.Write(JsonSerializer.Serialize(new Preference { View = view }, JsonOptions));
    }

    /// <summary>
    /// Returns a saved view without asking. Otherwise it asks once through choose and tries to save
    /// the answer. It returns the choice even if saving fails, and reports the failure through
    /// saveFailed.
    /// </summary>
    internal AppView GetOrChoose(Func<AppView> choose, Action<string> saveFailed)
    {
        if (Load() is { } saved)
            return saved;

        var selected = choose();
        try
        {
            Save(selected);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            saveFailed(
                Localizer.Translate("Your view choice could not be remembered. You may be asked again next time. ")
                + ex.Message
            );
        }
        return selected;
    }

    private sealed class Preference
    {
        public AppView? View { get; init; }
    }
}

internal sealed record StartupRegistrationStatus(
    bool Enabled,
    bool UsesCurrentCopy
);

internal interface IStartupRegistration
{
    StartupRegistrationStatus Read();
    void SetEnabled(bool enabled);
}

internal enum AppView
{
    /// <summary>
    /// Simple is the enum's default value, so an unset preference read with GetValueOrDefault
    /// becomes Simple.
    /// </summary>
    Simple,
    Advanced
}
