// Stand-in for the game itself, which can't be had here: the pieces, items, inventories, wards,
// player and UI state that the plug-in uses, holding real state. The methods the plug-in's
// patches hook have plain bodies and are kept from inlining so a patch always takes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public sealed class EffectList
{
    public int m_created;
    /// <summary>
    /// This stub only counts calls. The game's EffectList spawns its effect prefabs at the given
    /// position and returns them.
    /// </summary>
    public void Create(Vector3 position, Quaternion rotation, Transform parent = null) => m_created++;
}

public class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public sealed class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Every item lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        // This stub creates a bare GameObject named after the prefab. The game instantiates the
        // drop prefab itself.
        ItemDrop drop = new GameObject(item.m_dropPrefab.name).AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.transform.position = position;
        s_instances.Add(drop);
        return drop;
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;
    public Action m_onChanged;

    /// <summary>
    /// This stub keeps only a slot count. The game's Inventory is a width-by-height grid in which
    /// each item has a position.
    /// </summary>
    public Inventory(int width, int height) { m_slots = width * height; }

    private void Changed() => m_onChanged?.Invoke();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_slots - m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Fills the stacks there are, then empty slots; false when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_worldLevel == item.m_worldLevel))
        {
            int n = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData piece = item.Clone();
            piece.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// variant, crafterID and crafterName are ignored in this stub. The game stores them on the new
    /// item.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_cheated = cheated;
        return AddItem(item) ? item : null;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        // This stub writes only the count, name, stack, quality, world level and cheated flag. The
        // game's Save also writes a format version and each item's durability and grid position,
        // among other fields.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_cheated);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_quality = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_cheated = pkg.ReadBool();
            m_inventory.Add(item);
        }
    }

    public override string ToString() => string.Join(", ", m_inventory.Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    private long m_creator;

    public void SetCreator(long creator) => m_creator = creator;
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_autoDestroyEmpty;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Piece m_piece;
    public uint m_lastRevision;
    public bool m_inUse;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_width, m_height) { m_onChanged = Save };
    }

    /// <summary>
    /// This does nothing in this stub. In the game, a destroyed chest drops its contents.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
    }

    private void OnDestroy() => OnDestroyed();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reloads the inventory when the stored data changed under it.</summary>
    public void CheckForChanges()
    {
        ZDO zdo = m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data != null) m_inventory.Load(new ZPackage(data));
        m_lastRevision = zdo.DataRevision;
    }
}

/// <summary>A lever or slot on a piece; what it does is its owner's callback.</summary>
public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public Func<Humanoid, bool> m_onUse;
    public Func<string> m_onHover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(user);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}

/// <summary>Turns queued ore into bars while it has fuel, and spawns them at its output.</summary>
public class Smelter : MonoBehaviour
{
    public sealed class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public ZNetView m_nview;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_addOreSwitch = AddSwitch("ore slot", user => OnAdd(user, i => IsItemAllowed(i) && GetQueueSize() < m_maxOre, i => QueueOre(i, false)));
        m_addWoodSwitch = AddSwitch("fuel slot", user => OnAdd(user, i => m_fuelItem != null && i == m_fuelItem.name && GetFuel() <= m_maxFuel - 1, i => SetFuel(GetFuel() + 1f)));
    }

    private Switch AddSwitch(string part, Func<Humanoid, bool> onUse)
    {
        Switch s = new GameObject(part).AddComponent<Switch>();
        s.transform.parent = transform;
        s.transform.position = transform.position;
        s.m_onUse = onUse;
        s.m_onHover = () => Localization.instance.Localize(m_name) + " (ore " + GetQueueSize() + "/" + m_maxOre + ", fuel " + GetFuel() + "/" + m_maxFuel + ")";
        return s;
    }

    // The game's plain Use: one fitting item from the user's inventory.
    private static bool OnAdd(Humanoid user, Func<string, bool> fits, Action<string> add)
    {
        ItemDrop.ItemData item = user?.GetInventory().GetAllItems().FirstOrDefault(i => fits(i.m_dropPrefab.name));
        if (item == null) return false;
        user.GetInventory().RemoveOneItem(item);
        add(item.m_dropPrefab.name);
        return true;
    }

    private void Update() => UpdateSmelter();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct) return;
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer) + Time.deltaTime;
        if (timer < m_secPerProduct)
        {
            zdo.Set(ZDOVars.s_bakeTimer, timer);
            return;
        }
        zdo.Set(ZDOVars.s_bakeTimer, 0f);
        SetFuel(GetFuel() - m_fuelPerProduct);
        string ore = zdo.GetString("item0");
        int queued = GetQueueSize();
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set(ZDOVars.s_queued, queued - 1);
        Spawn(ore, 1);
    }

    /// <summary>Drops finished bars at the smelter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || stack <= 0) return;
        ItemDrop.ItemData item = conversion.m_to.m_itemData.Clone();
        item.m_dropPrefab = conversion.m_to.gameObject;
        item.m_worldLevel = Game.m_worldLevel;
        // This stub drops the bar at the smelter's own position. The game's smelter spawns it at
        // its output point.
        ItemDrop.DropItem(item, stack, transform.position);
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == itemName);
    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    public void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
        if (cheated) zdo.Set(ZDOVars.s_cheatedQueued, true);
    }
}

