/*
 * Builds and recognizes the command that Windows runs at sign-in, marked by the --startup
 * argument. An automatic start never asks for a view: it uses the saved one, or Simple if none is
 * saved, while a manual start may ask and then save the answer.
 */
namespace ecomode;

static class StartupLaunch
{
    internal const string Argument = "--startup";

    internal static bool IsAutomatic(IEnumerable<string> arguments) =>
        arguments.Contains(Argument, StringComparer.OrdinalIgnoreCase);

    internal static AppView SelectView(
        bool automatic,
        ViewPreferences preferences,
        Func<AppView> choose,
        Action<string> saveFailed
    ) =>
        automatic ? preferences.Load().GetValueOrDefault() : preferences.GetOrChoose(choose, saveFailed);

    internal static string CurrentCommand() =>
        CreateCommand(
            Environment.ProcessPath ?? throw new InvalidOperationException(Localizer.Translate("The app path is unavailable.")),
            Environment.GetCommandLineArgs()
        );

    internal static string CreateCommand(string executable, string[] commandLine)
    {
        static string QuotePath(string path)
        {
            // The path is wrapped in quotes, not escaped, so a path holding a quote, a control
            // character or an invalid path character is rejected.
            if (!Path.IsPathFullyQualified(path)
                || path.Contains('"')
                || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                || path.Any(char.IsControl))
                throw new InvalidOperationException(Localizer.Translate("The startup executable path is invalid."));
            return '"' + path + '"';
        }

        var command = QuotePath(executable);
        if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            if (commandLine.Length == 0 || string.IsNullOrWhiteSpace(commandLine[0]))
                throw new InvalidOperationException(Localizer.Translate("The app assembly path is unavailable."));
            command += " " + QuotePath(Path.GetFullPath(commandLine[0]));
        }
        // Example: C:\Apps\EcoMode.exe gives "C:\Apps\EcoMode.exe" --startup; under dotnet.exe the
        // quoted assembly path comes between them. The process's other arguments are not carried
        // over.
        command += " " + Argument;

        // Windows limits HKCU Run values to 260 characters.
        if (command.Length > 260)
            throw new InvalidOperationException(
                Localizer.Translate(
                    "The startup command is too long. Move EcoMode to a shorter path and try again."
                )
            );

        return command;
    }
}
