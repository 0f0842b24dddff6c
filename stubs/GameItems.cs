// Stand-in for the game's items, inventories, recipes, build pieces, containers, signs and
// translations (ItemDrop, Inventory, ObjectDB, Recipe, Piece, PieceTable, Container, Sign,
// Localization): only the members the mod calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>An item prefab's component: the item's data.</summary>
public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>One stack of an item.</summary>
    public partial class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        /// <summary>The slot the stack sits in.</summary>
        public Vector2i m_gridPos;

        /// <summary>A copy; the custom data is copied, the shared data is shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? null : new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Data common to every stack of an item.</summary>
        public partial class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_food;
            public float m_foodStamina;
            /// <summary>A building tool's pieces, or null.</summary>
            public PieceTable m_buildPieces;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow,
            Attach_Atgeir, Shield, Helmet, Chest, Legs, Hands, Shoulder, Utility, Trinket, Ammo,
            AmmoNonEquipable, Trophy, Tool, Torch, Fish, Misc,
        }
    }
}

/// <summary>
/// Item stacks in a width x height grid, one stack per slot, each stack at most its item's
/// m_maxStackSize. Save/Load write the stacks to a ZPackage in this stand-in's own format.
/// </summary>
public partial class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly string m_name;
    readonly Sprite m_bkg;
    readonly int m_width, m_height;

    /// <summary>Called after every change of the stacks.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The stacks themselves (the live list).</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a?.m_shared == null || b?.m_shared == null || a.m_shared.m_name != b.m_shared.m_name) return false;
        if (a.m_quality != b.m_quality || a.m_variant != b.m_variant || a.m_worldLevel != b.m_worldLevel) return false;
        var x = a.m_customData; var y = b.m_customData;
        if (x == null || y == null) return x == y;
        return x.Count == y.Count && x.All(p => y.TryGetValue(p.Key, out string v) && v == p.Value);
    }

    bool FreeSlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                var candidate = new Vector2i(x, y);
                if (!m_inventory.Any(i => i.m_gridPos.Equals(candidate))) { slot = candidate; return true; }
            }
        slot = default;
        return false;
    }

    int FreeSlotCount() => Math.Max(0, m_width * m_height - m_inventory.Count);

    void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// Adds the whole stack: first onto matching stacks, then into free slots. Adds nothing and
    /// returns false when it does not all fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_stack <= 0) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> matching = m_inventory.Where(x => CanStack(x, item) && x.m_stack < max).ToList();
        long room = matching.Sum(x => (long)(max - x.m_stack)) + (long)FreeSlotCount() * max;
        if (room < item.m_stack) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData stack in matching)
        {
            int add = Math.Min(remaining, max - stack.m_stack);
            stack.m_stack += add;
            remaining -= add;
            if (remaining == 0) break;
        }
        while (remaining > 0 && FreeSlot(out Vector2i slot))
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = Math.Min(remaining, max);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            remaining -= placed.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Removes <paramref name="amount"/> of the item: from the given stack first if it is in this
    /// inventory, then from stacks it stacks with. Removes nothing and returns false when there is
    /// not that much.
    /// </summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount < 0) return false;
        if (amount == 0) return true;
        List<ItemDrop.ItemData> sources = m_inventory.Where(x => ReferenceEquals(x, item)).ToList();
        sources.AddRange(m_inventory.Where(x => !ReferenceEquals(x, item) && CanStack(x, item)));
        if (sources.Sum(x => (long)Math.Max(0, x.m_stack)) < amount) return false;
        int remaining = amount;
        foreach (ItemDrop.ItemData stack in sources)
        {
            int take = Math.Min(remaining, Math.Max(0, stack.m_stack));
            stack.m_stack -= take;
            remaining -= take;
            if (stack.m_stack <= 0) m_inventory.Remove(stack);
            if (remaining == 0) break;
        }
        Changed();
        return true;
    }

    const int FormatVersion = 1;

    /// <summary>
    /// Writes: version, stack count, then per stack: prefab name, token, stack, quality, variant,
    /// world level, cheated, slot x, slot y, custom data count and its key/value pairs.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(FormatVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty);
            pkg.Write(item.m_shared?.m_name ?? string.Empty);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            var custom = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(custom.Count);
            foreach (var pair in custom) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    /// <summary>
    /// Replaces the stacks with those saved by Save. Items whose prefab ObjectDB does not know are
    /// dropped; a stack whose slot is outside the grid or taken goes to the first free slot.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int version = pkg.ReadInt();
        if (version != FormatVersion) throw new InvalidOperationException("Unknown inventory format " + version);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            string token = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            bool cheated = pkg.ReadBool();
            var slot = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            int customCount = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int c = 0; c < customCount; c++) custom[pkg.ReadString()] = pkg.ReadString();

            GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = stack; item.m_quality = quality; item.m_variant = variant; item.m_worldLevel = worldLevel;
            item.m_cheated = cheated; item.m_customData = custom; item.m_dropPrefab = go;
            bool inside = slot.x >= 0 && slot.y >= 0 && slot.x < m_width && slot.y < m_height;
            if (!inside || m_inventory.Any(x => x.m_gridPos.Equals(slot)))
            {
                if (!FreeSlot(out slot)) continue;
            }
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
    }

    public override string ToString() => m_name + " " + m_width + "x" + m_height + ": " +
        string.Join(", ", m_inventory.Select(x => x.m_shared?.m_name + " x" + x.m_stack));
}

