/*
 * Checks start-up. In the shared host, the plugin writes its config file under BepInEx/config,
 * patches five game methods, registers four findtomb_ commands and repeats a reconcile every 2
 * seconds. The second test starts a separate host process in a new folder with Enabled = false and
 * the Korean language. It shows that a disabled plugin still binds and writes all its entries,
 * with Korean descriptions, but registers no commands and tracks no deaths.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_BindsConfigPatchesTheGameAndRegistersCommands()
    {
        Play.NewWorld();
        // The relative path resolves inside the temporary folder that Play's static constructor
        // made the current directory.
        string config = File.ReadAllText("BepInEx/config/captain.FindTomb.cfg");
        foreach (string line in new[] { "[General]", "## Enable this mod", "Enabled = True", "MaxTrackedGraves = 5", "ShowMinimapPins = True",
                     "ShowDirectionVFX = True", "[Controls]", "## Hides the grave direction indicator until your next death",
                     "CancelTrackingKey = X + LeftControl", "CycleNextGraveKey = Period + LeftControl" })
            Assert.Contains(line, config);
        // Sorting by ordinal comparison keeps the order fixed regardless of the order in which
        // Harmony returns the methods.
        Assert.Equal(new[] { "AddPin", "SetLocalPlayer", "Setup", "UpdateDespawn", "UpdatePins" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n, System.StringComparer.Ordinal));
        Assert.Equal(4, Terminal.commands.Keys.Count(k => k.StartsWith("findtomb_")));
        Assert.Contains(Engine.repeats, r => r.Method == "ReconcileTick" && r.Rate == 2f);
    }

    [Fact]
    public void Load_Disabled_InKorean_BindsEntriesAndNothingElse()
    {
        // A separate process is needed because the shared host has already loaded and patched with
        // the plugin enabled.
        string folder = Directory.CreateTempSubdirectory("findtomb").FullName;
        string config = Path.Combine(folder, "BepInEx", "config", "captain.FindTomb.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // Only Enabled is written; the host adds the other entries and writes the value back as
        // "False".
        File.WriteAllText(config, "[General]\nEnabled = false\n");
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(Host).Assembly.Location, "--language", "Korean" })
            start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        host.StandardInput.Write("die\nfindtomb_status\n");
        // Closing standard input ends what the host can read, so it can exit and ReadToEnd
        // returns.
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.Contains("Unknown command: findtomb_status", output);
        // "Grave registered" must not appear even after "die", which shows no death is tracked
        // when the plugin is disabled.
        Assert.DoesNotContain("Grave registered", output);
        string written = File.ReadAllText(config);
        Assert.Contains("Enabled = False", written);
        Assert.Contains("## 다음 죽음 전까지 무덤 방향 표시를 숨깁니다", written);
        Assert.Contains("CycleNextGraveKey = Period + LeftControl", written);
    }
}
