/*
 * Maps a category word from a label to a storage category and decides whether an item belongs to
 * it. TryParse looks the word up in a fixed table of German and English words and spellings;
 * Contains then tests the item's type string, its token base name and its food values against that
 * category's rule.
 */
using System;
using System.Collections.Generic;

namespace BririVel
{
    internal static class WarehouseCategories
    {
        internal enum Category
        {
            None,
            Ore,
            Bars,
            Food,
            Meads,
            Ammo,
            Trophies,
            Weapons,
            Armor,
            Tools,
            Fish,
            Misc
        }

        /// <summary>
        /// Lookup is ordinal and case-sensitive, so only already lowercased, trimmed labels match:
        /// "ore" maps to Ore but "Ore" finds nothing. Umlaut and ae, oe, ue spellings are both
        /// listed.
        /// </summary>
        static readonly Dictionary<string, Category> Keywords =
            new Dictionary<string, Category>(StringComparer.Ordinal)
        {
            ["erz"] = Category.Ore, ["erze"] = Category.Ore,
            ["ore"] = Category.Ore, ["ores"] = Category.Ore,
            ["barren"] = Category.Bars, ["bars"] = Category.Bars,
            ["ingots"] = Category.Bars,
            ["essen"] = Category.Food, ["nahrung"] = Category.Food,
            ["food"] = Category.Food,
            ["met"] = Category.Meads, ["mead"] = Category.Meads,
            ["meads"] = Category.Meads, ["tränke"] = Category.Meads,
            ["traenke"] = Category.Meads, ["potions"] = Category.Meads,
            ["munition"] = Category.Ammo, ["ammo"] = Category.Ammo,
            ["trophäen"] = Category.Trophies, ["trophaeen"] = Category.Trophies,
            ["trophies"] = Category.Trophies, ["trophy"] = Category.Trophies,
            ["waffen"] = Category.Weapons, ["weapons"] = Category.Weapons,
            ["rüstung"] = Category.Armor, ["ruestung"] = Category.Armor,
            ["armor"] = Category.Armor, ["armour"] = Category.Armor,
            ["werkzeug"] = Category.Tools, ["werkzeuge"] = Category.Tools,
            ["tools"] = Category.Tools,
            ["fisch"] = Category.Fish, ["fische"] = Category.Fish,
            ["fish"] = Category.Fish,
            ["sonstiges"] = Category.Misc, ["diverses"] = Category.Misc,
            ["misc"] = Category.Misc, ["overflow"] = Category.Misc
        };

        /// <summary>
        /// Compared against BaseName output, so "$item_iron" qualifies as a bar.
        /// </summary>
        static readonly HashSet<string> BarTokens = new HashSet<string>(StringComparer.Ordinal)
        { "copper", "tin", "bronze", "iron", "silver", "blackmetal", "flametal" };

        internal static bool TryParse(string normalizedLabel, out Category category)
        {
            return Keywords.TryGetValue(normalizedLabel ?? string.Empty, out category);
        }

        internal static bool Contains(
            Category category,
            string token,
            string itemType,
            float food,
            float foodStamina)
        {
            string type = itemType ?? string.Empty;
            string baseName = BaseName(token);
            switch (category)
            {
                case Category.Ore:
                    // Materials whose base name ends in "ore" but not "core", or in "scrap":
                    // "copperore" and "ironscrap" match, a name ending in "core" does not.
                    return type == "Material" &&
                           ((baseName.EndsWith("ore", StringComparison.Ordinal) &&
                             !baseName.EndsWith("core", StringComparison.Ordinal)) ||
                            baseName.EndsWith("scrap", StringComparison.Ordinal));
                case Category.Bars:
                    return type == "Material" && BarTokens.Contains(baseName);
                case Category.Food:
                    // Food and Meads split consumables by food values: any positive food or
                    // stamina means Food, otherwise Meads, so each consumable with finite values
                    // lands in exactly one of the two.
                    return type == "Consumable" && (food > 0f || foodStamina > 0f);
                case Category.Meads:
                    return type == "Consumable" && food <= 0f && foodStamina <= 0f;
                case Category.Ammo:
                    return type == "Ammo" || type == "AmmoNonEquipable";
                case Category.Trophies:
                    return type == "Trophy";
                case Category.Weapons:
                    return type == "OneHandedWeapon" || type == "TwoHandedWeapon" ||
                           type == "TwoHandedWeaponLeft" || type == "Bow" ||
                           type == "Attach_Atgeir";
                case Category.Armor:
                    return type == "Helmet" || type == "Shield" || type == "Chest" ||
                           type == "Hands" || type == "Legs" || type == "Shoulder" ||
                           type == "Utility" || type == "Trinket";
                case Category.Tools:
                    return type == "Tool" || type == "Torch";
                case Category.Fish:
                    return type == "Fish";
                // None, Misc and any undefined value match nothing here.
                default:
                    return false;
            }
        }

        static string BaseName(string token)
        {
            // Lowercases, then strips a leading "$item_" (6 characters) and a trailing "_old" (4),
            // so "$item_Iron_old" becomes "iron".
            string value = (token ?? string.Empty).ToLowerInvariant();
            if (value.StartsWith("$item_", StringComparison.Ordinal))
                value = value.Substring(6);
            if (value.EndsWith("_old", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 4);
            return value;
        }
    }
}
