using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{
    /// <summary>
    /// The map status's data: whether the service has reached the conductor.
    /// </summary>
    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class MapStatusData
    {
        [DataMember(Name = "connected"), Newtonsoft.Json.JsonConverter(typeof(BooleanJsonConverter))]
        public bool connected { get; set; }
    }
}
