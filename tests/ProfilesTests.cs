using System.IO;
using URLHelperUtil;
using Xunit;

namespace IxvaBex.Tests
{
    public class ProfilesTests : TempFolder
    {
        [Fact]
        public void AProfileFromALinkIsSavedForTheSetupToolAndFoundAgain()
        {
            Directory.CreateDirectory(FilePath("profiles", "factory"));
            File.WriteAllLines(FilePath("profiles", "factory", "ebox.conf"), new[] { "# factory", "log_level=1" });
            ProfilesCollection.Init(dir);
            var profiles = ProfilesCollection.instance;

            Profile profile = profiles.makeNewUserProfile(profiles.FactorySettingsProfile, "Work");
            profile.ActivationCode = "CODE-1";
            profile.SetHostsWithSingleLine("a.example:9000,b.example");
            profile.Save();
            profiles.SetCurrentProfile(profile);

            Assert.Equal(new[] { "map_uri=https://a.example:9000", "map_uri_2=https://b.example:8096" },
                File.ReadAllLines(FilePath("profiles", "Work", "mapconfig.static")));
            Assert.Equal(0, URLHelperProgramTests.Run("LOAD_ACODE", profile.GetPathInProfile("ebox.conf"), FilePath("code")));
            Assert.Equal("CODE-1", File.ReadAllText(FilePath("code")));
            Assert.Contains("log_level=1", File.ReadAllLines(profile.GetPathInProfile("ebox.conf")));

            ProfilesCollection.Init(dir);
            Profile found = ProfilesCollection.instance.FindProfileWithActivationCode("CODE-1");
            Assert.Equal(("Work", "https://a.example:9000,https://b.example:8096"), (found.Name, found.Hosts));
            Assert.Same(found, ProfilesCollection.instance.CurrentProfile);
            Assert.Null(ProfilesCollection.instance.FindProfileWithActivationCode("OTHER"));
            Assert.Equal("Work 2", ProfilesCollection.instance.makeNewUserProfile(found, "Work").Name);
        }

        [Theory]
        [InlineData("conductor.example:9443", 9443)]
        [InlineData("conductor.example", URLHelper.defaultMapPort)]
        [InlineData("", URLHelper.defaultMapPort)]
        public void ConductorPortIsTheFirstConductorsOrTheDefault(string hosts, int port)
        {
            var profile = new Profile(dir);
            profile.SetHostsWithSingleLine(hosts);
            Assert.Equal(port, profile.ConductorPort);
        }

        [Theory]
        [InlineData("conductor.example", true, "conductor.example", 8096)]
        [InlineData("https://conductor.example:9443/", true, "conductor.example", 9443)]
        [InlineData("10.1.2.3:444", true, "10.1.2.3", 444)]
        [InlineData("https://conductor.example", false, null, 8096)]
        [InlineData("conductor.example:http", true, null, 8096)]
        [InlineData("conductor.example/path", true, null, 8096)]
        public void HostIsTakenFromAHostOrUrl(string text, bool allowScheme, string host, int port)
        {
            int parsedPort = 8096;
            string parsed = text;
            Assert.Equal(host != null, URLHelper.getHostFromString(ref parsed, allowScheme, ref parsedPort));
            Assert.Equal((host ?? text, port), (parsed, parsedPort));
        }
    }
}
