// Stand-in for the game: its console, prefabs, localization, player, tombstones, containers,
// network objects and map, written from what src/ calls, with the few acts that the example host
// plays (die, loot, unpin). The prefabs are blank placeholders; nothing here is the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    internal static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        private readonly string[] words;

        public ConsoleEventArgs(string[] words, Terminal context)
        {
            this.words = words;
            Context = context;
        }

        public Terminal Context { get; }
        public int Length => words.Length;
        public string this[int i] => words[i];
    }

    /// <summary>
    /// Prints to standard output, whereas in the game the text goes to the console's own buffer.
    /// </summary>
    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs a line typed into the console; false when no command has its first word.</summary>
    public bool TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0], out ConsoleCommand command))
            return false;
        command.action(new ConsoleEventArgs(words, this));
        return true;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        GameObject connection = GameObject.Asset("vfx_ExtensionConnection");
        GameObject extension = GameObject.Asset("piece_workbench_ext1", typeof(Piece), typeof(StationExtension));
        extension.GetComponent<Piece>().m_name = "$piece_workbench_ext1";
        extension.GetComponent<StationExtension>().m_connectionPrefab = connection;
        GameObject.Asset("model").transform.SetParent(extension.transform, false);
        GameObject workbench = GameObject.Asset("piece_workbench", typeof(Piece));
        workbench.GetComponent<Piece>().m_name = "$piece_workbench";
        GameObject tombstone = GameObject.Asset("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
        m_prefabs.AddRange(new[] { workbench, extension, connection, tombstone });
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class Piece : MonoBehaviour
{
    public string m_name;
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

public class Localization
{
    private readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["piece_workbench"] = "Workbench",
        ["piece_workbench_ext1"] = "Workbench extension",
    };

    public static Localization instance { get; } = new Localization();

    /// <summary>Replaces each $token that the table holds; others stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Inventory inventory = new Inventory();

    private void Awake() => inventory.items.AddRange(new[] { "Stick", "Stone", "Rope" });

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>
    /// Leaves a tombstone holding the player's items where it fell, with a death pin, then starts the
    /// player again at the world's start point with new items.
    /// </summary>
    public void OnDeath()
    {
        Vector3 pos = transform.position;
        GameObject stone = Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), pos, transform.rotation);
        stone.GetComponent<Container>().GetInventory().items.AddRange(inventory.items);
        inventory.items.Clear();
        stone.GetComponent<TombStone>().Setup(name, ZDOMan.instance.sessionID);
        Minimap.instance.AddPin(pos, Minimap.PinType.Death, "", true, false, 0L, default(Splatform.PlatformUserID));
        transform.position = new Vector3(0f, 0f, 0f);
        Awake();
    }

    /// <summary>Opens the nearest tombstone, takes all its items and closes it.</summary>
    public void LootNearest()
    {
        TombStone stone = FindObjectsOfType<TombStone>().OrderBy(t => (t.transform.position - transform.position).magnitude).FirstOrDefault();
        if (stone == null)
            return;
        stone.m_container.inUse = true;
        inventory.items.AddRange(stone.m_container.GetInventory().items);
        stone.m_container.GetInventory().items.Clear();
        stone.m_container.inUse = false;
    }
}

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    public Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        InvokeRepeating(nameof(UpdateDespawn), 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        // The stand-in keeps nothing of the owner: its despawn asks the object's owner instead.
    }

    /// <summary>Called every second: an own grave that is empty and not in use is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDespawn()
    {
        if (m_nview.IsOwner() && !m_container.IsInUse() && m_container.GetInventory().NrOfItems() == 0)
            Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    internal bool inUse;
    private Inventory inventory;

    private void Awake() => inventory = new Inventory();

    public bool IsInUse() => inUse;
    public Inventory GetInventory() => inventory;
}

public class Inventory
{
    internal readonly List<string> items = new List<string>();

    public int NrOfItems() => items.Count;
}

public class ZNetView : MonoBehaviour
{
    private ZDO zdo;

    private void Awake() => zdo = ZDOMan.instance.CreateNewZDO();
    private void OnDestroy() => ZDOMan.instance.DestroyZDO(zdo);

    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo.owner == ZDOMan.instance.sessionID;
    public ZDO GetZDO() => zdo;
}

public class ZDO
{
    public ZDOID m_uid;
    internal long owner;
}

/// <summary>An object's id: the creating session's user id and a number of its own, printed "userID:id".</summary>
public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;

    public override string ToString() => UserID + ":" + ID;
}

public class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>Each run's own random user id, so that ids stay unique across runs.</summary>
    internal readonly long sessionID = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    private uint nextID;

    public ZDO GetZDO(ZDOID id) => zdos.GetValueOrDefault(id);

    internal ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextID), owner = sessionID };
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) => zdos.Remove(zdo.m_uid);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;

    private void Awake() => instance = this;

    public DateTime GetTime() => DateTime.MinValue.AddSeconds(Time.time);
}

public class World
{
    public long m_uid;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Icon0,
        Death
    }

    public class PinData
    {
        public PinType m_type;
        public Vector3 m_pos;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer != null)
            UpdatePins();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        // Only the position and type are kept; name, save, isChecked, ownerID and author are
        // ignored, though the game's pins store them.
        var pin = new PinData { m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin.m_uiElement != null)
            Destroy(pin.m_uiElement.gameObject);
    }

    /// <summary>Gives each pin its UI element and a white icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                var ui = new GameObject("pin", typeof(RectTransform), typeof(Image));
                ui.transform.SetParent(transform, false);
                pin.m_uiElement = ui.GetComponent<RectTransform>();
                pin.m_iconElement = ui.GetComponent<Image>();
            }
            pin.m_iconElement.color = Color.white;
        }
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
