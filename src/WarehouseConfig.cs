/*
 * Declares the warehouse configuration and binds each entry to a section, default, description and
 * key in a BepInEx config file through the BindEx helper. Entries cover warehouse geometry, scan
 * pacing, release of the input chest lock, labels, request and board display timing, and capacity
 * thresholds.
 */
using BepInEx.Configuration;
using ServersideQoL;

namespace BririVel
{
    public sealed class WarehouseConfig : ConfigBase<WarehouseConfig>
    {
        public override ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<string> Language { get; }
        public ConfigEntry<float> Radius { get; }
        public ConfigEntry<float> MinimumRadius { get; }
        public ConfigEntry<float> MinimumWarehouseDistance { get; }
        public ConfigEntry<float> MarkerDistance { get; }
        public ConfigEntry<float> ScanInterval { get; }
        public ConfigEntry<int> MaxMoves { get; }
        public ConfigEntry<float> StaleInputLockSeconds { get; }
        public ConfigEntry<float> StaleInputLockPlayerDistance { get; }
        public ConfigEntry<float> StaleInputLockMaxSeconds { get; }
        public ConfigEntry<bool> AutoCreateLabels { get; }
        public ConfigEntry<float> LabelDistance { get; }
        public ConfigEntry<float> RequestResultSeconds { get; }
        public ConfigEntry<float> BoardPageSeconds { get; }
        public ConfigEntry<float> BoardWakeDistance { get; }
        public ConfigEntry<float> DeliveryNoticeSeconds { get; }
        public ConfigEntry<float> VisitSummarySeconds { get; }
        public ConfigEntry<int> CapacityWarningPercent { get; }
        public ConfigEntry<int> CapacityCriticalPercent { get; }

        public WarehouseConfig(ConfigFile file, Logger logger)
            : base(file, logger)
        {
            Enabled = BindEx(file, "Warehouse", true, "Enable the warehouse.",
                null, null, "Enabled");
            // Language holds a display name such as English or German rather than a short language
            // code.
            Language = BindEx(file, "Localization", "English",
                "Default display language. Built in: English, German. External JSON translations may add more.",
                null, null, "Language");
            Radius = BindEx(file, "Warehouse", 100f, "Storage radius around the input chest.",
                null, null, "Radius");
            // MinimumRadius is the lower bound for radii chosen on an IN sign, while Radius gives
            // the default of 100.
            MinimumRadius = BindEx(file, "Warehouse", 10f,
                "Smallest radius selectable on an IN sign.", null, null, "MinimumRadius");
            // 210 exceeds twice the default radius of 100, so two warehouses at minimum spacing
            // with default radii have storage areas that do not overlap.
            MinimumWarehouseDistance = BindEx(file, "Warehouse", 210f,
                "Minimum distance between warehouse IN chests.",
                null, null, "MinimumWarehouseDistance");
            MarkerDistance = BindEx(file, "Warehouse", 3f,
                "Maximum sign-to-chest distance.", null, null, "MarkerDistance");
            // ScanInterval paces scans in seconds, and MaxMoves caps stack moves within a single
            // scan.
            ScanInterval = BindEx(file, "Warehouse", 3f, "Seconds between scans.",
                null, null, "ScanInterval");
            // The key in the file is MaxMovesPerCycle, which differs from the property name;
            // renaming the key changes which stored value is read.
            MaxMoves = BindEx(file, "Safety", 250, "Maximum stack moves per scan.",
                null, null, "MaxMovesPerCycle");
            // The three lock settings work together: the IN chest lock is released
            // StaleInputLockSeconds after its opener moves beyond StaleInputLockPlayerDistance or
            // disconnects, and after StaleInputLockMaxSeconds regardless; 0 disables the release.
            StaleInputLockSeconds = BindEx(file, "Safety", 30f,
                "Seconds the IN chest may stay marked in use after its opener left or disconnected before the lock is released. 0 disables.",
                null, null, "StaleInputLockSeconds");
            StaleInputLockPlayerDistance = BindEx(file, "Safety", 4f,
                "The player who opened the IN chest keeps its lock while within this distance (m).",
                null, null, "StaleInputLockPlayerDistance");
            StaleInputLockMaxSeconds = BindEx(file, "Safety", 90f,
                "Hard limit (s): the IN chest lock is released after this long even if its opener is still nearby.",
                null, null, "StaleInputLockMaxSeconds");
            AutoCreateLabels = BindEx(file, "Labels", true,
                "Create persistent localized white labels for homogeneous storage chests.",
                null, null, "AutoCreateLabels");
            // LabelDistance (1 m) is far shorter than MarkerDistance (3 m), the limit for the sign
            // on the IN chest.
            LabelDistance = BindEx(file, "Labels", 1f,
                "Maximum distance for ordinary storage labels and blank adoption signs.",
                null, null, "LabelDistance");
            // Stored under the key ResultDisplaySeconds; the stated maximum matches the 2 to 8
            // second range RequestDisplayPolicy.ClampResultSeconds clamps to.
            RequestResultSeconds = BindEx(file, "Requests", 8f,
                "Seconds withdrawal results remain visible before the REQ sign returns to its target-stock view (maximum 8 seconds).",
                null, null, "ResultDisplaySeconds");
            BoardPageSeconds = BindEx(file, "Display", 3f,
                "Seconds each warehouse board page remains visible.",
                null, null, "BoardPageSeconds");
            BoardWakeDistance = BindEx(file, "Display", 5f,
                "Player distance in metres at which the stock board wakes up.",
                null, null, "BoardWakeDistance");
            DeliveryNoticeSeconds = BindEx(file, "Display", 6f,
                "Seconds a completed delivery remains visible on the stock board.",
                null, null, "DeliveryNoticeSeconds");
            VisitSummarySeconds = BindEx(file, "Display", 12f,
                "Seconds stock changes since the last visit remain visible after waking the board.",
                null, null, "VisitSummarySeconds");
            // Thresholds are percentages of occupied chests, 80 for the orange warning and 95 for
            // the red critical state.
            CapacityWarningPercent = BindEx(file, "Display", 80,
                "Occupied chest percentage at which the capacity display becomes orange.",
                null, null, "CapacityWarningPercent");
            CapacityCriticalPercent = BindEx(file, "Display", 95,
                "Occupied chest percentage at which the capacity display becomes red and requests expansion.",
                null, null, "CapacityCriticalPercent");
        }
    }
}
