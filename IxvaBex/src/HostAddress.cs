using System;

namespace IxvaBex
{
    /// <summary>
    /// An IP address as the service sends it; equal when the text is.
    /// </summary>
    public class HostAddress
    {
        public string Address { get; }

        public HostAddress(string address)
        {
            Address = address;
        }

        public override bool Equals(object obj)
        {
            return obj is HostAddress other && string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Address == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Address);
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
