// Stand-in for the game's user interface: the console (typed commands, printing to standard
// output), the message HUD (messages also printed), the HUD, inventory screen, map pins, menu,
// chat, localization of $tokens and the camera. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Console : MonoBehaviour
{
    public static Console instance;
    private static readonly Dictionary<string, (string help, Action<string[]> run)> s_commands = new Dictionary<string, (string, Action<string[]>)>();

    protected virtual void Awake() => instance = this;

    /// <summary>The console window is never drawn.</summary>
    public static bool IsVisible() => false;

    /// <summary>Host-only: registers a typed command; usable before the console exists.</summary>
    public static void AddCommand(string name, string help, Action<string[]> run) => s_commands[name] = (help, run);

    public void Print(string text) => System.Console.WriteLine(text);

    /// <summary>Host-only: echoes the line and runs its command with the words after the name.</summary>
    public void TryRunCommand(string line)
    {
        Print(line);
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (s_commands.TryGetValue(args[0], out var command)) command.run(args.Skip(1).ToArray());
        else if (args[0] == "help") foreach (var kv in s_commands.OrderBy(k => k.Key)) Print(kv.Key + " - " + kv.Value.help);
        else Print("Unknown command " + args[0]);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    protected virtual void Awake() => instance = this;

    /// <summary>Shows the localized message; here it goes to standard output.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool allowDuplicates = false)
    {
        string msg = Localization.instance != null ? Localization.instance.Localize(text) : text;
        System.Console.WriteLine("[" + type + "] " + msg + (amount > 1 ? " x" + amount : ""));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    private float m_staminaFlashTime = -100f;

    /// <summary>Makes the loading screen; it fades out by itself once shown.</summary>
    protected virtual void Awake()
    {
        instance = this;
        var go = new GameObject("LoadingScreen");
        go.transform.SetParent(transform, false);
        m_loadingScreen = go.AddComponent<CanvasGroup>();
        go.SetActive(false);
    }

    protected virtual void Update()
    {
        if (m_loadingScreen == null || !m_loadingScreen.gameObject.activeSelf) return;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, Time.deltaTime * 2f);
        if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only records the time of the call, and nothing reads it, so no stamina bar flashes; the
    /// game's HUD flashes its empty stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash() => m_staminaFlashTime = Time.time;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    protected virtual void Awake() => instance = this;

    /// <summary>There is no chat input field to type in.</summary>
    public bool HasFocus() => false;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Death, Boss, TrollCave }

    public class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
        public PinType m_type;
        public bool m_save, m_checked;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    protected virtual void Awake() => instance = this;

    /// <summary>The large map is never opened.</summary>
    public static bool IsOpen() => false;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_pos = pos, m_type = type, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";

    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public class UIGamePad : MonoBehaviour { }

/// <summary>The inventory grid: one element with a tooltip per item.</summary>
public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    private readonly List<GameObject> m_elements = new List<GameObject>();

    internal void UpdateInventory(Inventory inventory)
    {
        m_elements.ForEach(e => Object.Destroy(e));
        m_elements.Clear();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            GameObject element = Object.Instantiate(m_elementPrefab, transform, false);
            element.SetActive(true);
            m_elements.Add(element);
            CreateItemTooltip(item, element.GetComponent<UITooltip>());
        }
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip());
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    private bool m_visible;
    private Container m_currentContainer;

    /// <summary>Builds the player panel with its grid and the grid's element template.</summary>
    protected virtual void Awake()
    {
        instance = this;
        var panel = new GameObject("Player", typeof(RectTransform));
        panel.transform.SetParent(transform, false);
        m_player = (RectTransform)panel.transform;
        var grid = new GameObject("PlayerGrid", typeof(RectTransform));
        grid.transform.SetParent(panel.transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
        var element = new GameObject("ElementPrefab", typeof(RectTransform));
        element.transform.SetParent(transform, false);
        element.SetActive(false);
        var tip = new GameObject("InventoryTooltip", typeof(RectTransform));
        tip.transform.SetParent(element.transform, false);
        element.AddComponent<UITooltip>().m_tooltipPrefab = tip;
        m_playerGrid.m_elementPrefab = element;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        // Only the player's grid is rebuilt. The container is stored but its items are never
        // listed, whereas the game's inventory screen also shows the open container's contents
        // next to the player's.
        if (Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

/// <summary>The pause menu, opened and closed with Escape.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    protected virtual void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    protected virtual void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        else m_visible = !m_visible;
    }
}

public class StoreGui
{
    /// <summary>There is no trader here.</summary>
    public static bool IsVisible() => false;
}

public class TextInput
{
    /// <summary>No text dialog is ever opened.</summary>
    public static bool IsVisible() => false;
}

/// <summary>Replaces $tokens with their English text; unknown tokens lose the "$".</summary>
public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift", ["KEY_GP"] = "R",
        ["msg_youdied"] = "You died", ["msg_softdeath"] = "Your skills were spared", ["msg_goodmorning"] = "Good morning",
        ["piece_container_open"] = "Open", ["inventory_full"] = "Your inventory is full", ["se_gp_activated"] = "Power activated",
    };

    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Groups[1].Value);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_shake;

    protected virtual void Awake() => instance = this;

    /// <summary>Shakes by the strength when the player is within range of the point.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(p.transform.position, point) <= range) m_shake = Mathf.Max(m_shake, strength);
    }

    /// <summary>
    /// The shake only decays toward zero at one unit per second and never moves a camera; the
    /// game's camera turns this value into a shaking of the view.
    /// </summary>
    protected virtual void Update() => m_shake = Mathf.MoveTowards(m_shake, 0f, Time.deltaTime);
}
