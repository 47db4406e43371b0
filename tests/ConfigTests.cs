/*
 * Checks that ConfigFile looks profiles up by name and numbers taken names. Checks that
 * ConfigFileHandler saves a file whose bytes lack the text ConfigFile and still loads back every
 * field. Checks that an unreadable or missing file loads as an empty config.
 */
using System.IO;
using System.Text;
using velnoTro;
using Xunit;

namespace velnoTro.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Builds a config whose profiles appear in the same order as the given names.
        /// </summary>
        private static ConfigFile WithProfiles(params string[] names)
        {
            ConfigFile config = new ConfigFile();
            foreach (string name in names)
            {
                Profile profile = new Profile();
                profile.ProfileName = name;
                config.Profiles.Add(profile);
            }
            return config;
        }

        [Fact]
        public void GetProfileFindsByNameAndGivesNullForUnknown()
        {
            ConfigFile config = WithProfiles("home", "office");
            // Assert.Same requires the stored instance itself, not an equal copy.
            Assert.Same(config.Profiles[1], config.GetProfile("office"));
            Assert.Null(config.GetProfile("cafe"));
        }

        [Fact]
        public void GetAvailableProfileNameNumbersTakenNames()
        {
            Assert.Equal("vpn", WithProfiles("other").GetAvailableProfileName("vpn"));
            Assert.Equal("vpn(1)", WithProfiles("vpn").GetAvailableProfileName("vpn"));
            // With vpn and vpn(1) both taken, numbering moves on to 2.
            Assert.Equal("vpn(2)", WithProfiles("vpn", "vpn(1)").GetAvailableProfileName("vpn"));
        }

        [Fact]
        public void SavedConfigIsEncryptedAndLoadsBack()
        {
            string path = Path.GetTempFileName();
            ConfigFile config = WithProfiles("home", "office");
            config.UseProxy = true;
            config.ProxyAddress = "proxy.example";
            config.ProxyPort = 3128;
            ConfigFileHandler.SaveConfig(config, path);

            // The raw bytes, read as UTF-8, must not contain the root element name, so the file is
            // not plain XML.
            Assert.DoesNotContain("ConfigFile", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            ConfigFile loaded = ConfigFileHandler.LoadConfig(path);
            File.Delete(path);
            Assert.Equal(new string[] { "home", "office" }, loaded.Profiles.ConvertAll(delegate(Profile p) { return p.ProfileName; }));
            Assert.True(loaded.UseProxy);
            Assert.Equal("proxy.example", loaded.ProxyAddress);
            Assert.Equal(3128, loaded.ProxyPort);
        }

        [Fact]
        public void MissingOrJunkFileLoadsAsEmptyConfig()
        {
            string path = Path.GetTempFileName();
            // Plain XML without encryption counts as junk and must yield no profiles, not an
            // exception.
            File.WriteAllText(path, "<ConfigFile>not encrypted</ConfigFile>");
            Assert.Empty(ConfigFileHandler.LoadConfig(path).Profiles);
            File.Delete(path);
            // After the delete the same path no longer exists, which covers the missing-file case.
            Assert.Empty(ConfigFileHandler.LoadConfig(path).Profiles);
        }
    }
}
