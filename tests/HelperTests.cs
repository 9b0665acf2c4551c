/*
 * Tests small helpers: the live registry wrapper behind Env.Registry, LauncherFileList, and the
 * Distinct, Chop and ChopLast extensions. Each test pins edge behaviour a caller leans on, such as
 * calls on missing keys, duplicates, and null input.
 */
using System;
using System.Linq;
using Lanrora.Install.Extensions;
using Xunit;

namespace Lanrora.Install.Tests
{
    public class HelperTests
    {
        [Fact]
        public void LiveRegistryReadsWritesAndDeletesUnderTheCurrentUser()
        {
            const string testKey = @"Software\LanroraTests";
            IRegistryKey user = Env.Registry.CurrentUser;
            try
            {
                // A missing key gives null and false, and deleting its tree does not throw; the
                // repair code can call these without checking first.
                Assert.Null(user.OpenSubKey(testKey + @"\Missing"));
                Assert.False(user.HasSubKey(testKey + @"\Missing"));
                user.DeleteSubKeyTree(testKey + @"\Missing");

                using IRegistryKey key = user.CreateSubKey(testKey);
                key.SetOrDeleteValue("Name", "value");
                Assert.Equal("value", key.GetValue("Name"));
                // The second call deletes an absent value, which must also pass quietly.
                key.SetOrDeleteValue("Name", null);
                key.SetOrDeleteValue("Name", null);
                Assert.Null(key.GetValue("Name"));
                Assert.True(user.HasSubKey(testKey));
            }
            finally
            {
                user.DeleteSubKeyTree(testKey);
            }
            Assert.False(user.HasSubKey(testKey));
        }

        [Fact]
        public void LauncherFileListKeepsOrderAndDuplicatesAndRefusesAddingWhileEnumerating()
        {
            var list = new LauncherFileList();
            list.Add(@"C:\b.lnk");
            list.Add(@"C:\a.lnk");
            list.Add(@"C:\b.lnk");

            // Insertion order and the duplicate are both kept, unlike a set.
            Assert.Equal(new[] { @"C:\b.lnk", @"C:\a.lnk", @"C:\b.lnk" }, list.ToArray());
            // Adding inside a foreach over the same list must throw, not loop or skip items.
            Assert.Throws<InvalidOperationException>(() =>
            {
                foreach (string file in list)
                    list.Add(file);
            });
        }

        [Fact]
        public void DistinctTestsEqualityWithTheLambdaAlone()
        {
            string[] names = { "App.lnk", "app.LNK", "Other.lnk" };

            // The first of two equal items is kept, so "App.lnk" survives and "app.LNK" goes. The
            // equality used comes only from the lambda, with no hash code of its own.
            Assert.Equal(new[] { "App.lnk", "Other.lnk" },
                names.Distinct((a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Chop splits at the first separator: "a=b=c" gives ("a", "b=c"), and ChopLast gives
        /// ("a=b", "c"). Without a separator, Chop puts the whole text first and ChopLast puts it
        /// second. Null gives two empty strings for both.
        /// </summary>
        [Theory]
        [InlineData("a=b=c", "a", "b=c", "a=b", "c")]
        [InlineData("abc", "abc", "", "", "abc")]
        [InlineData(null, "", "", "", "")]
        public void ChopSplitsAtTheFirstAndChopLastAtTheLastSeparator(string? s, string fst, string snd, string lastFst, string lastSnd)
        {
            // The ! only silences the nullable warning; the null row really calls the extensions
            // on null.
            Assert.Equal((fst, snd), (s!.Chop('=').Fst, s!.Chop('=').Snd));
            Assert.Equal((lastFst, lastSnd), (s!.ChopLast('=').Fst, s!.ChopLast('=').Snd));
        }
    }
}
