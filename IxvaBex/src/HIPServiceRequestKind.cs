using System.ComponentModel.DataAnnotations;

namespace IxvaBex
{
    /// <summary>
    /// What the service asks the user for; the names are the service's own.
    /// </summary>
    public enum HIPServiceRequestKind
    {
        [Display(Name = "Sign-in")]
        uauth,
        [Display(Name = "Provisioning")]
        provisioning,
        [Display(Name = "Lockdown")]
        lockdown,
        [Display(Name = "Driver installation")]
        driver
    }
}