/// <summary>A fire that burns its fuel down over time.</summary>
public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "$piece_firepit";
    public ZNetView m_nview;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 1f;
    public float m_secPerFuel = 30f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public bool m_lit;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update() => UpdateFireplace();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireplace()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel || !m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true)) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        UpdateState();
    }

    public void UpdateState() => m_lit = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ZDO zdo = m_nview.GetZDO();
        if (alt && m_canTurnOff)
        {
            zdo.Set(ZDOVars.s_enabled, !zdo.GetBool(ZDOVars.s_enabled, true));
            return true;
        }
        ItemDrop.ItemData item = user?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == m_fuelItem.name);
        if (item == null || Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel)) >= m_maxFuel) return false;
        user.GetInventory().RemoveOneItem(item);
        zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name) + " (fuel " + Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)) + "/" + m_maxFuel + ")";
}

/// <summary>An oven: cooks on the fuel it holds.</summary>
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "$piece_oven";
    public ZNetView m_nview;
    public bool m_useFuel = true;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public EffectList m_fuelAddedEffects = new EffectList();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateCooking();

    /// <summary>
    /// This stub's UpdateCooking only burns fuel. The game's UpdateCooking also cooks the items in
    /// the station's slots.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_useFuel) return;
        SetFuel(Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ItemDrop.ItemData item = hold ? null : user?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == m_fuelItem.name);
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveOneItem(item);
        SetFuel(GetFuel() + 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name) + " (fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
}

/// <summary>A ward: while enabled, only its creator and permitted players may use what it covers.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public ZNetView m_nview;
    public Piece m_piece;
    public float m_radius = 32f;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true);
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    /// <summary>Whether the local player may use what stands at this point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool covered = false;
        foreach (PrivateArea area in m_allAreas.Where(a => a && a.IsEnabled() && a.IsInside(point, radius)))
        {
            if (area.m_piece.GetCreator() == player || area.IsPermitted(player)) return true;
            covered = true;
        }
        if (covered && flash) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone", 0, null);
        return !covered;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public GameObject m_hovering;
    public bool m_takeInput = true;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public bool TakeInput() => m_takeInput;
    public GameObject GetHoverObject() => m_hovering;
    /// <summary>
    /// This stub keeps the message as localized text in m_messages. The game shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(Localization.instance.Localize(msg));

    /// <summary>Use (or with alt, the alternate Use) on what the player looks at.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        m_hovering = go;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }
}

public sealed class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    private readonly long m_playerID;

    public PlayerProfile(long playerID) { m_playerID = playerID; }

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo.GetBool(ZDOVars.s_cheated);
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Puts each known $token's words in its place.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

/// <summary>The game's keys and buttons; the host presses them for the next frame.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> Pressed = new Dictionary<string, int>();

    public static void Press(string button) => Pressed[button] = Time.frameCount + 1;
    public static void Press(KeyCode key) => Press(key.ToString());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => GetButtonDown(key.ToString());

    /// <summary>
    /// Both of these always return false in this stub. In the game, their answers follow the
    /// player's input settings and whether a gamepad is in use.
    /// </summary>
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Hud
{
    public static bool m_pieceSelection;
    public static bool IsPieceSelectionVisible() => m_pieceSelection;
}
