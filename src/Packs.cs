/*
 * Keeps the replacement textures for each character and turns game sprites into replacement
 * sprites and back again. Load fills one table per character, first from embedded PNG resources
 * and then from the folder, where a file with the same key replaces the built-in texture. Swap
 * builds each replacement once, records the reverse pair so Undo can restore the original, and
 * remembers sprites that have no texture so the name lookup isn't repeated. Convert picks the
 * direction from a bool, so callers can apply or revert with one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Interpretation
{
    internal static class Packs
    {
        /// <summary>
        /// The array index is the character, as in Plugin.On. tex maps a lower-case sprite name to
        /// its texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D>[] tex = { new Dictionary<string, Texture2D>(), new Dictionary<string, Texture2D>(), new Dictionary<string, Texture2D>() };
        /// <summary>
        /// made maps original to replacement, back maps replacement to original, and miss holds
        /// originals with no texture. Nothing here clears them, so each sprite is resolved once.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite>[] made = { new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>() };
        private static readonly Dictionary<Sprite, Sprite>[] back = { new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>() };
        private static readonly HashSet<Sprite>[] miss = { new HashSet<Sprite>(), new HashSet<Sprite>(), new HashSet<Sprite>() };

        /// <summary>
        /// An out-of-range index counts as zero, which callers read as nothing to swap.
        /// </summary>
        public static int Count(int chr)
        {
            if (chr < 0 || chr >= 3)
            {
                return 0;
            }
            return tex[chr].Count;
        }

        /// <summary>
        /// The match is by case-insensitive substring, and milk is tested first, then dune, so a
        /// folder named Milky_Dune gives 1.
        /// </summary>
        private static int CharOf(string dir)
        {
            string d = dir.ToLowerInvariant();
            if (d.Contains("milky") || d.Contains("milk"))
            {
                return 1;
            }
            if (d.Contains("dune"))
            {
                return 2;
            }
            if (d.Contains("expie") || d.Contains("exp") || d.Contains("experiment"))
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Decodes PNG bytes into a point-filtered, clamped texture and stores it under key,
        /// replacing any earlier texture with that key. Data that won't decode is dropped.
        /// </summary>
        private static void Add(int chr, string key, byte[] data)
        {
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!t.LoadImage(data, false))
            {
                return;
            }
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = key;
            UnityEngine.Object.DontDestroyOnLoad(t);
            tex[chr][key] = t;
        }

        // The built-in sprites are the embedded .png files, named Interpretation.<Expie|Milky|Dune>.<key>.png; the part between the folder and the
        // .png is what each sprite is looked up by later.
        public static void Load()
        {
            Assembly asm = typeof(Packs).Assembly;
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // For Interpretation.Dune.idle.png the parts are Interpretation, Dune, idle and
                // png. p[1] picks the character, and joining parts 2 to Length-2 gives the key
                // idle; a key with dots keeps them.
                string[] p = name.Split('.');
                if (p.Length < 4)
                {
                    continue;
                }
                int chr = CharOf(p[1]);
                if (chr < 0)
                {
                    continue;
                }
                try
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    {
                        // Read may return fewer bytes than asked, hence the loop. If the stream
                        // ends early, the rest of the buffer stays zero.
                        byte[] b = new byte[s.Length];
                        int r = 0;
                        while (r < b.Length)
                        {
                            int k = s.Read(b, r, b.Length - r);
                            if (k <= 0)
                            {
                                break;
                            }
                            r += k;
                        }
                        Add(chr, string.Join(".", p, 2, p.Length - 3).ToLowerInvariant(), b);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't load built-in sprite " + name + ": " + e.Message);
                }
            }
            for (int c = 0; c < 3; c++)
            {
                Plugin.Log.LogInfo("Built-in sprites for " + (c == 0 ? "Expie" : c == 1 ? "Milky" : "Dune") + ": " + tex[c].Count + ".");
            }

            // Folder files write into the same table after the built-ins, so a file named like a
            // built-in key overrides it.
            if (!Directory.Exists(Plugin.Folder))
            {
                return;
            }
            foreach (string dir in Directory.GetDirectories(Plugin.Folder))
            {
                int chr = CharOf(Path.GetFileName(dir));
                if (chr < 0)
                {
                    Plugin.Log.LogWarning("Skipped folder " + Path.GetFileName(dir) + ": name it Expie, Milky or Dune.");
                    continue;
                }
                // Subfolders are searched too, and only the file name forms the key, so of two
                // same-named files the one read last wins.
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!t.LoadImage(File.ReadAllBytes(file), false))
                        {
                            continue;
                        }
                        t.filterMode = FilterMode.Point;
                        t.wrapMode = TextureWrapMode.Clamp;
                        string key = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                        t.name = key;
                        UnityEngine.Object.DontDestroyOnLoad(t);
                        tex[chr][key] = t;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Couldn't load " + file + ": " + e.Message);
                    }
                }
                Plugin.Log.LogInfo("Sprites for " + (chr == 0 ? "Expie" : chr == 1 ? "Milky" : "Dune") + " with the plugins\\Interpretation folder added: " + tex[chr].Count + ".");
            }
        }

        /// <summary>
        /// Returns null when nothing should change: a null sprite, a bad index, a sprite that is
        /// already a replacement, or one with no texture. The new sprite spans the whole texture at
        /// the original's pixels per unit, so a bigger texture draws bigger.
        /// </summary>
        public static Sprite Swap(int chr, Sprite s)
        {
            if (s == null || chr < 0 || chr > 2)
            {
                return null;
            }
            Sprite cached;
            if (made[chr].TryGetValue(s, out cached))
            {
                return cached;
            }
            if (back[chr].ContainsKey(s) || miss[chr].Contains(s))
            {
                return null;
            }
            Texture2D t;
            if (!tex[chr].TryGetValue(s.name.ToLowerInvariant(), out t))
            {
                miss[chr].Add(s);
                return null;
            }
            // Keeps the pivot at the same relative spot, so a 64x64 sprite with pivot (32, 0)
            // gives (0.5, 0).
            Vector2 piv = new Vector2(s.rect.width > 0f ? s.pivot.x / s.rect.width : 0.5f, s.rect.height > 0f ? s.pivot.y / s.rect.height : 0.5f);
            // For Dune, the old frame is taken as centred in a larger texture and keeps its pixel
            // offset. A 64x64 sprite with pivot (32, 0) in a 96x80 texture gives ((32+16)/96,
            // (0+8)/80) = (0.5, 0.1).
            if (chr == 2 && t.width >= s.rect.width && t.height >= s.rect.height)
            {
                piv = new Vector2((s.pivot.x + Mathf.Floor((t.width - s.rect.width) / 2f)) / t.width, (s.pivot.y + Mathf.Floor((t.height - s.rect.height) / 2f)) / t.height);
            }
            Sprite r = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), piv, s.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
            r.name = s.name;
            UnityEngine.Object.DontDestroyOnLoad(r);
            // Recording both directions hands out the same object every time and lets Undo map it
            // back.
            made[chr][s] = r;
            back[chr][r] = s;
            return r;
        }

        /// <summary>
        /// Only sprites made by Swap map back; anything else gives null, which callers take as
        /// leave unchanged.
        /// </summary>
        public static Sprite Undo(int chr, Sprite s)
        {
            if (s == null || chr < 0 || chr > 2)
            {
                return null;
            }
            Sprite v;
            return back[chr].TryGetValue(s, out v) ? v : null;
        }

        public static Sprite Convert(int chr, Sprite s, bool fwd)
        {
            return fwd ? Swap(chr, s) : Undo(chr, s);
        }
    }
}
