// Stand-in driver for the game (not part of the game): the example program and the tests build and
// run a world through it. Only the stand-in has it.
//
// GameHost API (all static):
//   NewWorld()                                  fresh ZDOMan, ZNet, ZNetScene, ObjectDB, Localization; clock at 0.
//   DefineItem(prefab, token, english, german, maxStack = 50, type = Material, maxQuality = 1, food = 0, foodStamina = 0)
//                                               item prefab (GameObject + ItemDrop) in ObjectDB and ZNetScene, names in both languages.
//   DefineRecipe(name, itemPrefab, amount, params Piece.Requirement[] resources)   recipe in ObjectDB.m_recipes.
//   Requirement(itemPrefab, amount, amountPerLevel = 0, upgraderResource = false)   a resource for a recipe or piece.
//   DefinePiece(toolPrefab, prefab, token, english, german, params Piece.Requirement[] resources)
//                                               build piece in the tool item's PieceTable (tool defined first with DefineItem).
//   DefineContainerPrefab(name, width, height)  chest prefab (GameObject + Container + Piece).
//   DefineSignPrefab(name)                      sign prefab (GameObject + Sign + Piece).
//   Spawn(prefab, position, rotation = null) -> ZDO   new object, created through ZDOMan's non-public CreateNewZDO.
//   Destroy(zdo)                                removes the object from ZDOMan (m_objectsByID) and raises m_onZDODestroyed.
//   SetSignText(zdo, text) / GetSignText(zdo)   sign text, kept in the ZDO under ZDOVars.s_text.
//   LoadInventory(chest) / SaveInventory(chest, inventory)   a chest's Inventory from / into its ZDO (ZDOVars.s_items).
//   AddItems(chest, itemPrefab, amount) -> added, RemoveItems(chest, itemPrefab, amount) -> removed,
//   CountItems(chest, itemPrefab), ListItems(chest) -> (prefab, token, stack) per stack   chest contents (load -> change -> save).
//   SetLanguage(name)                           the game's selected language ("English", "German").
//   AddPlayer(name, position) -> ZNetPeer, MovePlayer(peer, position), RemovePlayer(peer), Players
//                                               connected players (ZNet's peers; m_refPos is the position).
//   SetInUse(chest, inUse, user = null)         a player opens/closes a chest (ZDOVars.s_inUse; the user becomes owner).
//   Objects, PrefabName(zdo)                    every live object; an object's prefab name.
//   Advance(seconds)                            moves the clock forward: Time.time by the seconds, Time.frameCount by one.
//   Now                                         seconds since NewWorld; NowUtc: StartUtc (2025-01-01 12:00 UTC) plus Now.
//   SaveWorld()                                 raises ZNet.WorldSaveStarted.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>The date the clock starts at in every new world.</summary>
    public static readonly DateTime StartUtc = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    public static double Now => Time.s_now;
    public static DateTime NowUtc => StartUtc.AddSeconds(Time.s_now);

    public static void NewWorld()
    {
        Time.Reset();
        s_nextPeerId = 1000;
        ZDOMan.instance = new ZDOMan(++s_nextPeerId);
        ZNet.instance = new ZNet();
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
    }

    public static GameObject DefineItem(string prefab, string token, string english, string german, int maxStack = 50,
        ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxQuality = 1,
        float food = 0f, float foodStamina = 0f)
    {
        var go = new GameObject(prefab);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = token, m_maxStackSize = maxStack, m_itemType = type, m_maxQuality = maxQuality,
            m_food = food, m_foodStamina = foodStamina,
        };
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_stack = 1;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.AddPrefab(go);
        Localization.instance.AddWord(token, english, german);
        return go;
    }

    public static Piece.Requirement Requirement(string itemPrefab, int amount, int amountPerLevel = 0, bool upgraderResource = false)
        => new Piece.Requirement
        {
            m_resItem = ItemPrefab(itemPrefab).GetComponent<ItemDrop>(),
            m_amount = amount, m_amountPerLevel = amountPerLevel, m_upgraderResource = upgraderResource,
        };

    public static Recipe DefineRecipe(string name, string itemPrefab, int amount, params Piece.Requirement[] resources)
    {
        var recipe = new Recipe
        {
            name = name, m_item = ItemPrefab(itemPrefab).GetComponent<ItemDrop>(), m_amount = amount,
            m_enabled = true, m_resources = resources,
        };
        ObjectDB.instance.m_recipes.Add(recipe);
        return recipe;
    }

    public static GameObject DefinePiece(string toolPrefab, string prefab, string token, string english, string german,
        params Piece.Requirement[] resources)
    {
        var shared = ItemPrefab(toolPrefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_buildPieces ??= new PieceTable();
        var go = new GameObject(prefab);
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = resources;
        shared.m_buildPieces.m_pieces.Add(go);
        ZNetScene.instance.AddPrefab(go);
        Localization.instance.AddWord(token, english, german);
        return go;
    }

    public static GameObject DefineContainerPrefab(string name, int width, int height)
    {
        var go = new GameObject(name);
        var container = go.AddComponent<Container>();
        container.m_name = "$" + name.ToLowerInvariant();
        container.m_width = width;
        container.m_height = height;
        go.AddComponent<Piece>().m_name = container.m_name;
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    public static GameObject DefineSignPrefab(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<Sign>();
        go.AddComponent<Piece>().m_name = "$" + name.ToLowerInvariant();
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    public static ZDO Spawn(string prefab, Vector3 position, Quaternion? rotation = null)
    {
        if (ZNetScene.instance.GetPrefab(prefab) == null)
            throw new ArgumentException("Unknown prefab: " + prefab);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        if (rotation.HasValue) zdo.SetRotation(rotation.Value);
        return zdo;
    }

    public static void Destroy(ZDO zdo) => ZDOMan.instance.DestroyZDO(zdo);

    public static void SetSignText(ZDO sign, string text) => sign.Set(ZDOVars.s_text, text ?? string.Empty);

    public static string GetSignText(ZDO sign) => sign.GetString(ZDOVars.s_text, string.Empty);

    /// <summary>The chest's inventory, sized by its prefab's Container and read from its saved items.</summary>
    public static Inventory LoadInventory(ZDO chest)
    {
        var container = ZNetScene.instance.GetPrefab(chest.GetPrefab())?.GetComponent<Container>()
            ?? throw new ArgumentException("Not a container: " + chest);
        var inventory = new Inventory(container.m_name, container.m_bkg, container.m_width, container.m_height);
        byte[] data = chest.GetByteArray(ZDOVars.s_items, null);
        if (data != null && data.Length > 0) inventory.Load(new ZPackage(data));
        return inventory;
    }

    public static void SaveInventory(ZDO chest, Inventory inventory)
    {
        var package = new ZPackage();
        inventory.Save(package);
        chest.Set(ZDOVars.s_items, package.GetArray());
    }

    /// <summary>Adds up to <paramref name="amount"/>, one stack at a time, as far as the chest has room.</summary>
    public static int AddItems(ZDO chest, string itemPrefab, int amount)
    {
        Inventory inventory = LoadInventory(chest);
        ItemDrop.ItemData template = NewItem(itemPrefab);
        int max = Math.Max(1, template.m_shared.m_maxStackSize), added = 0;
        while (added < amount)
        {
            ItemDrop.ItemData stack = template.Clone();
            stack.m_stack = Math.Min(max, amount - added);
            // When a whole stack does not fit, try one item at a time to fill what room is left.
            if (!inventory.AddItem(stack))
            {
                stack.m_stack = 1;
                if (!inventory.AddItem(stack)) break;
            }
            added += stack.m_stack;
        }
        if (added > 0) SaveInventory(chest, inventory);
        return added;
    }

    /// <summary>Removes up to <paramref name="amount"/> of the item (any quality), as much as the chest holds.</summary>
    public static int RemoveItems(ZDO chest, string itemPrefab, int amount)
    {
        Inventory inventory = LoadInventory(chest);
        string token = NewItem(itemPrefab).m_shared.m_name;
        int removed = 0;
        foreach (ItemDrop.ItemData stack in inventory.GetAllItems().Where(x => x.m_shared?.m_name == token).ToList())
        {
            int take = Math.Min(amount - removed, stack.m_stack);
            if (take <= 0) break;
            if (inventory.RemoveItem(stack, take)) removed += take;
        }
        if (removed > 0) SaveInventory(chest, inventory);
        return removed;
    }

    public static int CountItems(ZDO chest, string itemPrefab)
    {
        string token = NewItem(itemPrefab).m_shared.m_name;
        return LoadInventory(chest).GetAllItems().Where(x => x.m_shared?.m_name == token).Sum(x => x.m_stack);
    }

    public static List<(string Prefab, string Token, int Stack)> ListItems(ZDO chest)
        => LoadInventory(chest).GetAllItems()
            .Select(x => (x.m_dropPrefab ? x.m_dropPrefab.name : string.Empty, x.m_shared.m_name, x.m_stack)).ToList();

    public static void SetLanguage(string language) => Localization.instance.SetLanguage(language);

    public static void Advance(double seconds) => Time.Advance(seconds);

    public static void SaveWorld() => ZNet.instance.Save();

    static long s_nextPeerId;

    /// <summary>A player joins at a position; the returned peer is also in ZNet's peers.</summary>
    public static ZNetPeer AddPlayer(string name, Vector3 position)
    {
        var peer = new ZNetPeer { m_uid = ++s_nextPeerId, m_playerName = name, m_refPos = position };
        ZNet.instance.GetPeers().Add(peer);
        return peer;
    }

    public static void MovePlayer(ZNetPeer peer, Vector3 position) => peer.m_refPos = position;

    public static void RemovePlayer(ZNetPeer peer) => ZNet.instance.GetPeers().Remove(peer);

    public static IReadOnlyList<ZNetPeer> Players => ZNet.instance.GetPeers();

    /// <summary>A player opens (user set, inUse true: the player also becomes the owner) or closes a chest.</summary>
    public static void SetInUse(ZDO chest, bool inUse, ZNetPeer user = null)
    {
        if (user != null) chest.SetOwner(user.m_uid);
        chest.Set(ZDOVars.s_inUse, inUse);
    }

    /// <summary>Every live object in the world.</summary>
    public static IEnumerable<ZDO> Objects => ZDOMan.instance.Objects;

    /// <summary>The prefab name of an object, or null.</summary>
    public static string PrefabName(ZDO zdo) => ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name;

    static ItemDrop.ItemData NewItem(string prefab)
    {
        ItemDrop.ItemData item = ItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = 1;
        return item;
    }

    static GameObject ItemPrefab(string prefab)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        if (go == null) throw new ArgumentException("Unknown item: " + prefab);
        return go;
    }
}
