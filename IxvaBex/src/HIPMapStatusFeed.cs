/*
 * Takes a map-status message carrying MapStatusData, then on the UI dispatcher stores it in the
 * conductor context and refreshes the tray status.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{
    [DataContract]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    class HIPMapStatusFeed : IFeedObject
    {
        [DataMember(Name = "data")]
        [Obfuscation(Exclude = true)]
        public MapStatusData data { get; set; }

        public bool Handle(PipeClient pipe)
        {
            // Queued without waiting, so Handle returns true before the map data is applied.
            TrayGlobalGUI.instance.dispatcher.InvokeAsync(() =>
            {
                ConductorDataContext.instance.SetMapData(data);
                TrayGlobalGUI.instance.UpdateHIPStatus(null);
            });
            return true;
        }
    }

}
