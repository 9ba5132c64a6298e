// Stand-in for the game's own classes (global namespace): the members that the plug-ins and the stand-in mods use,
// each doing the plain work its callers imply. There is no world, network, rendering, status effect or saving here;
// the lightning effect of the "incinerator" prefab is a blank placeholder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
}

/// <summary>Keeps the items written to it, in order.</summary>
public class ZPackage { internal readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>(); }

public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>No language is loaded here, so tokens stay as they are.</summary>
    public string Localize(string text) => text;
}

/// <summary>
/// Always false in this stub, as is TextInput below, whereas the game reports true while its menu
/// or a text box is shown.
/// </summary>
public static class Menu { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }

public class ZInput
{
    public static ZInput instance;
    public static bool GetKeyDown(KeyCode key, bool logUsage = true) => Input.GetKeyDown(key);
    /// <summary>There is no gamepad here.</summary>
    public static bool IsGamepadActive() => false;
}

/// <summary>
/// Any live object counts as valid here; the game's version also needs the view to have network
/// data.
/// </summary>
public class ZNetView : MonoBehaviour { public bool IsValid() => this; }
public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips; }
public class Incinerator : MonoBehaviour { public GameObject m_lightingAOEs; }
public class CraftingStation : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly List<GameObject> m_prefabs = new List<GameObject>();
    void Awake()
    {
        instance = this;
        var lightning = new GameObject("lightningAOE");
        lightning.AddComponent<AudioSource>().clip = new AudioClip { name = "blank", length = 1.2f };
        var incinerator = new GameObject("incinerator");
        incinerator.AddComponent<Incinerator>().m_lightingAOEs = lightning;
        m_prefabs.Add(incinerator);
    }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;

    public class ItemData
    {
        /// <summary>Misc items are taken by no vanilla slot; only an extra slot can hold them.</summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Tool, TwoHandedWeapon, TwoHandedWeaponLeft, Misc }
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f, m_movementModifier, m_attackStaminaModifier, m_runStaminaModifier, m_blockStaminaModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon;
        public float GetWeight() => m_shared.m_weight * m_stack;
        /// <summary>
        /// Writes only the name, weight and movement modifier and ignores the quality, crafting,
        /// world level and stack arguments, where the game's tooltip lists many more stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showMaxStack)
        {
            var text = new StringBuilder(item.m_shared.m_name).Append("\n$item_weight: ").Append(item.GetWeight().ToString("0.0"));
            Player.AppendEquipmentModifierTooltips(item, text);
            return text.ToString();
        }
    }
}

/// <summary>Stacks move whole here: an amount is kept with the item, never split.</summary>
public class Inventory
{
    internal readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    float m_totalWeight;
    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_totalWeight;
    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());
    Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }
    /// <summary>
    /// The item and stack are ignored, so one free cell is enough, whereas the game also counts
    /// room left in matching stacks.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeSlot() != null;
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var at = FreeSlot().Value;
        return AddItem(item, item.m_stack, at.x, at.y);
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_stack = amount;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        UpdateTotalWeight();
        return true;
    }
    public void RemoveItem(ItemDrop.ItemData item) { if (m_inventory.Remove(item)) UpdateTotalWeight(); }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || !AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == this) { if (GetItemAt(x, y) == null) item.m_gridPos = new Vector2i(x, y); }
        else if (AddItem(item, amount, x, y)) fromInventory.RemoveItem(item);
    }
    /// <summary>
    /// Stores the item objects themselves rather than writing their fields out as the game does, so
    /// Load returns the same instances, including any later edits.
    /// </summary>
    public void Save(ZPackage pkg) => pkg.m_items.AddRange(m_inventory);
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        foreach (var item in pkg.m_items) AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
        UpdateTotalWeight();
    }
}

