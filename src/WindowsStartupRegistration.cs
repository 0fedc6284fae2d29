/*
 * Manages a Windows Run registry value that starts the app at logon. Read reports whether the
 * value exists and whether it equals the injected command, ignoring case; SetEnabled writes that
 * command or deletes the value. The constructor defaults to the current user hive, the Run key and
 * StartupLaunch.CurrentCommand.
 */
using Microsoft.Win32;

namespace ecomode;

internal sealed class WindowsStartupRegistration : IStartupRegistration
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "EcoMode";

    private readonly RegistryKey _root;
    private readonly string _keyPath;
    private readonly Func<string> _command;

    public WindowsStartupRegistration(RegistryKey? root = null, string? keyPath = null, Func<string>? command = null)
    {
        _root = root ?? Registry.CurrentUser;
        _keyPath = keyPath ?? RunKey;
        _command = command ?? StartupLaunch.CurrentCommand;
    }

    public StartupRegistrationStatus Read()
    {
        using var key = _root.OpenSubKey(_keyPath, writable: false);
        // DoNotExpandEnvironmentNames returns the stored text unexpanded, so the comparison sees
        // exactly what was written.
        var value = key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var matchesExpected = false;
        if (value is string registeredCommand)
        {
            try
            {
                matchesExpected = string.Equals(
                    registeredCommand,
                    _command(),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or PathTooLongException)
            {
                // Malformed/unresolvable app identity is unhealthy or stale, not a fatal settings path.
            }
        }

        // A value that is not a string still counts as present but never as matching.
        return new StartupRegistrationStatus(value is not null, matchesExpected);
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            // The command is built before the key is created, so a throwing command source leaves
            // the registry untouched.
            var command = _command();
            using var key = _root.CreateSubKey(_keyPath, writable: true);
            key.SetValue(ValueName, command, RegistryValueKind.String);
            return;
        }

        using var existing = _root.OpenSubKey(_keyPath, writable: true);
        // Disabling does nothing when the key or the value is missing.
        existing?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
