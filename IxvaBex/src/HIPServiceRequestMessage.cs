using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{
    /// <summary>
    /// The user's reply to a service request.
    /// </summary>
    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
    class HIPServiceRequestMessage
    {
        [DataMember(Name = "kind")]
        public HIPServiceRequestKind kind { get; set; }
        [DataMember(Name = "provider")]
        public KnownAuthProviderType provider { get; set; }
        [DataMember(Name = "username")]
        public string username { get; set; }
        [DataMember(Name = "password")]
        public string password { get; set; }

        /// <summary>
        /// The tuple carries the provider, then the password, then the user name.
        /// </summary>
        public static void Reply(HIPServiceRequestKind kind, (KnownAuthProviderType, string, string) reply)
        {
            var message = new HIPServiceRequestMessage { kind = kind, provider = reply.Item1, password = reply.Item2, username = reply.Item3 };
            TrayApplicationContext.MainContext.PipeClient.Send(PipeClient.PIPE_CMD_REPLY, message);
        }
    }
}
