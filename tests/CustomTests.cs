/*
 * Tests the installer custom action against a fresh temporary directory: the constructor creates
 * it and Dispose deletes it with its contents, so each test starts empty. NewCustom builds the
 * action the way the example host does, setting installDir first and then the given parameters.
 * Install is checked for the keyword file read as UTF-16 and the ini read as Shift-JIS, and for
 * leaving the directory empty when the keyword is rejected. Uninstall is checked to delete the
 * listed files only at the top level, and to keep them for the older versions and upgrade cases
 * given. Util.CheckInputData's length and character rules are tested on their own.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Text;
using Xunit;

namespace TCMS_Client.Tests
{
    public class CustomTests : IDisposable
    {
        private static readonly string[] UninstalledFiles = { "tcmsdata", "conf.ini", "err.log", "send_data.htm", "Uninstall.vbs" };
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// directory name.
        /// </summary>
        private readonly string installDir = Path.Combine(Path.GetTempPath(), "tcms-test-" + Guid.NewGuid().ToString("N"));

        public CustomTests()
        {
            Directory.CreateDirectory(installDir);
        }

        public void Dispose()
        {
            Directory.Delete(installDir, true);
        }

        // Fills Context.Parameters directly, as the host does.
        private Custom NewCustom(params string[] nameValues)
        {
            Custom custom = new Custom();
            custom.Context = new InstallContext();
            custom.Context.Parameters["installDir"] = installDir;
            // Expects an even count: each name at an even index is followed by its value.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                custom.Context.Parameters[nameValues[i]] = nameValues[i + 1];
            }
            return custom;
        }

        private void WriteUninstalledFiles()
        {
            foreach (string name in UninstalledFiles)
            {
                File.WriteAllText(Path.Combine(installDir, name), "x");
            }
        }

        [Fact]
        public void InstallWritesEncodedKeywordAndIni()
        {
            NewCustom("keyWord", "abcd1234").Install(new Hashtable());

            Assert.Equal(new[] { "dfWd2PLr0dp4Wdz9owYKHrbt+vFOt5PP" }, File.ReadAllLines(Path.Combine(installDir, "tcmsdata"), Encoding.Unicode));
            Assert.Equal(new[] { "[ENV]", "server=", "mode=client" }, File.ReadAllLines(Path.Combine(installDir, "conf.ini"), Encoding.GetEncoding("shift-jis")));
        }

        [Fact]
        public void InstallWithInvalidKeywordThrowsAndWritesNothing()
        {
            ApplicationException ex = Assert.Throws<ApplicationException>(() => NewCustom("keyWord", "ab").Install(new Hashtable()));

            Assert.Contains("キーワードが不正です", ex.Message);
            Assert.Empty(Directory.GetFileSystemEntries(installDir));
        }

        [Fact]
        public void UninstallDeletesOnlyTopLevelInstalledFiles()
        {
            WriteUninstalledFiles();
            // other.txt is a top-level file not in the list, so it must survive the uninstall.
            File.WriteAllText(Path.Combine(installDir, "other.txt"), "x");
            string subDir = Directory.CreateDirectory(Path.Combine(installDir, "sub")).FullName;
            // A listed name placed in a subdirectory checks that deletion does not recurse.
            File.WriteAllText(Path.Combine(subDir, "conf.ini"), "x");

            NewCustom("pVersion", "3.4.0000").Uninstall(new Hashtable());

            Assert.Equal(new[] { Path.Combine(installDir, "other.txt") }, Directory.GetFiles(installDir));
            Assert.True(File.Exists(Path.Combine(subDir, "conf.ini")));
        }

        [Theory]
        [InlineData("pVersion", "3.3.0000")]
        [InlineData("pVersion", "3.3.0101")]
        [InlineData("pUpgradingProductcode", "{00000000-0000-0000-0000-000000000000}")]
        public void UninstallKeepsFilesForOldVersionsAndUpgrades(string name, string value)
        {
            WriteUninstalledFiles();

            NewCustom(name, value).Uninstall(new Hashtable());

            Assert.Equal(UninstalledFiles.Length, Directory.GetFiles(installDir).Length);
        }

        [Fact]
        public void CheckInputDataAcceptsOnlyFourToTwentyAsciiLettersOrDigits()
        {
            Util util = new Util();
            foreach (string valid in new[] { "Ab12", "Abcdefghij1234567890" })
            {
                // Copied to a local because a foreach iteration variable cannot be passed by ref.
                string input = valid;
                Assert.True(util.CheckInputData(ref input), valid);
            }
            // Failing cases: 3 characters, 21 characters, a '!', a full-width letter that is not
            // ASCII, and a trailing newline.
            foreach (string invalid in new[] { "Ab1", "Abcdefghij12345678901", "Ab12!", "Ａb12", "abcd\n" })
            {
                string input = invalid;
                Assert.False(util.CheckInputData(ref input), invalid);
            }
        }
    }
}
