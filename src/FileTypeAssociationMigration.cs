/*
 * Rewrites paths inside current-user file type associations in the registry after Lanrora's
 * installation directory moves. RepairCurrentUser opens HKCU\Software\Classes for writing and
 * passes it to RepairProgIds. RepairProgIds picks Lanrora ProgIds with IsSelfServiceProgId, then
 * RepairDefaultValue rewrites the default value of each one's open command and DefaultIcon through
 * TryReplacePrefix, and the per-key outcomes are summed into a ShortcutRepairResult.
 * RepairStaleDefaultHandler works separately: for one extension it finds LanroraDefaultFTA ProgIds
 * whose command points at a missing local executable, and it swaps in the current executable and
 * icon using GetCommandExecutable and ReplaceCommandExecutable. Registry access errors are logged
 * and then counted or swallowed, not thrown.
 */
namespace Lanrora.Install;

using System;
using System.IO;
using System.Security;
using System.Text;
using Lanrora.Logger;
using Microsoft.Win32;

/// <summary>
/// Keeps current-user file type associations clickable after a Lanrora installation-directory move.
/// </summary>
public static class FileTypeAssociationMigration
{
    private const String ClassesPath = @"Software\Classes";
    private const String DisabledProgIdPrefix = "Disabled.";

    /// <summary>
    /// Returns (0, 0) when not on Windows or when the Classes key does not exist; otherwise the key
    /// is opened with write access and disposed after the repair.
    /// </summary>
    public static ShortcutRepairResult RepairCurrentUser(String oldPrefix, String newPrefix)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new(0, 0);
        }

        using RegistryKey? classes = Registry.CurrentUser.OpenSubKey(ClassesPath, true);
        return classes is null ? new(0, 0) : RepairProgIds(classes, oldPrefix, newPrefix);
    }

    /// <summary>
    /// Each matching ProgId adds two results, one per key: an absent key or a value without
    /// oldPrefix adds (0, 0), a rewrite adds (1, 0), and an access error adds (0, 1).
    /// </summary>
    public static ShortcutRepairResult RepairProgIds(RegistryKey classes, String oldPrefix, String newPrefix)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new(0, 0);
        }

        ShortcutRepairResult result = new(0, 0);
        String[] names;
        try
        {
            names = classes.GetSubKeyNames();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Tracer.Install.Error(ex, "FileTypeAssociationMigration: could not list {0}", classes.Name);
            // If the subkey list cannot be read, no ProgId is attempted and a single (0, 1) is
            // reported.
            return new(0, 1);
        }

        foreach (String name in names)
        {
            // Only Lanrora ProgIds, including disabled ones, are touched; other applications'
            // entries stay as they are.
            if (!IsSelfServiceProgId(name))
            {
                continue;
            }

            result += RepairDefaultValue(classes, $"{name}\\shell\\open\\command", oldPrefix, newPrefix);
            result += RepairDefaultValue(classes, $"{name}\\DefaultIcon", oldPrefix, newPrefix);
        }

        return result;
    }

    /// <summary>
    /// Recovers the default handler created by a previous Lanrora app identity.
    /// Handlers whose executable is not a local drive path or still exists are left alone.
    /// </summary>
    public static Boolean RepairStaleDefaultHandler(String extension, String currentExecutable , String currentIcon)
    {
        if (!OperatingSystem.IsWindows() || String.IsNullOrEmpty(extension) || String.IsNullOrEmpty(currentExecutable))
        {
            return false;
        }

        // True once any ProgId is repaired; an access error ends the loop early but keeps the flag
        // set by ProgIds repaired before it.
        Boolean repaired = false;
        try
        {
            using RegistryKey? openWith = Registry.CurrentUser.OpenSubKey($@"{ClassesPath}\{extension}\OpenWithProgIds");
            if (openWith is null)
            {
                return false;
            }

            // Value names under OpenWithProgIds are the ProgIds registered for the extension, and
            // only those starting with LanroraDefaultFTA are considered.
            foreach (String progId in openWith.GetValueNames())
            {
                if (!progId.StartsWith("LanroraDefaultFTA", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using (RegistryKey? command = Registry.CurrentUser.OpenSubKey($@"{ClassesPath}\{progId}\shell\open\command", true))
                {
                    // The raw value is read so environment references stay unexpanded, and the
                    // write below reuses the original value kind.
                    String? value = command?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as String;
                    String? executable = GetCommandExecutable(value);
                    // A missing command key yields a null value and a null executable, which fails
                    // IsLocalDrivePath, so command! and value! below only see a real string.
                    // Network or relative paths and executables that still exist are left
                    // untouched.
                    if (!IsLocalDrivePath(executable) || File.Exists(executable))
                    {
                        continue;
                    }

                    command!.SetValue(null, ReplaceCommandExecutable(value! , currentExecutable), command.GetValueKind(null));
                }

                // The icon is set only for ProgIds whose command was just replaced, and only when
                // the new icon file exists; CreateSubKey adds DefaultIcon if it is absent.
                if (!String.IsNullOrEmpty(currentIcon) && File.Exists(currentIcon))
                {
                    using RegistryKey icon = Registry.CurrentUser.CreateSubKey($@"{ClassesPath}\{progId}\DefaultIcon")!;
                    icon.SetValue(null, currentIcon);
                }

                Tracer.Install.Trace("FileTypeAssociationMigration: repaired default handler {0} for {1}", progId, extension);
                repaired = true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Tracer.Install.Error(ex, "FileTypeAssociationMigration: could not repair default handler for {0}", extension);
        }

        return repaired;
    }

    public static Boolean IsSelfServiceProgId(String name)
    {
        if (String.IsNullOrEmpty(name))
        {
            return false;
        }

        // Only one Disabled. prefix is stripped: Disabled.Lanrora.Viewer matches, but
        // Disabled.Disabled.Lanrora.Viewer does not.
        if (name.StartsWith(DisabledProgIdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(DisabledProgIdPrefix.Length);
        }

        return name.StartsWith("LanroraDefaultFTA", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Lanrora.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the executable part of a Windows command while preserving the handler's file operands.
    /// Malformed quoted executable syntax is ignored instead of guessing a new command.
    /// </summary>
    public static String ReplaceCommandExecutable(String command, String newExecutable)
    {
        String? previousExecutable = GetCommandExecutable(command);
        if (previousExecutable is null)
        {
            return command;
        }

        String trimmedCommand = command.TrimStart();
        // A quoted executable also skips its two quote characters. For example, "C:\Old\a.exe"
        // "%1" has a 12-character path, so the offset is 14, the remainder is " "%1"", and the
        // result is "C:\New\a.exe" "%1". The new executable is always quoted.
        Int32 commandOffset = trimmedCommand[0] == '"' ? previousExecutable.Length + 2 : previousExecutable.Length;
        return $"\"{newExecutable}\"{trimmedCommand.Substring(commandOffset)}";
    }

    /// <summary>
    /// Replaces every case-insensitive occurrence of the prefix in the stored string.
    /// </summary>
    public static Boolean TryReplacePrefix(String value, String oldPrefix, String newPrefix, out String output)
    {
        // Output starts as the input, so every false return leaves it unchanged.
        output = value;
        if (String.IsNullOrEmpty(value) || String.IsNullOrEmpty(oldPrefix))
        {
            return false;
        }

        // Matching ignores case, so C:\lanrora and C:\Lanrora are both rewritten.
        Int32 pos = value.IndexOf(oldPrefix, StringComparison.OrdinalIgnoreCase);
        if (pos < 0)
        {
            return false;
        }

        StringBuilder sb = new(value.Length);
        Int32 copyFrom = 0;
        // Each search resumes after the previous match in the original value, so a newPrefix
        // containing oldPrefix is never rescanned. For example, c:\lanrora\bin\a.exe,0 with old
        // C:\Lanrora and new D:\Apps\Lanrora gives D:\Apps\Lanrora\bin\a.exe,0.
        while (pos >= 0)
        {
            sb.Append(value, copyFrom, pos - copyFrom).Append(newPrefix);
            copyFrom = pos + oldPrefix.Length;
            pos = value.IndexOf(oldPrefix, copyFrom, StringComparison.OrdinalIgnoreCase);
        }

        sb.Append(value, copyFrom, value.Length - copyFrom);
        output = sb.ToString();
        return true;
    }

    /// <summary>
    /// Extracts the executable path from a Windows command. Quoted paths are resolved before their closing quote,
    /// and unquoted paths end at the first space.
    /// </summary>
    public static String? GetCommandExecutable(String command)
    {
        if (String.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        String value = command.TrimStart();
        if (value[0] == '"')
        {
            Int32 end = value.IndexOf('"', 1);
            // An unclosed quote (end -1) or empty quotes (end 1) give null, which makes
            // ReplaceCommandExecutable return the command unchanged.
            return end > 1 ? value.Substring(1, end - 1) : null;
        }
        else
        {
            Int32 end = value.IndexOf(' ');
            // An unquoted path with spaces is cut at the first space, so C:\Program Files\a.exe %1
            // yields C:\Program.
            return end < 0 ? value : value.Substring(0, end);
        }
    }

    /// <summary>
    /// Accepts only paths rooted at a drive letter, rejecting UNC and other non-local paths.
    /// </summary>
    private static Boolean IsLocalDrivePath(String? path) =>
        path is not null && path.Length > 3 && Char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\';

    private static ShortcutRepairResult RepairDefaultValue(RegistryKey classes, String subKey, String oldPrefix, String newPrefix)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new(0, 0);
        }

        try
        {
            using RegistryKey? key = classes.OpenSubKey(subKey, true);
            if (key is null)
            {
                return new(0, 0);
            }

            // A missing or non-string value becomes null, which TryReplacePrefix rejects, so such
            // a key counts as (0, 0).
            String? value = key.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as String;
            if (!TryReplacePrefix(value!, oldPrefix, newPrefix, out String replacement))
            {
                return new(0, 0);
            }

            // Writing back with the original value kind keeps REG_EXPAND_SZ values expandable.
            key.SetValue(null, replacement, key.GetValueKind(null));
            Tracer.Install.Trace("FileTypeAssociationMigration: rewrote {0}\\{1}", classes.Name, subKey);
            return new(1, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Tracer.Install.Error(ex, "FileTypeAssociationMigration: could not rewrite {0}\\{1}", classes.Name, subKey);
            return new(0, 1);
        }
    }
}
