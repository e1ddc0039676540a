/*
 * Reads this device's user-authentication status from a message and copies it into
 * ThisDeviceDataContext on the GUI dispatcher. OwnUAuthStatus holds the parsed fields and turns
 * the authorized overlay strings into numeric ids. HIPOwnUAuthStatusMessage applies these values
 * to the device context.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{

    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class OwnUAuthStatus
    {
        /// <summary>
        /// uauth_enabled is read through BooleanJsonConverter rather than the default boolean
        /// handling.
        /// </summary>
        [JsonProperty, JsonConverter(typeof(BooleanJsonConverter))]
        public Boolean uauth_enabled;
        [JsonProperty]
        public UAuthInfo uauth_info;
        [JsonProperty]
        public string uauth_username;
        [JsonProperty]
        public string local_username;
        [JsonProperty]
        public System.Collections.Generic.List<string> authorized_ovls;

        /// <summary>
        /// The authorized overlays' ids; an entry that is no number is left out, and no list gives
        /// an empty one.
        /// </summary>
        public System.Collections.Generic.List<long> AuthorizedOvlsAsIds()
        {
            return PeerUAuthStatuses.OvlsAsIds(authorized_ovls);
        }
    }

    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    class HIPOwnUAuthStatusMessage : IFeedObject
    {
        /// <summary>
        /// The data object is read through StringTypeConverter before its fields are bound.
        /// </summary>
        [DataMember(Name = "data"), JsonConverter(typeof(StringTypeConverter)), Obfuscation(Exclude = true)]
        public OwnUAuthStatus data { get; set; }

        public bool Handle(PipeClient pipe)
        {
            // Missing data is logged but still answered with true, so the message counts as
            // handled.
            if (data == null)
            {
                TORVOTIADebug.Error("Null data in HIPOwnUAuthStatusMessage");
                return true;
            }

            // InvokeAsync queues the update and returns at once, so true is returned before any
            // field has been applied.
            TrayGlobalGUI.instance.dispatcher.InvokeAsync(() =>
            {
                ThisDeviceDataContext.instance.uauth_info = data.uauth_info;
                ThisDeviceDataContext.instance.uauth_enabled = data.uauth_enabled;
                ThisDeviceDataContext.instance.authorized_ovls = data.AuthorizedOvlsAsIds();
                ThisDeviceDataContext.instance.uauth_username = data.uauth_username;
                ThisDeviceDataContext.instance.local_username = data.local_username;
                // All fields are assigned first and ReflectChangedProperties runs last, so it sees
                // the whole new set together.
                ThisDeviceDataContext.instance.ReflectChangedProperties();
            });

            return true;
        }
    }
}
