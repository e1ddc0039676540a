using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxvaBex.Tests
{
    public class ThisDeviceTests
    {
        /// <summary>
        /// Json.NET accepts the single quotes. Peer 1 is the local one, and peer 3 has an lsi and
        /// reaches through peer 2 as its relay.
        /// </summary>
        const string Details = "{'localPeerID':1,'peers':["
            + "{'id':1,'airwall_name':'here','ul_ip':'192.0.2.1','relays':[]},"
            + "{'id':2,'airwall_name':'relay','ul_ip':'192.0.2.2','relays':[]},"
            + "{'id':3,'airwall_name':'far','lsi':'198.51.100.3','enabled':true,'relays':[2]}],"
            + "'overlays':[],'policies':[],'remote_devices':[]}";

        /// <summary>
        /// One context per peer, keyed by that peer's id.
        /// </summary>
        static List<PeerDataContext> Contexts(PeerData details)
        {
            return details.peers.Select(p => new PeerDataContext(p.id, p)).ToList();
        }

        [Fact]
        public void ThePeersAreKeptWithTheLocalOneApart()
        {
            ThisDeviceDataContext.Init();
            var device = ThisDeviceDataContext.instance;
            var details = JsonConvert.DeserializeObject<PeerData>(Details);

            Assert.True(device.SetPeerDataContexts(Contexts(details), details.localPeerID));
            Assert.Equal("here", device.LocalPeer.AirwallName);
            Assert.Equal("relay", device.GetAirwallOfId(2).AirwallName);
            Assert.Null(device.GetAirwallOfId(9));

            // The device names its airwall as "far", which must resolve to peer 3 below.
            device.SetDeviceDataContexts(new List<DeviceDataContext> { new DeviceDataContext(0, "10.9.0.5", "printer", "far") });
            Assert.Equal(3, device.Devices.Single().ManagingHIPService.Id);
            Assert.True(device.Devices.Single().IsOnline);

            // Peers leaves out the local peer and keeps the order given.
            device.SyncPeers(details.peers);
            Assert.Equal(new[] { "relay", "far" }, device.Peers.Select(p => p.AirwallName));
            // Syncing a shorter list drops the peer that is no longer there.
            device.SyncPeers(details.peers.Where(p => p.id != 2).ToList());
            Assert.Equal(new[] { "far" }, device.Peers.Select(p => p.AirwallName));

            PeerDataContext far = device.GetAirwallOfId(3);
            far.RepopulateIPs();
            // The peer's own lsi comes first, then the ul_ip of its relay, peer 2.
            Assert.Equal(new[] { "198.51.100.3", "192.0.2.2" }, far.IPs.Select(ip => ip.Address));
            device.IP = "10.0.0.1";
            // The local peer is repopulated before the device, whose list is expected to end with
            // the local peer's address.
            device.LocalPeer.RepopulateIPs();
            device.RepopulateIPs();
            Assert.Equal(new[] { "10.0.0.1", "192.0.2.1" }, device.IPs.Select(ip => ip.Address));
        }

        [Fact]
        public void ANewPeerIsFoundByItsOwnAddressBeforeItsListIsFilled()
        {
            ThisDeviceDataContext.Init();
            // Index 2 is "far", and its IPs were never repopulated, so only its lsi can match; the
            // relay's address is not yet in the list.
            PeerDataContext far = Contexts(JsonConvert.DeserializeObject<PeerData>(Details))[2];
            Assert.True(new CollectionFilter { FilterString = "198.51" }.CustomFilter(far));
            Assert.False(new CollectionFilter { FilterString = "192.0.2.2" }.CustomFilter(far));
        }

        [Fact]
        public void TheStatusFieldsTellBindingsOfEachChange()
        {
            ThisDeviceDataContext.Init();
            var device = ThisDeviceDataContext.instance;
            var changed = new List<string>();
            device.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            device.SetFWMode(true);
            // Setting the same mode again must raise no second notification.
            device.SetFWMode(true);
            device.CanChangeFirewallMode = true;
            device.UnderIP = "192.0.2.9";
            Assert.Equal(new[] { "FirewallMode", "CanChangeFirewallMode", "UnderIP" }, changed);
        }

        [Fact]
        public void DetailsWithoutTheLocalPeerAreRefused()
        {
            ThisDeviceDataContext.Init();
            var details = JsonConvert.DeserializeObject<PeerData>(Details);
            // No peer has id 42.
            Assert.False(ThisDeviceDataContext.instance.SetPeerDataContexts(Contexts(details), 42));
        }

        [Fact]
        public void APolicyIsAuthorizedOnlyWhenListed()
        {
            ThisDeviceDataContext.Init();
            var device = ThisDeviceDataContext.instance;
            Assert.False(device.AuthorizedInPolicy(5));
            // Ids arrive as strings and are turned into numbers; only 5 is listed.
            device.authorized_ovls = new OwnUAuthStatus { authorized_ovls = new List<string> { "5" } }.AuthorizedOvlsAsIds();
            Assert.True(device.AuthorizedInPolicy(5));
            Assert.False(device.AuthorizedInPolicy(6));
        }
    }
}
