/*
 * Switches the login autostart on or off by writing or removing one named value under the current
 * user's Run key.
 */
using Microsoft.Win32;
using Garnorix.MailAi.Application.Service;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>The per-user Run entry that starts the background service at Windows login.</summary>
public sealed class RegistryAutostart : IAutostartRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "GarnorixMailAiService";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled, so a value of any other type reads as disabled.
        return key?.GetValue(ValueName) is string;
    }

    /// <summary>
    /// CreateSubKey also creates a missing Run key. Disabling ignores the command and treats an
    /// already missing value as done.
    /// </summary>
    public void Set(bool enabled, string command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue(ValueName, command);
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
