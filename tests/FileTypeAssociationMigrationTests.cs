/*
 * Tests the registry side of the file type association repair against real keys under the current
 * user, cleaning them up in finally blocks. Both repair entry points are exercised: RepairProgIds
 * on a stand-alone classes key, and RepairStaleDefaultHandler on an extension's OpenWithProgIds
 * list under Software\Classes. Theories pin the helpers the repair relies on: reading and
 * replacing a command's executable, prefix replacement, and recognising the app's own prog IDs.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Lanrora.Install.Tests
{
    public class FileTypeAssociationMigrationTests
    {
        private const string Classes = @"Software\Classes\";

        [Fact]
        public void RepairProgIdsRewritesOnlyLanroraProgIdsAndKeepsTheValueKind()
        {
            // The classes root is a private test key, so the repair works on a copy and never
            // touches the user's real associations.
            const string testKey = @"Software\LanroraTests\Classes";
            try
            {
                using RegistryKey classes = Registry.CurrentUser.CreateSubKey(testKey);
                // Three names carry the app's prefixes, one of them behind a Disabled. prefix.
                // Other.App is the control and must stay unchanged.
                foreach (string progId in new[] { "Lanrora.App", "LanroraDefaultFTA.Doc", "Disabled.Lanrora.Old", "Other.App" })
                {
                    using (RegistryKey command = classes.CreateSubKey(progId + @"\shell\open\command"))
                        command.SetValue(null, "\"" + Fixtures.OldDir + "app.exe\" \"%1\"");
                }
                using (RegistryKey icon = classes.CreateSubKey(@"Lanrora.App\DefaultIcon"))
                    icon.SetValue(null, Fixtures.OldDir + "app.exe,0", RegistryValueKind.ExpandString);

                // The expected count of 4 is the three matching open commands plus the one
                // DefaultIcon value.
                ShortcutRepairResult result = FileTypeAssociationMigration.RepairProgIds(classes, Fixtures.OldDir, Fixtures.NewDir);

                Assert.Equal(4, result.Rewritten);
                Assert.Equal(0, result.Failed);
                foreach (string progId in new[] { "Lanrora.App", "LanroraDefaultFTA.Doc", "Disabled.Lanrora.Old" })
                {
                    using RegistryKey command = classes.OpenSubKey(progId + @"\shell\open\command")!;
                    Assert.Equal("\"" + Fixtures.NewDir + "app.exe\" \"%1\"", command.GetValue(null));
                }
                using (RegistryKey icon = classes.OpenSubKey(@"Lanrora.App\DefaultIcon")!)
                {
                    // DoNotExpandEnvironmentNames returns the stored text as written, so the
                    // assertion checks the rewritten path itself rather than an expansion of it.
                    Assert.Equal(Fixtures.NewDir + "app.exe,0", icon.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    // The repair must write the value back with its original kind, not turn an
                    // ExpandString into a plain string.
                    Assert.Equal(RegistryValueKind.ExpandString, icon.GetValueKind(null));
                }
                using (RegistryKey other = classes.OpenSubKey(@"Other.App\shell\open\command")!)
                    Assert.Equal("\"" + Fixtures.OldDir + "app.exe\" \"%1\"", other.GetValue(null));
            }
            finally
            {
                // Passing false lets the cleanup succeed even when an earlier failure left the key
                // uncreated.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\LanroraTests", false);
            }
        }

        [Fact]
        public void RepairStaleDefaultHandlerRewritesOnlyHandlersWhoseLocalExecutableIsGone()
        {
            using var temp = new TempFolder();
            File.WriteAllText(temp["new.exe"], "");
            File.WriteAllText(temp["new.ico"], "");
            // Only the first handler is stale: its local executable does not exist. The second
            // points at a file made above, and the third is a network path that is also absent but
            // must be left alone.
            var handlers = new[]
            {
                ("LanroraDefaultFTA.Stale", "\"" + temp["gone.exe"] + "\" /open \"%1\""),
                ("LanroraDefaultFTA.Live", "\"" + temp["new.exe"] + "\" \"%1\""),
                ("LanroraDefaultFTA.Unc", @"\\server\share\gone.exe %1"),
            };
            try
            {
                using (RegistryKey openWith = Registry.CurrentUser.CreateSubKey(Classes + @".lanroratest\OpenWithProgIds"))
                {
                    foreach (var (progId, command) in handlers)
                    {
                        // OpenWithProgIds lists its handlers as value names with empty data; the
                        // command itself lives under each prog ID's own key.
                        openWith.SetValue(progId, "");
                        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + progId + @"\shell\open\command");
                        key.SetValue(null, command);
                    }
                }

                Assert.True(FileTypeAssociationMigration.RepairStaleDefaultHandler(".lanroratest", temp["new.exe"], temp["new.ico"]));

                // Only the executable changes; the /open switch and the quoted %1 operand survive.
                // The stale handler also gets a DefaultIcon pointing at the new icon.
                Assert.Equal("\"" + temp["new.exe"] + "\" /open \"%1\"", CommandOf("LanroraDefaultFTA.Stale"));
                using (RegistryKey icon = Registry.CurrentUser.OpenSubKey(Classes + @"LanroraDefaultFTA.Stale\DefaultIcon")!)
                    Assert.Equal(temp["new.ico"], icon.GetValue(null));
                Assert.Equal(handlers[1].Item2, CommandOf("LanroraDefaultFTA.Live"));
                Assert.Equal(handlers[2].Item2, CommandOf("LanroraDefaultFTA.Unc"));
                // An empty extension names no key, so the call reports that it repaired nothing.
                Assert.False(FileTypeAssociationMigration.RepairStaleDefaultHandler("", temp["new.exe"], temp["new.ico"]));
            }
            finally
            {
                // These keys sit in the user's real Classes tree, so each prog ID is removed
                // separately as well as the extension key.
                Registry.CurrentUser.DeleteSubKeyTree(Classes + ".lanroratest", false);
                foreach (var (progId, _) in handlers)
                    Registry.CurrentUser.DeleteSubKeyTree(Classes + progId, false);
            }
        }

        private static object? CommandOf(string progId)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(Classes + progId + @"\shell\open\command")!;
            return key.GetValue(null);
        }

        /// <summary>
        /// A quoted executable may hold spaces and comes back without its quotes. An unquoted one
        /// ends at the first space, and leading blanks are skipped. The replacement is always
        /// quoted and keeps the operands: "  C:\a\x.exe %1" becomes the quoted new path followed by
        /// " %1". An unclosed quote yields no executable and leaves the command as it was.
        /// </summary>
        [Theory]
        [InlineData("\"C:\\a b\\x.exe\" \"%1\"", "C:\\a b\\x.exe", "\"C:\\new.exe\" \"%1\"")]
        [InlineData("  C:\\a\\x.exe %1", "C:\\a\\x.exe", "\"C:\\new.exe\" %1")]
        [InlineData("\"C:\\a b\\x.exe %1", null, "\"C:\\a b\\x.exe %1")]
        public void CommandExecutableIsReadAndReplacedKeepingTheOperands(string command, string? executable, string replaced)
        {
            Assert.Equal(executable, FileTypeAssociationMigration.GetCommandExecutable(command));
            Assert.Equal(replaced, FileTypeAssociationMigration.ReplaceCommandExecutable(command, @"C:\new.exe"));
        }

        [Fact]
        public void TryReplacePrefixReplacesEveryOccurrenceInAnyCase()
        {
            // Unlike a leading-prefix rewrite, every occurrence anywhere in the text is replaced,
            // matched without regard to case. Both paths in this icon-style value change.
            Assert.True(FileTypeAssociationMigration.TryReplacePrefix(@"c:\OLD\a.exe,C:\old\b.ico", @"C:\old\", @"C:\new\", out string output));
            Assert.Equal(@"C:\new\a.exe,C:\new\b.ico", output);
            // With no match the result is false and the output is the input unchanged, not null.
            Assert.False(FileTypeAssociationMigration.TryReplacePrefix(@"C:\other\a.exe", @"C:\old\", @"C:\new\", out output));
            Assert.Equal(@"C:\other\a.exe", output);
        }

        /// <summary>
        /// Matching ignores case and accepts either of the app's prefixes, also behind Disabled.;
        /// the dot after the prefix is required, so LanroraApp fails.
        /// </summary>
        [Theory]
        [InlineData("Lanrora.App", true)]
        [InlineData("lanroradefaultfta.Doc", true)]
        [InlineData("Disabled.Lanrora.App", true)]
        [InlineData("Disabled.Other.App", false)]
        [InlineData("LanroraApp", false)]
        [InlineData("", false)]
        public void IsSelfServiceProgIdMatchesLanroraProgIdsAlsoWhenDisabled(string name, bool expected)
        {
            Assert.Equal(expected, FileTypeAssociationMigration.IsSelfServiceProgId(name));
        }
    }
}
