using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Lanrora.Logger;
using Microsoft.Win32;
using static Lanrora.Install.WinAPI.UnsafeNativeMethods;

namespace Lanrora.Install
{
	/// <summary>
	/// Result of one rewrite pass over shortcut locations.
	/// Rewritten and Failed counts are surfaced to the per-user pass so a
	/// failure can be retried on a later run instead of being recorded as
	/// success.
	/// </summary>
	public readonly struct ShortcutRepairResult
	{
		public ShortcutRepairResult(int rewritten, int failed)
		{
			this.Rewritten = rewritten;
			this.Failed = failed;
		}

		public int Rewritten { get; }

		public int Failed { get; }

		public static ShortcutRepairResult operator +(ShortcutRepairResult a, ShortcutRepairResult b)
		{
			return new ShortcutRepairResult(a.Rewritten + b.Rewritten, a.Failed + b.Failed);
		}
	}

	public static class ShortcutPathMigration
	{
		private const string SspSubPath = @"Obrotro\ICA Client\SelfServicePlugin\";
		private const string MarkerKey = @"Software\Obrotro\Lanrora";
		private const string MarkerValue = "ShortcutPathMigrationVersion";
		private const string AttemptsValue = "ShortcutPathMigrationAttempts";
		private const int MaxAttemptsPerVersion = 3;
		private const string InstallerCacheMarker = @"\Installer\{";
		private const int GuidLength = 36; // 8-4-4-4-12 hex digits with dashes, without braces
		private const uint STGM_SHARE_DENY_NONE = 0x40;
		private static readonly TimeSpan PassMutexTimeout = TimeSpan.FromMinutes(2);
		private const string PassMutexName = @"Local\Obrotro.SelfService.ShortcutPathMigration";
		/// <summary>
		/// Outcome of rewriting one .lnk file: already current, repaired, or a
		/// rewrite was needed but could not be saved.
		/// </summary>
		private enum LnkOutcome
		{
			Unchanged,
			Rewritten,
			Failed,
		}