/// <summary>The item prefabs and the recipes.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; internal set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>The item prefab of that name, or null.</summary>
    internal GameObject GetItemPrefab(string name) =>
        m_items.FirstOrDefault(x => x != null && string.Equals(x.name, name, StringComparison.Ordinal));
}

/// <summary>How to craft an item: its result and the resources per quality level.</summary>
public partial class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

/// <summary>A build tool's list of piece prefabs.</summary>
public partial class PieceTable : UnityEngine.Object
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A buildable piece's component.</summary>
public partial class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    /// <summary>One resource of a recipe or piece.</summary>
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        /// <summary>Needed to make the first quality level.</summary>
        public int m_amount = 1;
        /// <summary>Needed for each upgrade to a higher quality level.</summary>
        public int m_amountPerLevel;
        /// <summary>Only used by upgrades.</summary>
        public bool m_upgraderResource;

        /// <summary>The amount for reaching quality level <paramref name="qualityLevel"/>.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

/// <summary>A container prefab's component: its name and grid size. Items live in the ZDO (ZDOVars.s_items).</summary>
public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 2;
}

/// <summary>A sign prefab's component. The text lives in the ZDO (ZDOVars.s_text).</summary>
public partial class Sign : MonoBehaviour { }

/// <summary>Translates "$token" words into the selected language (English or German).</summary>
public partial class Localization
{
    public static Localization instance { get; internal set; }

    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.CultureInvariant);

    readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = new Dictionary<string, string>(StringComparer.Ordinal),
        ["German"] = new Dictionary<string, string>(StringComparer.Ordinal),
    };
    string _language = "English";

    public string GetSelectedLanguage() => _language;

    /// <summary>Selects a known language; an unknown one leaves the selection unchanged.</summary>
    public void SetLanguage(string language)
    {
        if (language != null && _tables.ContainsKey(language)) _language = _tables.Keys.First(k => string.Equals(k, language, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Replaces every known $token in the text; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        Dictionary<string, string> table = _tables[_language];
        return Token.Replace(text, m => table.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }

    /// <summary>Driver: the token's text in both languages ("$item_wood" or "item_wood").</summary>
    internal void AddWord(string token, string english, string german)
    {
        string key = token.StartsWith("$", StringComparison.Ordinal) ? token.Substring(1) : token;
        if (english != null) _tables["English"][key] = english;
        if (german != null) _tables["German"][key] = german;
    }
}
