/*
 * Orders duplicate candidates: canonical ones sort first, then ordinally by stable id, with null
 * treated as empty.
 */
using System;

namespace BririVel
{
    public static class WarehouseDuplicatePolicy
    {
        public static int Compare(
            bool leftCanonical,
            string leftStableId,
            bool rightCanonical,
            string rightStableId)
        {
            // bool.CompareTo places true after false, so comparing right against left puts
            // canonical entries first.
            int canonicalOrder = rightCanonical.CompareTo(leftCanonical);
            return canonicalOrder != 0
                ? canonicalOrder
                : StringComparer.Ordinal.Compare(leftStableId ?? string.Empty, rightStableId ?? string.Empty);
        }
    }
}
