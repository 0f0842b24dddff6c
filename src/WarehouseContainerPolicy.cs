/*
 * Rules for which containers the warehouse may manage, how chest label text is read, and how many
 * items one transfer moves. Labels may end in a fill priority of 1 to 99; unset or out-of-range
 * priorities count as 1.
 */
using System;

namespace BririVel
{
    public static class WarehouseContainerPolicy
    {
        public static bool IsPrivatePrefab(string prefabName)
        {
            string value = (prefabName ?? string.Empty).ToLowerInvariant();
            // A case-insensitive substring test, so any prefab name containing "personal" anywhere
            // counts as private.
            return value.Contains("chest_private") || value.Contains("personal");
        }

        public static bool CanManage(
            bool endpoint,
            bool ignored,
            bool isPrivate,
            bool inUse,
            bool hasStorageSign)
        {
            return !endpoint && !ignored && !isPrivate && !inUse && hasStorageSign;
        }

        public static bool IsExplicitLabelReset(string plainText)
        {
            return string.Equals(
                (plainText ?? string.Empty).Trim(),
                "...",
                StringComparison.Ordinal);
        }

        public static bool TryParseNumberedLabel(
            string plainText,
            out string itemLabel,
            out int priority)
        {
            string value = (plainText ?? string.Empty).Trim();
            // Trailing digits are split off as the priority: "Wood 12" gives "Wood" and 12, while
            // "Wood", "12" alone, "Wood 0", "Wood 100" or an int overflow return false; itemLabel
            // is set even then.
            int split = value.Length;
            while (split > 0 && char.IsDigit(value[split - 1])) split--;

            itemLabel = value.Substring(0, split).TrimEnd();
            priority = 0;
            return split != value.Length && itemLabel.Length > 0 &&
                   int.TryParse(value.Substring(split), out priority) &&
                   priority >= 1 && priority <= 99;
        }

        public static int EffectiveFillPriority(int storedPriority)
        {
            return storedPriority >= 1 && storedPriority <= 99 ? storedPriority : 1;
        }

        public static int TransferAmount(
            int sourceStack,
            int wanted,
            int maxStack,
            int matchingStackSpace,
            int emptySlots)
        {
            // Space is room left in matching stacks plus empty slots times the max stack, with
            // negatives as 0 and max stack at least 1; e.g. source 50, wanted 40, max 20, 5 free,
            // 1 empty slot gives min(50, 40, 25) = 25.
            int cappedMaxStack = Math.Max(1, maxStack);
            int space = Math.Max(0, matchingStackSpace) +
                        Math.Max(0, emptySlots) * cappedMaxStack;
            return Math.Min(Math.Min(Math.Max(0, sourceStack), Math.Max(0, wanted)), space);
        }
    }
}
