/*
 * Sets the plugin up when BepInEx loads it. It binds the on/off settings, loads every replacement
 * texture, applies all Harmony patches in the assembly, and creates a hidden, persistent object
 * that carries the pause-screen Switch. On is the single gate the other code asks whether a
 * character's sprites should be swapped right now.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace Interpretation
{
    [BepInPlugin("interpretation", "Interpretation", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Expie;
        internal static ConfigEntry<bool> Milky;
        internal static ConfigEntry<bool> Dune;
        internal static ConfigEntry<bool> PauseMenu;
        // External full replacements live in plugins\Interpretation\<Expie|Milky|Dune>\.
        internal static string Folder;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Use the Interpretation sprites (by RendaRia).");
            Expie = Config.Bind("Characters", "Expie", true, "Use the reworked sprites for Expie (the Experiment).");
            Milky = Config.Bind("Characters", "Milky", true, "Use the reworked sprites for Milky.");
            Dune = Config.Bind("Characters", "Dune", true, "Use the reworked sprites for Dune.");
            PauseMenu = Config.Bind("General", "PauseMenuSwitch", true, "Show the Interpretation switch on the pause screen.");
            // Packs.Load reads this path, so it has to be set before that call.
            Folder = Path.Combine(Path.GetDirectoryName(Info.Location), "Interpretation");

            Packs.Load();
            // Textures are loaded before patching, so patched Body.Start calls that test
            // Packs.Count see the full set.
            new Harmony("interpretation").PatchAll(typeof(Plugin).Assembly);
            GameObject go = new GameObject("InterpretationSwitch");
            DontDestroyOnLoad(go);
            // With DontDestroyOnLoad and HideAndDontSave, the switch survives scene loads and
            // stays out of the hierarchy and saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Switch>();
            Log.LogInfo("Interpretation " + Version + " loaded. Expie, Milky and Dune sprites by RendaRia.");
        }

        /// <summary>
        /// True only when both the master switch and that character's own setting are on. Index 0
        /// is Expie, 1 Milky and 2 Dune; any other index gives false.
        /// </summary>
        internal static bool On(int chr)
        {
            if (!Enabled.Value)
            {
                return false;
            }
            if (chr == 0)
            {
                return Expie.Value;
            }
            if (chr == 1)
            {
                return Milky.Value;
            }
            return chr == 2 && Dune.Value;
        }
    }
}
