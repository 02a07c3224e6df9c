/*
 * Adds, checks and removes a per-user shell menu entry for .pdf files, whose command launches the
 * executable with the clicked file's path. Register writes the shell key and its command subkey.
 * IsRegistered looks only at the command, and Unregister removes the whole tree.
 */
using Microsoft.Win32;

namespace VaultPDF.Services;

/// <summary>
/// Per-user (HKCU) context menu — never requires elevation. The registered command passes
/// the file path as an argument to the VaultPDF executable.
/// </summary>
public sealed class ContextMenuService
{
    private const string ShellKeyPath = @"Software\Classes\SystemFileAssociations\.pdf\shell\VaultPDF";
    private const string CommandKeyPath = @"Software\Classes\SystemFileAssociations\.pdf\shell\VaultPDF\command";

    public bool IsRegistered()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(CommandKeyPath);
        // Counts as registered only when the command key has a non-blank default string value. The
        // shell key existing on its own is not enough.
        return key?.GetValue(null) is string cmd && !string.IsNullOrWhiteSpace(cmd);
    }

    public void Register(string? customExePath = null)
    {
        string exePath = !string.IsNullOrWhiteSpace(customExePath)
            ? customExePath
            : Environment.ProcessPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(exePath))
            throw new InvalidOperationException("Unable to determine VaultPDF executable path.");

        using (RegistryKey shellKey = Registry.CurrentUser.CreateSubKey(ShellKeyPath))
        {
            shellKey.SetValue(null, "Redact / Bates Stamp with VaultPDF");
            shellKey.SetValue("Icon", $"\"{exePath}\",0");
        }
        using (RegistryKey commandKey = Registry.CurrentUser.CreateSubKey(CommandKeyPath))
        {
            // Quoting %1 keeps a path containing spaces as a single argument.
            commandKey.SetValue(null, $"\"{exePath}\" \"%1\"");
        }
    }

    public void Unregister()
    {
        // Deletes the command subkey along with the shell key. A missing key is not an error, so
        // repeated calls are harmless.
        Registry.CurrentUser.DeleteSubKeyTree(ShellKeyPath, throwOnMissingSubKey: false);
    }
}
