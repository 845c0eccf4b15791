// The host: plays the game's part for the plug-in. It runs the mod loader on FindTomb, starts world 1
// with its scene and the local player, then reads typed lines until "quit" or the end of input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Host
{
    /// <summary>The local player's custom data, a "key\tvalue" line each, in the game folder.</summary>
    public const string CharacterFile = "player.chr";

    private static Terminal console;
    private static Player player;

    public static void Main(string[] args)
    {
        Start(args);
        string line;
        // Stops at the end of input (ReadLine gives null) or at a line that is "quit" once
        // trimmed, such as "  quit "; the character is saved after either.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            try
            {
                // Only format, index and argument errors are reported and skipped: "move 3" throws
                // IndexOutOfRangeException at w[2], and "press Q" throws an ArgumentException from
                // Enum.Parse. Any other exception leaves Main before SaveCharacter.
                Run(line);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine($"Could not read '{line}': {e.Message}");
            }
        }
        SaveCharacter();
    }

    public static void Start(string[] args)
    {
        int language = Array.IndexOf(args, "--language");
        // The word after "--language" goes into PlayerPrefs before Load, so it is already set when
        // the plug-ins' Awake methods run.
        if (language >= 0)
            PlayerPrefs.SetString("language", args[language + 1]);
        // Plug-ins start here, so ZNet.m_world, ZDOMan.instance and the scene's objects below are
        // set only after their Awake has run.
        BepInEx.Loader.Load(typeof(FindTomb.Plugin).Assembly);

        ZNet.m_world = new World { m_uid = 1 };
        ZDOMan.instance = new ZDOMan();
        console = new GameObject("_GameMain", typeof(Terminal), typeof(ZNetScene), typeof(ZNet), typeof(Minimap)).GetComponent<Terminal>();
        player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        if (File.Exists(CharacterFile))
        {
            // Splits at the first tab only, so a value may itself hold tabs; a key that occurs
            // twice keeps its last value.
            foreach (string[] entry in File.ReadAllLines(CharacterFile).Select(l => l.Split('\t', 2)))
                player.m_customData[entry[0]] = entry[1];
        }
        player.SetLocalPlayer();
    }

    public static void SaveCharacter() =>
        File.WriteAllLines(CharacterFile, player.m_customData.Select(kv => kv.Key + "\t" + kv.Value));

    /// <summary>Runs one typed line: a console command, or one of the player's acts.</summary>
    public static void Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The whole line goes to the console commands first, so a registered command with the same
        // name as an act below runs instead of it; a blank line does nothing.
        if (w.Length == 0 || console.TryRunCommand(line))
            return;
        switch (w[0])
        {
            case "die":
                player.OnDeath();
                break;
            case "move":
                // "move 3 -2.5" puts the player at (3, 0, -2.5): height is always 0, and numbers
                // use a dot whatever the system culture.
                player.transform.position = new Vector3(Number(w[1]), 0f, Number(w[2]));
                break;
            case "loot":
                player.LootNearest();
                break;
            case "unpin":
                Minimap.PinData pin = Minimap.instance.m_pins.Where(p => p.m_type == Minimap.PinType.Death)
                    .OrderBy(p => (p.m_pos - player.transform.position).magnitude).FirstOrDefault();
                if (pin != null)
                    Minimap.instance.RemovePin(pin);
                break;
            case "press":
                // "press X LeftControl" holds LeftControl and presses X for one frame; key names
                // must match KeyCode exactly.
                Engine.Frame(Enum.Parse<KeyCode>(w[1]), w.Skip(2).Select(Enum.Parse<KeyCode>).ToArray());
                break;
            case "wait":
                // Seconds become whole frames, rounded. "wait 1" runs 16 frames; "wait 0.1" gives
                // 1.6 and runs 2; "wait 0.03" gives 0.48 and runs none; a negative time runs none.
                for (int i = (int)Math.Round(Number(w[1]) / Engine.FrameSeconds); i > 0; i--)
                    Engine.Frame();
                break;
            case "world":
                ZNet.m_world = new World { m_uid = long.Parse(w[1], CultureInfo.InvariantCulture) };
                break;
            case "look":
                Look();
                break;
            default:
                Console.WriteLine($"Unknown command: {w[0]}");
                break;
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>What the screen shows, as text: the scene's objects, then the map's pins.</summary>
    private static void Look()
    {
        // Only objects without a parent are listed, so pin UI objects, which UpdatePins parents to
        // the Minimap's object, show up only through the pin loop below.
        foreach (GameObject go in Engine.Roots)
            Console.WriteLine($"{go.name} at {go.transform.position} facing {go.transform.forward} scale {go.transform.localScale}");
        foreach (Minimap.PinData pin in Minimap.instance.m_pins)
        {
            string icon = pin.m_iconElement != null ? pin.m_iconElement.color.ToString() : "none";
            UnityEngine.UI.Text label = pin.m_uiElement != null ? pin.m_uiElement.gameObject.GetComponentInChildren<UnityEngine.UI.Text>(true) : null;
            Console.WriteLine($"pin {pin.m_type} at {pin.m_pos} icon {icon} label {label?.text ?? "none"}");
        }
    }
}
