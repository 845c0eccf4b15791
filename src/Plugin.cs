/*
 * BepInEx entry point that binds the config entries other classes read through these static
 * fields. Only if the mod is enabled at startup does it apply every Harmony patch in the assembly,
 * start the repeating pin reconcile and register the debug commands.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace FindTomb
{
    [BepInPlugin("captain.FindTomb", "Find Tomb", "1.0.9")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<int> MaxTrackedGraves;
        public static ConfigEntry<bool> ShowMinimapPins;
        public static ConfigEntry<bool> ShowDirectionVFX;
        public static ConfigEntry<KeyboardShortcut> CancelTrackingKey;
        public static ConfigEntry<KeyboardShortcut> CycleNextGraveKey;

        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModEnabled = Config.Bind("General", "Enabled", true, "Enable this mod");
            MaxTrackedGraves = Config.Bind("General", "MaxTrackedGraves", 5, "Number of recent graves to track and color (1-5)");
            ShowMinimapPins = Config.Bind("General", "ShowMinimapPins", true, "Color-code recent grave pins on the map");
            ShowDirectionVFX = Config.Bind("General", "ShowDirectionVFX", true, "Show a compass VFX pointing to your oldest unrecovered grave");

            // The language is read once here and only picks the text of the two hotkey
            // descriptions.
            bool isKorean = IsKoreanLanguage();
            // Defaults are Ctrl+X to cancel and Ctrl+Period to cycle; GraveDirectionVFX polls both
            // every frame.
            CancelTrackingKey = Config.Bind(
                "Controls", "CancelTrackingKey", new KeyboardShortcut(KeyCode.X, KeyCode.LeftControl),
                isKorean ? "다음 죽음 전까지 무덤 방향 표시를 숨깁니다" : "Hides the grave direction indicator until your next death");
            CycleNextGraveKey = Config.Bind(
                "Controls", "CycleNextGraveKey", new KeyboardShortcut(KeyCode.Period, KeyCode.LeftControl),
                isKorean ? "무덤 방향 표시를 다음 무덤으로 전환합니다" : "Points the direction indicator at the next grave");

            // Enabling the setting later starts no patches, timer or commands until the game
            // restarts; ReconcileTick re-checks it, so disabling it does stop reconciling.
            if (!ModEnabled.Value)
                return;

            Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly());
            // The timer finds the method by name, so renaming ReconcileTick silently stops it; the
            // first call comes after 2 seconds, then every 2 seconds, which sets the pace of the
            // reconcile timeout.
            InvokeRepeating("ReconcileTick", 2f, 2f);
            DebugCommands.Register();
        }

        private void ReconcileTick()
        {
            if (!ModEnabled.Value || !ShowMinimapPins.Value)
                return;
            MinimapPinReconciler.Reconcile();
        }

        private static bool IsKoreanLanguage()
        {
            // Valheim stores language under 'language' PlayerPref (e.g. "Korean", "English").
            string language = PlayerPrefs.GetString("language", "English");
            // Any value other than exactly "Korean", including a missing preference, gives English
            // text.
            return language == "Korean";
        }
    }
}