public class Character : MonoBehaviour
{
    float m_health = 100f;
    public bool m_godMode;
    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = health;
    public bool InGodMode() => m_godMode;
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Both are fixed at false here, whereas the game reports a teleport or cutscene in progress.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[Message " + type + "] " + msg);
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_rightItem, m_leftItem;
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Put(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Put(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Put(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Put(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Put(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: Put(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Misc: return false;
            default: Put(ref m_rightItem, item); break;
        }
        return true;
    }
    void Put(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) UnequipItem(slot, false);
        slot = item;
        item.m_equipped = true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }
    /// <summary>Takes the item out of the inventory and lays it in the world at the character's feet.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // Any positive amount drops the whole item, where the game splits off a smaller amount.
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        UnequipItem(item, false);
        inventory.RemoveItem(item);
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.m_itemData = item;
        drop.transform.position = transform.position;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static string[] s_equipmentModifierTooltips = { "$item_movement_modifier" };
    public CraftingStation m_currentStation;
    public float m_maxCarryWeight = 300f;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public float GetEquipmentMovementModifier() => EquipmentMovement();
    /// <summary>The total for one modifier of s_equipmentModifierTooltips; there are no status effects to add.</summary>
    public float GetEquipmentModifierPlusSE(int index) => index == 0 ? EquipmentMovement() : 0f;
    float EquipmentMovement() => m_inventory.GetAllItems().Where(IsItemEquiped).Sum(i => i.m_shared.m_movementModifier);
    public static void AppendEquipmentModifierTooltips(ItemDrop.ItemData item, StringBuilder text)
    {
        if (item.m_shared.m_movementModifier != 0f) text.Append("\n$item_movement_modifier: ").Append((item.m_shared.m_movementModifier * 100f).ToString("+0;-0")).Append("%");
    }
}

public class Container : MonoBehaviour
{
    internal Inventory m_inventory;
    ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory("Chest", 5, 2); }
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Opens the container at once, without the access and in-use checks the game makes.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) { InventoryGui.instance.Show(this); return true; }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_minStationLevel = 1;
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    internal Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
    /// <summary>Drops an item from another inventory on a cell of this grid; a whole stack on an occupied cell swaps the two.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var old = m_inventory.GetItemAt(pos.x, pos.y);
        if (old == item) return true;
        if (old != null)
        {
            if (amount != item.m_stack) return false;
            var back = item.m_gridPos;
            item.m_gridPos = new Vector2i(-1, -1);
            fromInventory.MoveItemToThis(m_inventory, old, old.m_stack, back.x, back.y);
            if (m_inventory.GetItemAt(pos.x, pos.y) == old) { item.m_gridPos = back; return false; }
        }
        m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    GameObject m_dragGo;
    int m_dragAmount;
    public Transform m_splitDialog;
    public float m_autoCloseDistance = 4f;
    bool m_visible;
    void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_splitDialog = new GameObject("SplitDialog").transform;
        m_splitDialog.gameObject.SetActive(false);
    }
    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    internal Container CurrentContainer => m_currentContainer;
    /// <summary>
    /// activeGroup is ignored here, while the game uses it to choose the panel shown.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_playerGrid.m_inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        if (!container) return;
        CloseContainer();
        m_currentContainer = container;
        m_containerGrid.m_inventory = container.GetInventory();
    }
    public void Hide() { m_visible = false; CloseContainer(); }
    public void CloseContainer() { m_currentContainer = null; m_containerGrid.m_inventory = null; }
    /// <summary>A click on a cell: drops the dragged item there, sends a move-click to the other panel, or picks the item up.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragGo)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null);
        }
        else if (item != null && mod == InventoryGrid.Modifier.Move)
            (grid == m_containerGrid ? m_playerGrid : m_containerGrid).GetInventory()?.MoveItemToThis(grid.GetInventory(), item);
        else if (item != null) SetupDragItem(item, grid.GetInventory());
    }
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = item?.m_stack ?? 0;
        m_dragGo = item != null ? new GameObject("DragItem") : null;
    }
    /// <summary>A right-click on the player's own item equips it, or takes it off when it is worn.</summary>
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item == null || !player || grid.GetInventory() != player.GetInventory()) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }
}
