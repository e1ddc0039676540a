using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IxvaBex.Tests
{
    public class PipeClientTests
    {
        [Fact]
        public async Task CommandsArriveAsOneJsonObjectALine()
        {
            string name = "ixvabex-test-" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut))
            {
                Task waiting = server.WaitForConnectionAsync();
                var client = new PipeClient(name);
                client.Connect();
                await waiting;
                Assert.True(client.isConnected());

                client.Send(PipeClient.PIPE_CMD_OPEN);
                client.SendFlagCommand(PipeClient.PIPE_CMD_TOGGLE_FW_MODE, true);
                var reader = new StreamReader(server);
                Assert.True(JToken.DeepEquals(JObject.Parse("{'cmd':'Open','data':null}"), JObject.Parse(reader.ReadLine())));
                Assert.True(JToken.DeepEquals(JObject.Parse("{'cmd':'ToggleFwMode','data':true}"), JObject.Parse(reader.ReadLine())));
                client.Close();
                Assert.False(client.isConnected());
            }
        }

        [Fact]
        public void AServiceThatEndsThePipePutsTheStatusBackToWaiting()
        {
            string name = "ixvabex-test-" + Guid.NewGuid().ToString("N");
            var client = new PipeClient(name);
            // RunningServiceInfo's constructor needs WPF, so the test hands in one made without it.
            var info = (RunningServiceInfo)FormatterServices.GetUninitializedObject(typeof(RunningServiceInfo));
            typeof(PipeClient).GetField("info", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, new Lazy<RunningServiceInfo>(() => info));
            info.SetStatus(HIPStatus.CanCommunicate);
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut))
            {
                Task waiting = server.WaitForConnectionAsync();
                client.Connect();
                waiting.Wait();
                Assert.Same(info, client.runningServiceInfo);
            }
            for (int i = 0; i < 250 && info.Status != HIPStatus.WaitingForService; i++)
                Thread.Sleep(20);
            Assert.Equal(HIPStatus.WaitingForService, info.Status);
            Assert.False(client.isConnected());
        }

        [Fact]
        public void ConnectWithNoServiceLeavesItUnconnected()
        {
            var client = new PipeClient("ixvabex-test-none-" + Guid.NewGuid().ToString("N"));
            client.Connect();
            Assert.False(client.isConnected());
            Assert.Throws<IOException>(() => client.Send(PipeClient.PIPE_CMD_CLOSE));
        }

        static List<object> ReadAll(params string[] lines)
        {
            var messages = new List<object>();
            PipeClient.ReadLines(new StringReader(string.Join("\n", lines)), messages.Add);
            return messages;
        }

        [Fact]
        public void EachIncomingKindIsReadIntoItsClass()
        {
            var messages = ReadAll(
                "{'type':'status','status':'running','state':1,'dev_ip':'10.0.0.2','device_id':'dev-1','fw_mode':true,'details':'{\"localPeerID\":7}'}",
                "{'type':'map_status','data':{'connected':true}}",
                "{'type':'oidc_url','url':'https://sso.example/login'}",
                "{'type':'uauth_status','data':'{\"uauth_username\":\"ann\"}'}",
                "{'type':'request','kind':'uauth','additionalData':{'providers':'[\"userpass\"]'}}",
                "{'type':'reply_confirmation','kind':'provisioning','error_code':2,'error_message':'no config','session_timeout':30}");

            var status = Assert.IsType<HIPServiceStatusFeed>(messages[0]);
            Assert.Equal(("running", 1, "10.0.0.2", "dev-1", true, 7L), (status.status, status.state, status.device_ip, status.device_ID, status.fw_mode, status.details.localPeerID));
            Assert.True(Assert.IsType<HIPMapStatusFeed>(messages[1]).data.connected);
            Assert.Equal("https://sso.example/login", Assert.IsType<HIPOIDCURLMessageMessage>(messages[2]).url);
            Assert.Equal("ann", Assert.IsType<HIPOwnUAuthStatusMessage>(messages[3]).data.uauth_username);
            var request = Assert.IsType<ServiceRequestItem>(messages[4]);
            Assert.Equal((HIPServiceRequestKind.uauth, "[\"userpass\"]"), (request.kind, request.additionalData["providers"]));
            var (kind, message, timeout) = Assert.IsType<ValueTuple<HIPServiceRequestKind, HIPErrorMessage, int>>(messages[5]);
            Assert.Equal((HIPServiceRequestKind.provisioning, GUIErrorCode.ProvisioningErrorNoConfig, "no config", 30),
                (kind, message.error_code, message.error_message, timeout));
        }

        [Fact]
        public void AllowedProvidersKeepTheServicesOrder()
        {
            var info = (RunningServiceInfo)FormatterServices.GetUninitializedObject(typeof(RunningServiceInfo));
            info.ResetProfile();
            // App.xaml's provider list, which needs WPF to load.
            typeof(RunningServiceInfo).GetField("m_builtInKnownAuthProviders", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(info,
                new List<UAuthProvider> { new UAuthProvider { Type = KnownAuthProviderType.userpass }, new UAuthProvider { Type = KnownAuthProviderType.openid_connect } });
            var request = Assert.IsType<ServiceRequestItem>(Assert.Single(
                ReadAll("{'type':'request','kind':'provisioning','additionalData':{'providers':'[\"openid_connect\",\"userpass\"]'}}")));
            // The providers are stored first; the sign-in step then run at once needs WPF, which Mono lacks.
            UAuthProvider.lastApplyTime = DateTime.MinValue;
            Record.Exception(() => info.AddCurrentServiceRequestIfNeeded(request));
            var providers = info.AllowedProviders;
            Assert.Equal(new[] { "openid_connect", "userpass" }, providers.Select(p => p.ToString()));
            Assert.True(providers[0].IsDefault);
        }

        [Fact]
        public void ABadLineIsSkippedAndTheNextOneRead()
        {
            var messages = ReadAll("{not json", "{'type':'weather'}", "{'type':'oidc_url','url':'https://a.example/'}");
            Assert.Equal("https://a.example/", Assert.IsType<HIPOIDCURLMessageMessage>(Assert.Single(messages)).url);
        }

        [Theory]
        [InlineData(HIPServiceStatus.starting, HIPServiceState.open, HIPStatus.WaitingForService)]
        [InlineData(HIPServiceStatus.running, HIPServiceState.open, HIPStatus.CanCommunicate)]
        [InlineData(HIPServiceStatus.running, HIPServiceState.closed, HIPStatus.DisableCommunication)]
        [InlineData(HIPServiceStatus.running, (HIPServiceState)9, HIPStatus.Error)]
        public void ServiceStatusMapsToTheTrayStatus(HIPServiceStatus status, HIPServiceState state, HIPStatus expected)
        {
            Assert.Equal(expected, HIPStatusConverter.statusFromServiceStatus(status, state));
        }
    }
}
