/*
 * Identifies a role on a particular resource and compares by value, so separate instances with the
 * same resource key and role id are equal and hash alike. Format and Parse convert it to and from
 * a semicolon-separated text form.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Security.ServerRoles
{
    public class ResourceRoleKey
    {
        public ResourceKey ResourceKey { get; private set; }
        public int RoleId { get; private set; }

        public ResourceRoleKey(ResourceKey resourceKey, int roleId)
        {
            ResourceKey = resourceKey;
            RoleId = roleId;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the multiplication by 397 wrap on overflow instead of throwing; a
                // null resource key hashes as 0.
                return ((ResourceKey != null ? ResourceKey.GetHashCode() : 0) * 397) ^ RoleId;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ResourceRoleKey);
        }

        public string Format()
        {
            return string.Format("{0};{1}", ResourceKey.Format(), RoleId);
        }

        public static ResourceRoleKey Parse(string value)
        {
            if (value == null)
                return null;

            // Item2 must be numeric or int.Parse throws a FormatException.
            var splits = value.SplitLast(";");
            return new ResourceRoleKey(ResourceKey.Parse(splits.Item1), int.Parse(splits.Item2));
        }

        protected bool Equals(ResourceRoleKey other)
        {
            return other != null && Equals(ResourceKey, other.ResourceKey) && RoleId == other.RoleId;
        }
    }
}
