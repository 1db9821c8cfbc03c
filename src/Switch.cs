/*
 * Draws a small IMGUI card at the bottom left of the pause screen that flips the mod's settings
 * directly. The buttons write the same entries Plugin.On reads, so Reworker and WoundSkin follow a
 * change on the next frame. On the first draw, it also looks for a FitToReskin setting in the
 * Interpretation section of two other plugins and adds a button for each one found. The card hides
 * while another plugin's slot screen is open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Interpretation
{
    internal class Switch : MonoBehaviour
    {
        /// <summary>
        /// Pairs a button label with a bool entry from another plugin's config, so clicking writes
        /// that plugin's setting.
        /// </summary>
        private class Extra
        {
            public string Label;
            public ConfigEntry<bool> Entry;
        }

        private readonly List<Extra> extras = new List<Extra>();
        private bool looked;
        private GUIStyle box;
        private GUIStyle title;
        private GUIStyle button;
        private GUIStyle small;

        /// <summary>
        /// Runs once, on the first paused draw, after every plugin has loaded. A plugin that is
        /// absent or lacks the entry just adds no button.
        /// </summary>
        private void Look()
        {
            looked = true;
            Add("hatshatshats", "Fit hats to the reskin");
            Add("iregretnothing", "Fit the grenade to the reskin");
        }

        private void Add(string guid, string label)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null || info.Instance == null)
            {
                return;
            }
            ConfigEntry<bool> e;
            if (!info.Instance.Config.TryGetEntry("Interpretation", "FitToReskin", out e))
            {
                return;
            }
            Extra x = new Extra();
            x.Label = label;
            x.Entry = e;
            extras.Add(x);
        }

        /// <summary>
        /// Built inside OnGUI because GUI.skin is only readable there. box doubles as the
        /// built-once flag.
        /// </summary>
        private void Styles()
        {
            if (box != null)
            {
                return;
            }
            Texture2D bg = new Texture2D(1, 1);
            bg.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.06f, 0.82f));
            bg.Apply();
            bg.hideFlags = HideFlags.HideAndDontSave;
            box = new GUIStyle(GUI.skin.box);
            box.normal.background = bg;
            box.padding = new RectOffset(14, 14, 10, 12);
            title = new GUIStyle(GUI.skin.label);
            title.fontSize = 20;
            title.fontStyle = FontStyle.Bold;
            title.normal.textColor = new Color(1f, 0.62f, 0.25f);
            button = new GUIStyle(GUI.skin.button);
            button.fontSize = 17;
            button.alignment = TextAnchor.MiddleLeft;
            button.padding = new RectOffset(10, 10, 6, 6);
            small = new GUIStyle(GUI.skin.label);
            small.fontSize = 13;
            small.normal.textColor = new Color(0.75f, 0.75f, 0.78f);
        }

        private static FieldInfo slotOpen;
        private static bool slotLooked;

        // Save Anywhere has its own slot screen on the same pause screen; while it's open this card steps aside,
        // or the two sit on top of each other and their buttons stack.
        private static bool Covered()
        {
            // The lookup runs only once. If the plugin, the type or a static Open field is
            // missing, slotOpen stays null and the card always shows; a read that throws also
            // counts as not open.
            if (!slotLooked)
            {
                slotLooked = true;
                PluginInfo pi;
                if (Chainloader.PluginInfos.TryGetValue("saveanywhere", out pi) && pi != null && pi.Instance != null)
                {
                    Type t = pi.Instance.GetType().Assembly.GetType("SaveAnywhere.SlotScreen");
                    if (t != null)
                    {
                        slotOpen = t.GetField("Open", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    }
                }
            }
            try
            {
                return slotOpen != null && (bool)slotOpen.GetValue(null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Mark(bool on)
        {
            return on ? "[ON]  " : "[OFF] ";
        }

        private void OnGUI()
        {
            if (!Plugin.PauseMenu.Value || !PauseHandler.paused)
            {
                return;
            }
            if (Covered())
            {
                return;
            }
            if (!looked)
            {
                Look();
            }
            Styles();
            Matrix4x4 old = GUI.matrix;
            // The layout is written for a 1080-pixel-tall screen and scaled evenly. At 720 pixels,
            // s is 0.667, so the 470-wide card draws about 313 wide.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            float w = 470f;
            // Each extra button adds 40, plus 8 of spacing once any exist. With two extras, h =
            // 152 + 80 + 8 = 240 and the top is at 1080 - 240 - 24 = 816, leaving a 24 margin
            // below.
            float h = 152f + extras.Count * 40f + (extras.Count > 0 ? 8f : 0f);
            float y = 1080f - h - 24f;
            GUILayout.BeginArea(new Rect(24f, y, w, h), box);
            GUILayout.Label("INTERPRETATION", title);
            if (GUILayout.Button(Plugin.Enabled.Value ? "Sprites: Interpretation" : "Sprites: Vanilla", button, GUILayout.Height(36f)))
            {
                Plugin.Enabled.Value = !Plugin.Enabled.Value;
            }
            GUILayout.BeginHorizontal();
            // Character buttons are greyed out while the master switch is off, because On ignores
            // them then. GUI.enabled is reset before the extra buttons so those stay clickable.
            GUI.enabled = Plugin.Enabled.Value;
            if (GUILayout.Button(Mark(Plugin.Expie.Value) + "Expie", button, GUILayout.Height(34f)))
            {
                Plugin.Expie.Value = !Plugin.Expie.Value;
            }
            if (GUILayout.Button(Mark(Plugin.Milky.Value) + "Milky", button, GUILayout.Height(34f)))
            {
                Plugin.Milky.Value = !Plugin.Milky.Value;
            }
            if (GUILayout.Button(Mark(Plugin.Dune.Value) + "Dune", button, GUILayout.Height(34f)))
            {
                Plugin.Dune.Value = !Plugin.Dune.Value;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (extras.Count > 0)
            {
                GUILayout.Space(8f);
            }
            foreach (Extra x in extras)
            {
                if (GUILayout.Button(Mark(x.Entry.Value) + x.Label, button, GUILayout.Height(34f)))
                {
                    x.Entry.Value = !x.Entry.Value;
                }
            }
            GUILayout.Label("Sprites by RendaRia", small);
            GUILayout.EndArea();
            GUI.matrix = old;
        }
    }
}
