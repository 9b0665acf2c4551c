namespace Lanrora.Install;

using Lanrora.BaseClassLibrary.Registry;
using Lanrora.Logger;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.Versioning;

[SupportedOSPlatform("windows")]
public class LanroraFileTypeAssociation : WinFileTypeAssociation
{
    /// <summary>
    /// Class constructor; Initializes state to the extension
    /// provided.
    /// </summary>
    /// <param name="extension">File extension to create the FTA for.</param>
    public LanroraFileTypeAssociation(string extension) : base(extension)
    {
        using var key = Env.Registry.CurrentUser.OpenSubKey(RegistryPath);
        // Fall back to the machine-wide default handler when the per-user key gives none.
        if (string.IsNullOrEmpty(DefaultApp))
        {
            using var hklmKey = Env.Registry.LocalMachine.OpenSubKey(RegistryPath);
            if (hklmKey != null)
                DefaultApp = (string)hklmKey.GetValue("");
        }
    }

    /// <summary>
    /// Checks if the category has any lanrora app
    /// </summary>
    /// <returns></returns>
    internal bool HasLanroraApps()
    {
        bool hasLanroraApp = false;
        // Stops at the first match; prefix check ignores case, unlike the ordinal check in
        // SetIconForExt.
        foreach (string progId in OpenWithList)
        {
            if (progId.StartsWith("Lanrora.", StringComparison.OrdinalIgnoreCase))
            {
                hasLanroraApp = true;
                break;
            }
        }

        return hasLanroraApp;
    }

    /// <summary>
    /// Removes the Default handler from the list and deletes the Progids
    /// </summary>
    public void RemoveLanroraDefaultHandler()
    {
        int index = 0;
        // The index only advances on a non-match, which relies on RemoveOpenWithApp taking the
        // entry out of OpenWithList so the next item shifts into this slot. If it did not, this
        // loop would never end.
        while (index < OpenWithList.Count)
        {
            string progId = OpenWithList[index];
            if (progId.StartsWith("LanroraDefaultFTA", StringComparison.OrdinalIgnoreCase))
            {
                // Remove lanrora default handler for FTA
                RemoveOpenWithApp(progId);

                // Remove LanroraDefaultFTA progids
                ProgId.Delete(progId);
                // Both the active and disabled forms of the ProgId are deleted so neither is left
                // behind.
                ProgId.DeleteDisabled(progId);
            }
            else
            {
                index++;
            }
        }

        // Save the changes we made
        Save();
    }

    /// <summary>
    /// Sets the icon for extension if no Obrotro installed apps are associated with it
    /// </summary>
    /// <param name="extension">File extension; for example .csv</param>
    /// <param name="iconPath">Icon copied to clientprogids folder</param>
    public static void SetIconForExt(string extension, string iconPath)
    {
        // Declared outside the try so the catch block can log it.
        string extKey = string.Empty;
        try
        {
            Tracer.Install.Trace($"Extension: {extension}, iconPath: {iconPath}.");

            // Exit if inputs are empty
            if (string.IsNullOrWhiteSpace(extension) || string.IsNullOrWhiteSpace(iconPath))
                return;

            string[] progIds;

            // Open ext\OpenWithProgIds to get Obrotro installed apps list
            using RegistryKey? openWithProgIdsForExt = Registry.CurrentUser.OpenSubKey(ClassesPath + extension + @"\OpenWithProgIds");
            {
                if (openWithProgIdsForExt != null)
                {
                    // Got the Obrotro Installed apps list
                    progIds = openWithProgIdsForExt.GetValueNames();
                    // Get first name starting with Lanrora to get the FTA key
                    if (progIds != null)
                    {
                        // Case-sensitive match; only the first Lanrora ProgId gets the icon, and if
                        // none match extKey stays empty and nothing is written.
                        extKey = progIds.FirstOrDefault(v => Shared.ObrotroExtensions.CustomStartsWith(v, "Lanrora.", StringComparison.Ordinal)) ?? string.Empty;
                        openWithProgIdsForExt.Close();
                    }
                }
            }

            // If not null; Set DefaultIcon\(Default) value = icon path
            if (!string.IsNullOrWhiteSpace(extKey))
            {
                using RegistryKey? ftaKey = Registry.CurrentUser.CreateSubKey(ClassesPath + @extKey, true);
                {
                    if (ftaKey != null)
                    {
                        using RegistryKey? defaultIconKey = ftaKey.CreateSubKey(DefaultIconKey, true);
                        {
                            if (defaultIconKey != null)
                            {
                                // The empty value name sets the key's (Default) value.
                                defaultIconKey.SetValue(string.Empty, iconPath);
                                defaultIconKey.Close();
                            }
                        }

                        ftaKey.Close();
                    }
                }
            }

            Tracer.Install.Trace($"FTA app icon path - {iconPath}, ext - {extension}, fta key - {extKey}.");
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers are never told the icon was not set.
            Tracer.Install.Error($"Error while setting app icon path - {iconPath}, ext - {extension}, fta key - {extKey}: {ex}.");
        }
    }
}
