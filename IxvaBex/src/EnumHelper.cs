using System;

namespace IxvaBex
{
    public static class EnumHelper
    {
        /// <summary>
        /// The attribute of type T on the enum member, or null when it has none.
        /// </summary>
        public static T GetAttributeOfType<T>(this Enum enumVal) where T : Attribute
        {
            var member = enumVal.GetType().GetMember(enumVal.ToString());
            return member.Length == 0 ? null : (T)Attribute.GetCustomAttribute(member[0], typeof(T), false);
        }
    }
}
