using System;

namespace IxvaBex
{
    static class HIPStatusConverter
    {
        /// <summary>
        /// A starting service is waited for; a running one can communicate while its tunnel is
        /// open and not while it is closed; any other state is an error.
        /// </summary>
        public static HIPStatus statusFromServiceStatus(HIPServiceStatus status, HIPServiceState state)
        {
            if (status == HIPServiceStatus.starting)
                return HIPStatus.WaitingForService;
            if (!Enum.IsDefined(typeof(HIPServiceState), state))
                return HIPStatus.Error;
            return state == HIPServiceState.open ? HIPStatus.CanCommunicate : HIPStatus.DisableCommunication;
        }
    }
}
