/*
 * Decides whether a remembered warehouse ID should be renamed to the current one: IDs are trimmed
 * and compared case-insensitively, and a rename is blocked, and a conflict logged, when the target
 * already exists.
 */
namespace BririVel
{
    public static class WarehouseRenamePolicy
    {
        public static bool TryResolvePreviousId(string rememberedId, string currentId, out string previousId)
        {
            // previousId stays empty on every false return; on success it is the trimmed
            // remembered ID, e.g. " A1 " against "b2" gives "A1", while "stock" against "STOCK"
            // returns false.
            previousId = string.Empty;
            if (string.IsNullOrWhiteSpace(currentId)) { return false; }
            var next = currentId.Trim();
            if (string.IsNullOrWhiteSpace(rememberedId)) { return false; }
            var previous = rememberedId.Trim();
            if (previous.Equals(next, System.StringComparison.OrdinalIgnoreCase)) { return false; }
            previousId = previous;
            return true;
        }

        public static bool CanApplyRename(string previousId, string currentId, bool targetAlreadyExists)
        {
            return !string.IsNullOrWhiteSpace(previousId)
                && !string.IsNullOrWhiteSpace(currentId)
                && !previousId.Trim().Equals(currentId.Trim(), System.StringComparison.OrdinalIgnoreCase)
                && !targetAlreadyExists;
        }

        public static bool ShouldLogRenameConflict(string previousId, bool targetAlreadyExists)
        {
            return !string.IsNullOrWhiteSpace(previousId) && targetAlreadyExists;
        }
    }
}
