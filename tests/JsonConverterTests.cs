using Newtonsoft.Json;
using Xunit;

namespace IxvaBex.Tests
{
    public class JsonConverterTests
    {
        [Theory]
        [InlineData("true", true)]
        [InlineData("\"True\"", true)]
        [InlineData("1", true)]
        [InlineData("\"0\"", false)]
        public void OwnSignInStatusIsReadFromTheStringItArrivesIn(string enabled, bool expected)
        {
            string inner = "{\"uauth_enabled\":" + enabled + ",\"uauth_username\":\"ann\",\"uauth_info\":{\"user\":\"ann\"},\"authorized_ovls\":[\"12\",\"x\",\"34\"]}";
            var message = JsonConvert.DeserializeObject<HIPOwnUAuthStatusMessage>(JsonConvert.SerializeObject(new { data = inner }));
            Assert.Equal(expected, message.data.uauth_enabled);
            Assert.Equal("ann", message.data.uauth_info.user);
            Assert.Equal(new long[] { 12, 34 }, message.data.AuthorizedOvlsAsIds());
        }

        [Fact]
        public void NoAuthorizedOverlaysGiveNoIds()
        {
            Assert.Empty(new OwnUAuthStatus().AuthorizedOvlsAsIds());
            Assert.Empty(new PeerUAuthStatuses().AuthorizedOvlsAsIds());
        }

        [Fact]
        public void StatusDetailsAreReadFromTheirString()
        {
            string details = "{\"localPeerID\":1,\"peers\":[{\"id\":1,\"airwall_name\":\"here\",\"enabled\":\"1\"},{\"id\":2,\"airwall_name\":\"there\",\"enabled\":0}],"
                + "\"overlays\":[{\"oid\":5,\"name\":\"ovl\"}],\"policies\":[],\"remote_devices\":[]}";
            var feed = JsonConvert.DeserializeObject<HIPServiceStatusFeed>(JsonConvert.SerializeObject(new { status = "running", details }));
            Assert.Equal("1=>peers#=2,overlay#=1,policies#=0,remote_devices#=0)", feed.details.ToString());
            Assert.True(feed.details.peers[0].enabled);
            Assert.False(feed.details.peers[1].enabled);
        }
    }
}