		/// <summary>
		/// Repairs Desktop/Start Menu/Quick Launch shortcut paths and file type
		/// associations that still point at the ProgramFiles(x86) install
		/// location. The per-user pass runs once per (SSP version, Windows user);
		/// a pass with failures is retried on later runs up to
		/// MaxAttemptsPerVersion attempts.
		/// </summary>
		/// <param name="currentInstallDirectory">
		/// The running SSP's directory; must be the canonical native location.
		/// </param>
		public static void RunOncePerVersion(string currentInstallDirectory)
		{
			if (!OperatingSystem.IsWindows())
				return;
			if (!Environment.Is64BitProcess || string.IsNullOrEmpty(currentInstallDirectory))
				return;

			// Only the canonical native install (SSP running from ProgramFiles,
			// never ProgramFiles(x86)) runs the pass.
			string oldPrefix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), SspSubPath);
			string newPrefix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), SspSubPath);

			// Appending exactly one separator lets a caller pass the directory with or without a
			// trailing slash and still compare equal to newPrefix, which Path.Combine leaves
			// ending in a separator because SspSubPath does.
			string fullInstallDirectory = Path.GetFullPath(currentInstallDirectory).TrimEnd('\\') + "\\";
			if (!string.Equals(fullInstallDirectory, newPrefix, StringComparison.OrdinalIgnoreCase))
			{
				Tracer.Install.Trace("ShortcutPathMigration: skipped, install dir {0} is not {1}",
					fullInstallDirectory, newPrefix);
				return;
			}

			string version = typeof(ShortcutPathMigration).Assembly.GetName().Version!.ToString();

			using var mutex = new Mutex(false, PassMutexName);
			bool acquired;
			try
			{
				acquired = mutex.WaitOne(PassMutexTimeout);
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex is still owned by this thread once the exception is thrown,
				// so the pass runs and the finally block must release it.
				acquired = true;
			}
			if (!acquired)
			{
				Tracer.Install.Trace("ShortcutPathMigration: skipped, another process is running the pass");
				return;
			}
			try
			{
				RunPassIfNeeded(version, oldPrefix, newPrefix);
			}
			finally
			{
				// Only reached when the mutex was acquired, because an unacquired wait returns
				// earlier; releasing a mutex this thread does not own would throw.
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Performs the per-user rewrite pass under the single-flight mutex.
		/// The marker is written once the pass has completed without failures,
		/// or after MaxAttemptsPerVersion attempts; otherwise the attempt count
		/// is recorded so the pass is retried.
		/// </summary>
		private static void RunPassIfNeeded(string version, string oldPrefix, string newPrefix)
		{
			if (!OperatingSystem.IsWindows())
				return;

			using var markerKey = Registry.CurrentUser.CreateSubKey(MarkerKey)!;
			// An ordinal match on the full assembly version means any version change, including a
			// downgrade, runs the pass again for this user.
			if (string.Equals(markerKey.GetValue(MarkerValue) as string, version, StringComparison.Ordinal))
				return;

			ShortcutRepairResult result = RepairCurrentUser(oldPrefix, newPrefix)
				+ FileTypeAssociationMigration.RepairCurrentUser(oldPrefix, newPrefix);

			// Tell the shell that associations changed so it refreshes its icons.
			SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

			// The attempt count is stored as "version|count", so a count left over from another
			// version parses as 0 and the new version starts at attempt 1.
			int attempts = ParseAttempts(markerKey.GetValue(AttemptsValue) as string, version) + 1;
			Tracer.Install.Trace("ShortcutPathMigration: rewrote {0}, failed {1} for version {2} (attempt {3})",
				result.Rewritten, result.Failed, version, attempts);

			// With MaxAttemptsPerVersion at 3, a user whose pass keeps failing is marked done on
			// the third run, so failures stop being retried after that.
			if (result.Failed == 0 || attempts >= MaxAttemptsPerVersion)
			{
				markerKey.SetValue(MarkerValue, version, RegistryValueKind.String);
				markerKey.DeleteValue(AttemptsValue, throwOnMissingValue: false);
			}
			else
			{
				markerKey.SetValue(AttemptsValue, version + "|" + attempts.ToString(), RegistryValueKind.String);
			}
		}

		/// <summary>
		/// Repairs the current user's Desktop, Start Menu programs and pinned
		/// Quick Launch folders.
		/// </summary>
		public static ShortcutRepairResult RepairCurrentUser(string oldPrefix, string newPrefix)
		{
			string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			return
				RepairFolder(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), oldPrefix, newPrefix)
				+ RepairFolder(Environment.GetFolderPath(Environment.SpecialFolder.Programs), oldPrefix, newPrefix)
				// Quick Launch pinned items; skipped where the folder does not exist.
				+ RepairFolder(Path.Combine(appData, @"Microsoft\Internet Explorer\Quick Launch\User Pinned"), oldPrefix, newPrefix);
		}

		/// <summary>
		/// Replaces a leading oldPrefix with newPrefix, case-insensitively. With
		/// acceptNoSlashVariant a value exactly equal to the old directory without
		/// its trailing separator is rewritten to the newPrefix value without its
		/// trailing separator. Otherwise returns false and output is null.
		/// </summary>
		public static bool TryRewritePrefix(string? input, string oldPrefix, string newPrefix, bool acceptNoSlashVariant, out string? output)
		{
			output = null;
			if (string.IsNullOrEmpty(input))
				return false;
			if (input.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
			{
				// Only the prefix is swapped and the remainder is kept as it is, so
				// "...(x86)\...\SelfServicePlugin\app.exe" becomes the same file name under the
				// native folder.
				output = newPrefix + input.Substring(oldPrefix.Length);
				return true;
			}
			if (acceptNoSlashVariant)
			{
				// A working directory is often stored without a trailing separator, so it would
				// never match oldPrefix, which ends in one; that is why only the working directory
				// call passes true.
				string oldWithoutSlash = oldPrefix.TrimEnd('\\');
				if (string.Equals(input, oldWithoutSlash, StringComparison.OrdinalIgnoreCase))
				{
					output = newPrefix.TrimEnd('\\');
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Computes a shortcut's new icon. An icon under oldPrefix is moved to
		/// newPrefix. A missing Windows Installer cached icon
		/// (localdrive:\...\Installer\{GUID}\file) of a shortcut whose target lies
		/// under newPrefix is replaced by the target itself with index 0.
		/// </summary>
		/// <param name="iconPath">The shortcut's current icon file, possibly empty.</param>
		/// <param name="iconIndex">The shortcut's current icon index.</param>
		/// <param name="iconFileExists">Whether iconPath exists on disk right now.</param>
		/// <param name="effectiveTarget">The shortcut's target as it will exist after the caller's rewrite.</param>
		/// <param name="outIconPath">The icon path to apply; only valid when true is returned.</param>
		/// <param name="outIconIndex">The icon index to apply; only valid when true is returned.</param>
		/// <returns>True when the shortcut's icon should be changed.</returns>
		public static bool TryRewriteIcon(
			string iconPath,
			int iconIndex,
			bool iconFileExists,
			string effectiveTarget,
			string oldPrefix,
			string newPrefix,
			out string outIconPath,
			out int outIconIndex)
		{
			outIconIndex = iconIndex;
			// A prefix move wins over the installer cache fallback, and the icon index is kept
			// because the file is only relocated.
			if (TryRewritePrefix(iconPath, oldPrefix, newPrefix, false, out outIconPath))
				return true;
			if (!iconFileExists
				&& IsReplaceableInstallerCacheIcon(iconPath, effectiveTarget, newPrefix))
			{
				// The fallback is used only when the cached icon is missing, so a cached icon that
				// still exists is left alone.
				outIconPath = effectiveTarget;
				outIconIndex = 0;
				return true;
			}
			return false;
		}

		/// <summary>
		/// True when iconPath is a Windows Installer cached icon on a local drive
		/// and effectiveTarget lies under newPrefix.
		/// </summary>
		public static bool IsReplaceableInstallerCacheIcon(string iconPath, string effectiveTarget, string newPrefix)
		{
			// The length check requires something after newPrefix, so a target equal to the
			// install folder itself never replaces the icon.
			return effectiveTarget != null && effectiveTarget.Length > newPrefix.Length
				&& effectiveTarget.StartsWith(newPrefix, StringComparison.OrdinalIgnoreCase)
				&& IsLocalDrivePath(iconPath)
				&& IsWindowsInstallerCacheIcon(iconPath);
		}

		/// <summary>
		/// True when iconPath contains "\Installer\{" followed by 36 characters,
		/// a closing brace and a path separator, the Windows Installer cache
		/// layout. Does not say anything about whether the file exists.
		/// </summary>
		public static bool IsWindowsInstallerCacheIcon(string iconPath)
		{
			if (string.IsNullOrEmpty(iconPath))
				return false;
			int guidOpen = iconPath.IndexOf(InstallerCacheMarker, StringComparison.OrdinalIgnoreCase);
			if (guidOpen < 0)
				return false;
			// filenameSep points just past the 36 GUID characters, so this expects the closing
			// brace there and a separator right after it, for example "\Installer\{<36
			// chars>}\icon.ico".
			int filenameSep = guidOpen + InstallerCacheMarker.Length + GuidLength;
			// The bounds check comes first so a path cut off inside the GUID cannot index past its
			// end.
			return filenameSep + 1 < iconPath.Length && iconPath[filenameSep] == '}' && iconPath[filenameSep + 1] == '\\';
		}

		/// <summary>
		/// Recursively rewrites targets, working directories and icons of .lnk
		/// files under folder. Reparse points are skipped to prevent recursion
		/// into redirected or inaccessible storage. Returns the number of
		/// rewritten shortcuts and the number that could not be repaired.
		/// </summary>
		public static ShortcutRepairResult RepairFolder(string folder, string oldPrefix, string newPrefix)
		{
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
				return default;
			// The root folder is checked as well as each entry, so a Desktop or Start Menu that is
			// itself a reparse point is never scanned.
			if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
				return default;
			var result = default(ShortcutRepairResult);
			try
			{
				foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
				{
					// Attributes are read before descending, so links and junctions inside the
					// tree are never followed and cannot cause loops.
					var entryAttributes = File.GetAttributes(entry);
					if (entryAttributes.HasFlag(FileAttributes.ReparsePoint))
						continue;
					if (entryAttributes.HasFlag(FileAttributes.Directory))
					{
						// The counts from subfolders are added into this folder's total, so one
						// result covers the whole tree.
						result += RepairFolder(entry, oldPrefix, newPrefix);
					}
					else if (entry.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
					{
						LnkOutcome outcome = RewriteLnkIfStale(entry, oldPrefix, newPrefix);
						if (outcome == LnkOutcome.Rewritten)
							result += new ShortcutRepairResult(rewritten: 1, failed: 0);
						else if (outcome == LnkOutcome.Failed)
							result += new ShortcutRepairResult(rewritten: 0, failed: 1);
					}
				}
			}
			catch (Exception ex)
			when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// A folder that could not be scanned counts as a failure so the
				// per-user pass is retried.
				Tracer.Install.Error(ex, "ShortcutPathMigration: could not scan {0}", folder);
				result += new ShortcutRepairResult(rewritten: 0, failed: 1);
			}
			return result;
		}

		private static int ParseAttempts(string? value, string version)
		{
			string prefix = version + "|";
			if (value == null || !value.StartsWith(prefix, StringComparison.Ordinal))
				return 0;
			return int.TryParse(value.Substring(prefix.Length), out int attempts) ? attempts : 0;
		}

		/// <summary>True for a rooted local-drive path ("X:\rest" with X a letter).</summary>
		private static bool IsLocalDrivePath(string path)
		{
			// Requiring more than three characters rules out a bare root such as "C:\" and
			// guarantees that Substring(0, 3) in IconFileExists is valid.
			return path != null && path.Length > 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\';
		}

		/// <summary>
		/// Whether an icon file exists. Only replaceable installer cache icons on
		/// fixed drives are checked; every other icon is trusted as-is.
		/// </summary>
		private static bool IconFileExists(string iconPath, string effectiveTarget, string newPrefix)
		{
			if (!IsReplaceableInstallerCacheIcon(iconPath, effectiveTarget, newPrefix))
				return true;
			var drive = new DriveInfo(iconPath.Substring(0, 3));
			// Removable and network drives are never probed and count as existing, so a cached
			// icon on them is never replaced.
			if (drive.DriveType != DriveType.Fixed)
				return true;
			return File.Exists(iconPath);
		}

		/// <summary>
		/// Reads a .lnk, rewrites its target path, working directory and/or icon
		/// location if stale, and saves it back only when something changed.
		/// The file is loaded with STGM_SHARE_DENY_NONE.
		/// </summary>
		private static LnkOutcome RewriteLnkIfStale(string path, string oldPrefix, string newPrefix)
		{
			IShellLinkW link = null!;
			try
			{
				link = (IShellLinkW)new CShellLink();
				var persistFile = (IPersistFile)link;
				persistFile.Load(path, STGM_SHARE_DENY_NONE);

				var pathSb = new StringBuilder(260);
				// SLGP_RAWPATH returns the stored target without expanding environment variables,
				// so only targets stored literally under oldPrefix match.
				link.GetPath(pathSb, pathSb.Capacity, out WIN32_FIND_DATAW _, SLGP_FLAGS.SLGP_RAWPATH);
				string currentPath = pathSb.ToString();
				bool changed = false;
				if (TryRewritePrefix(currentPath, oldPrefix, newPrefix, false, out string? rewrittenPath))
				{
					link.SetPath(rewrittenPath!);
					changed = true;
				}

				pathSb.Clear();
				link.GetWorkingDirectory(pathSb, pathSb.Capacity);
				if (TryRewritePrefix(pathSb.ToString(), oldPrefix, newPrefix, true, out string? rewrittenWorkingDir))
				{
					link.SetWorkingDirectory(rewrittenWorkingDir!);
					changed = true;
				}

				pathSb.Clear();
				link.GetIconLocation(pathSb, pathSb.Capacity, out int iconIndex);
				string iconLocation = pathSb.ToString();
				// The icon is judged against the target as it will be after rewriting, so a target
				// that moves from (x86) in this same pass can still qualify for the installer
				// cache fallback.
				string effectiveTarget = rewrittenPath ?? currentPath;
				if (iconLocation.Length > 0
					&& TryRewriteIcon(iconLocation, iconIndex, IconFileExists(iconLocation, effectiveTarget, newPrefix), effectiveTarget, oldPrefix, newPrefix, out string newIconLocation, out int newIconIndex))
				{
					link.SetIconLocation(newIconLocation, newIconIndex);
					changed = true;
				}

				if (!changed)
					return LnkOutcome.Unchanged;

				// The file is saved only when something changed, so shortcuts that are already
				// current are not rewritten on every pass.
				persistFile.Save(path, true);
				Tracer.Install.Trace("ShortcutPathMigration: rewrote {0} (target {1}, icon {2})", path, effectiveTarget, iconLocation);
				return LnkOutcome.Rewritten;
			}
			catch (Exception caught) when (caught is COMException || caught is UnauthorizedAccessException || caught is IOException)
			{
				Tracer.Install.Error(caught, "ShortcutPathMigration: could not rewrite {0}", path);
				// A failure is returned instead of thrown, so one bad shortcut does not stop the
				// rest of the folder and still makes the pass retry.
				return LnkOutcome.Failed;
			}
			finally
			{
				if (link != null && OperatingSystem.IsWindows())
					Marshal.ReleaseComObject(link);
			}
		}
	}
}
