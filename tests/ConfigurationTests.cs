/*
 * Checks reading app settings from the configuration file, finding the bin and per-user data
 * directories, and saving and loading a SettingsProvider subclass. The settings test leaves no
 * file and no cached instance behind.
 */
using System;
using System.IO;
using Telrovik.Utils.Settings;
using Xunit;

namespace Telrovik.Utils.Tests
{
    /// <summary>
    /// Under Mono, ConfigurationManager.AppSettings comes back empty once the per-user
    /// configuration was opened (PathUtils.AppDataDirectory), so everything that touches it stays
    /// in this class, behind a first read of GlobalConfiguration.AppSettings.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test first reads
        /// GlobalConfiguration.AppSettings.
        /// </summary>
        public ConfigurationTests()
        {
            Assert.NotNull(GlobalConfiguration.AppSettings);
        }

        [Fact]
        public void AppSettingsAreReadFromTheConfigFile()
        {
            Assert.Equal("Hallo", GlobalConfiguration.AppSettings["Greeting"]);
            Assert.True(GlobalConfiguration.AppSettings.ContainsKey("Greeting"));
            Assert.False(GlobalConfiguration.AppSettings.ContainsKey("Missing"));
        }

        [Fact]
        public void PathUtilsFindsTheBinAndAppDataDirectories()
        {
            Assert.Equal(Path.GetDirectoryName(typeof(ConfigurationTests).Assembly.Location), PathUtils.BinDirectory);
            Assert.True(Directory.Exists(PathUtils.AppDataDirectory));
        }

        [Fact]
        public void SettingsAreSavedToAppDataAndLoadedAgain()
        {
            // The default save location is the type name plus .xml in the per-user data directory;
            // the finally block deletes it.
            var file = Path.Combine(PathUtils.AppDataDirectory, nameof(TestSettings) + ".xml");
            try
            {
                var settings = TestSettings.Default;
                settings.Name = "gespeichert";
                // Save writes the current Default, and Reset drops the cached instance. The next
                // Default is therefore loaded from the file as a new object with the saved Name.
                TestSettings.Save();
                TestSettings.Reset();

                Assert.NotSame(settings, TestSettings.Default);
                Assert.Equal("gespeichert", TestSettings.Default.Name);

                var other = Path.GetTempFileName();
                // Save and Load also accept an explicit path.
                new TestSettings { Name = "anders" }.Save(other);
                Assert.Equal("anders", TestSettings.Load(other).Name);
                File.Delete(other);
            }
            finally
            {
                File.Delete(file);
                TestSettings.Reset();
            }

            // With the file gone and the cache reset, Default is a fresh instance with no Name.
            Assert.Null(TestSettings.Default.Name);
            // A type without Serializable is refused with NotSupportedException, here even though
            // the file no longer exists.
            Assert.Throws<NotSupportedException>(() => UnmarkedSettings.Load(file));
        }

        [Serializable]
        public class TestSettings : SettingsProvider<TestSettings>
        {
            public string Name { get; set; }
        }

        public class UnmarkedSettings : SettingsProvider<UnmarkedSettings>
        {
        }
    }
}
