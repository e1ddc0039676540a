using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{
    /// <summary>
    /// The service's confirmation of a reply.
    /// </summary>
    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class HIPErrorMessage
    {
        [DataMember(Name = "error_code")]
        public GUIErrorCode error_code { get; set; }
        [DataMember(Name = "error_message")]
        public string error_message { get; set; } = "";
    }
}
