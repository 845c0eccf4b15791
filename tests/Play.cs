using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Harmony patches a process once, so every test shares one start of the host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the host once, in a game folder of its own, and plays typed lines through it.</summary>
internal static class Play
{
    public static long World = 100;

    static Play()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("findtomb").FullName);
        Host.Start(Array.Empty<string>());
    }

    /// <summary>A world of the test's own: no tombstones or pins of another test, the player at the start point.</summary>
    public static void NewWorld()
    {
        foreach (TombStone stone in UnityEngine.Object.FindObjectsOfType<TombStone>())
            UnityEngine.Object.Destroy(stone.gameObject);
        foreach (Minimap.PinData pin in Minimap.instance.m_pins.ToArray())
            Minimap.instance.RemovePin(pin);
        Lines($"world {++World}", "move 0 0");
    }

    /// <summary>Runs typed lines and returns what they printed.</summary>
    public static string Lines(params string[] lines)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            foreach (string line in lines)
                Host.Run(line);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>The direction indicator in the scene, or null.</summary>
    public static GameObject Indicator() => Engine.Roots.FirstOrDefault(g => g.name == "vfx_ExtensionConnection");
}
