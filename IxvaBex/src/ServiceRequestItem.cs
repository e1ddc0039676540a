using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{
    /// <summary>
    /// A request from the service. For a sign-in, additionalData's "providers" holds a JSON list of
    /// provider types, and an entry named after a provider type holds that provider's text.
    /// </summary>
    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ServiceRequestItem
    {
        [DataMember(Name = "kind")]
        public HIPServiceRequestKind kind { get; set; }
        [DataMember(Name = "additionalData")]
        public Dictionary<string, string> additionalData { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return $"{kind}: " + string.Join(", ", additionalData);
        }
    }
}
