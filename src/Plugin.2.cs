/*
 * Replaces character sprites in a Unity game with PNG art, as a BepInEx plugin. Awake reads the
 * settings and loads every texture into Packs, keyed by the lower-cased sprite name for each
 * character index. It then patches Body.Start through Harmony so each character with art gets a
 * Reworker. Reworker rewrites sprite fields on the game's scripts by reflection and converts every
 * renderer's sprite each frame, using the copies Packs builds and caches. Switch draws
 * pause-screen buttons that flip the settings, and Reworker notices each change on its next
 * LateUpdate through Plugin.On.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Interpretation
{
	// Sprite replacements for Expie and Milky.
	// Put a PNG next to its vanilla name in plugins\Interpretation\Expie or plugins\Interpretation\Milky.
	[BepInPlugin("interpretation", "Interpretation", Version)]
	public class Plugin : BaseUnityPlugin
	{
		public const string Version = "1.1.1";

		/// <summary>
		/// set first in Awake, because Packs.Load and the Harmony patch both log through it.
		/// </summary>
		internal static ManualLogSource Log;
		internal static ConfigEntry<bool> Enabled;
		internal static ConfigEntry<bool> Expie;
		internal static ConfigEntry<bool> Milky;
		internal static ConfigEntry<bool> Dune;
		internal static ConfigEntry<bool> PauseMenu;

		internal static string Folder;

		void Awake()
		{
			Log = Logger;

			Enabled = Config.Bind("General", "Enabled", true, "Use the Interpretation sprites (by PixelPainter).");
			Expie = Config.Bind("Characters", "Expie", true, "Use the reworked sprites for Expie (the Experiment).");
			Milky = Config.Bind("Characters", "Milky", true, "Use the reworked sprites for Milky.");
			Dune = Config.Bind("Characters", "Dune", true, "Use Dune sprites, if a Dune folder exists in plugins\\Interpretation (none are made yet).");
			PauseMenu = Config.Bind("General", "PauseMenuSwitch", true, "Show the Interpretation switch on the pause screen.");

			// has to be set before Packs.Load, which reads it to find the loose PNG folders.
			Folder = Path.Combine(Path.GetDirectoryName(Info.Location), "Interpretation");

			Packs.Load();

			// applies every Harmony patch class in this assembly, which includes BodyStartPatch.
			new Harmony("interpretation").PatchAll(typeof(Plugin).Assembly);

			// a hidden host that lasts across scene loads, so the pause switch can draw in every
			// scene.
			var host = new GameObject("InterpretationSwitch");
			DontDestroyOnLoad(host);
			host.hideFlags = HideFlags.HideAndDontSave;
			host.AddComponent<Switch>();

			Log.LogInfo("Interpretation " + Version + " loaded. Expie and Milky sprites by PixelPainter.");
		}

		// is the switch turned on for this character
		internal static bool On(int chr)
		{
			// the master setting wins over the per-character ones. Indexes 0, 1 and 2 map to the
			// three character settings, and any other index gives false.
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

	// the replacement sprites
	internal static class Packs
	{
		// 0 = Expie, 1 = Milky, 2 = Dune
		static readonly Dictionary<string, Texture2D>[] tex = new[]
		{
			new Dictionary<string, Texture2D>(), new Dictionary<string, Texture2D>(), new Dictionary<string, Texture2D>(),
		};
		// the replacement made for each vanilla sprite, and the other way round
		static readonly Dictionary<Sprite, Sprite>[] made = new[]
		{
			new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>(),
		};
		/// <summary>
		/// maps each copy back to its vanilla sprite. Swap checks it so a copy is never reskinned
		/// again, even though it carries the vanilla name.
		/// </summary>
		static readonly Dictionary<Sprite, Sprite>[] back = new[]
		{
			new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>(), new Dictionary<Sprite, Sprite>(),
		};
		/// <summary>
		/// vanilla sprites with no matching texture, so a miss is looked up by name only once.
		/// </summary>
		static readonly HashSet<Sprite>[] miss = new[]
		{
			new HashSet<Sprite>(), new HashSet<Sprite>(), new HashSet<Sprite>(),
		};

		/// <summary>
		/// an out-of-range index counts as having no art, which makes callers skip that character.
		/// </summary>
		public static int Count(int chr)
		{
			return chr >= 0 && chr < 3 ? tex[chr].Count : 0;
		}

		static int CharOf(string dir)
		{
			string d = dir.ToLowerInvariant();
			// the checks run in order and the first match wins. Any name containing "milk" is
			// Milky, then "dune", then anything containing "exp". So "Expie" gives 0, "MilkExp"
			// gives 1, and "Other" gives -1.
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

		static void Add(int chr, string key, byte[] data)
		{
			// LoadImage resizes this 2x2 texture to the image. If it fails, the texture is dropped
			// and nothing is stored. Point filtering keeps pixel art sharp, and a later key with
			// the same name replaces an earlier one.
			Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			if (!t.LoadImage(data, false)) return;
			t.filterMode = FilterMode.Point;
			t.wrapMode = TextureWrapMode.Clamp;
			t.name = key;
			UnityEngine.Object.DontDestroyOnLoad(t);
			tex[chr][key] = t;
		}

		// Expie.graveyard_background.png or plugins\Interpretation\Expie\graveyard_background.png make graveyard_background.
		public static void Load()
		{
			Assembly a = typeof(Packs).Assembly;
			// first the built-in sprites, kept in the dll
			foreach (string r in a.GetManifestResourceNames())
			{
				if (!r.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				// the first part is skipped, the second picks the character, and the last is the
				// extension. The parts in between form the key. "X.Expie.graveyard_background.png"
				// gives four parts and the key graveyard_background.
				string[] p = r.Split('.');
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
					using (Stream s = a.GetManifestResourceStream(r))
					{
						byte[] data = new byte[s.Length];
						int got = 0;
						// Read may return fewer bytes than asked, so it loops until the buffer is
						// full or the stream ends.
						while (got < data.Length)
						{
							int n = s.Read(data, got, data.Length - got);
							if (n <= 0)
							{
								break;
							}
							got += n;
						}
						Add(chr, string.Join(".", p, 2, p.Length - 3).ToLowerInvariant(), data);
					}
				}
				catch (Exception e)
				{
					Plugin.Log.LogWarning("Couldn't load built-in sprite " + r + ": " + e.Message);
				}
			}
			// only Expie and Milky counts are logged here. Dune shows only in the folder log
			// below.
			for (int i = 0; i < 2; i++)
			{
				Plugin.Log.LogInfo("Built-in sprites for " + (i == 0 ? "Expie" : "Milky") + ": " + tex[i].Count + ".");
			}
			if (!Directory.Exists(Plugin.Folder))
			{
				return;
			}
			// only direct subfolders are matched by name. PNGs inside are found at any depth, and
			// since they load after the built-ins, a file replaces a built-in with the same name.
			// Two folders that map to one character feed the same table.
			foreach (string d in Directory.GetDirectories(Plugin.Folder))
			{
				int chr = CharOf(Path.GetFileName(d));
				if (chr < 0)
				{
					Plugin.Log.LogWarning("Skipped folder " + Path.GetFileName(d) + ": name it Expie, Milky or Dune.");
					continue;
				}
				foreach (string file in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
				{
					if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					try
					{
						Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
						// an image that won't decode is skipped without a warning.
						if (!t.LoadImage(File.ReadAllBytes(file), false)) continue;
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
				// the count includes the built-in sprites for that character.
				Plugin.Log.LogInfo("Sprites for " + (chr == 1 ? "Milky" : chr == 0 ? "Expie" : "Dune") + " with the plugins\\Interpretation folder added: " + tex[chr].Count + ".");
			}
		}

		// the vanilla sprite's reskinned copy, built on first use
		public static Sprite Swap(int chr, Sprite s)
		{
			// null means "leave the sprite as it is" to every caller.
			if (s == null || chr < 0 || chr > 2)
			{
				return null;
			}
			Sprite done;
			if (made[chr].TryGetValue(s, out done))
			{
				return done;
			}
			// copies and known misses both return null, so a renderer already showing a copy is
			// left alone.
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
			// where the reskinned art's pivot sits on its own rect, so it lines up on the body
			Vector2 pivot = new Vector2(s.rect.width > 0f ? s.pivot.x / s.rect.width : 0.5f, s.rect.height > 0f ? s.pivot.y / s.rect.height : 0.5f);
			// the pivot is turned from pixels into a 0-1 fraction: a 64x32 rect with its pivot at
			// (32, 0) gives (0.5, 0). The whole texture is used at the vanilla pixels-per-unit, so
			// a texture twice the vanilla size draws twice as large.
			done = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), pivot, s.pixelsPerUnit, 0, SpriteMeshType.FullRect);
			done.name = s.name;
			UnityEngine.Object.DontDestroyOnLoad(done);
			made[chr][s] = done;
			// both maps are filled together so Undo can find the vanilla sprite again.
			back[chr][done] = s;
			return done;
		}

		// the vanilla sprite behind a reskinned copy, or null if it isn't one
		public static Sprite Undo(int chr, Sprite s)
		{
			if (s == null || chr < 0 || chr > 2)
			{
				return null;
			}
			Sprite vanilla;
			// vanilla sprites give null here, so turning the art off touches only copies.
			return back[chr].TryGetValue(s, out vanilla) ? vanilla : null;
		}

		// the copy when on, the vanilla sprite when off
		public static Sprite Convert(int chr, Sprite s, bool fwd)
		{
			if (!fwd)
			{
				// off needs the vanilla sprite back, on needs the copy; either way null means no
				// change.
				return Undo(chr, s);
			}
			return Swap(chr, s);
		}
	}

	// swaps a character's own sprites
	internal class Reworker : MonoBehaviour
	{
		/// <summary>
		/// set by BodyStartPatch before Start runs, otherwise found on the same object.
		/// </summary>
		public Body body;
		/// <summary>
		/// stays -1 until Start, which keeps LateUpdate idle.
		/// </summary>
		int chr = -1;
		SpriteRenderer[] renderers = new SpriteRenderer[0];
		float rescan;
		/// <summary>
		/// the state last scanned, which LateUpdate compares with the settings to spot a change.
		/// </summary>
		bool applied;

		void Start()
		{
			if (body == null)
			{
				body = GetComponent<Body>();
			}
			if (body == null)
			{
				Destroy(this);
				return;
			}
			chr = body.charType;
			if (Packs.Count(chr) == 0)
			{
				Destroy(this);
				return;
			}
			applied = Plugin.On(chr);
			// when off, the scan finds no copies to undo and in effect only gathers the renderers.
			Scan(applied ? 1 : 0);
		}

		// the body's art, kept to the part the body makes so props nothing swaps stay cheap
		Transform Root()
		{
			Transform t = body.transform;
			// climbs while the parent's subtree holds only this Body and at most 150 renderers.
			// For a body under a 40-renderer object that sits beside another Body, the climb stops
			// at that object.
			while (t.parent != null && t.parent.GetComponentsInChildren<Body>(true).Length == 1 && t.parent.GetComponentsInChildren<SpriteRenderer>(true).Length <= 150)
			{
				t = t.parent;
			}
			return t;
		}

		// fields: -1 renderers only, 0 vanilla, 1 Interpretation
		void Scan(int fields)
		{
			Transform root = Root();
			// the renderer list is refreshed on every scan, including the -1 case LateUpdate uses.
			renderers = root.GetComponentsInChildren<SpriteRenderer>(true);
			if (fields < 0)
			{
				return;
			}

			bool fwd = fields == 1;
			int n = 0;
			foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true))
			{
				if (m == null || m is Reworker)
				{
					continue;
				}
				Type t = m.GetType();
				if (t.Assembly != typeof(Body).Assembly)
				{
					// only the game's own scripts
					continue;
				}
				if (m.GetComponentInParent<Item>() != null)
				{
					// held or placed items stay as they are
					continue;
				}
				// only the game's own scripts, not under an Item and not this component, are
				// rewritten.
				n += Fix(m, t, 0, fwd);
			}
			if (n > 0)
			{
				Plugin.Log.LogInfo((fwd ? "Interpretation" : "Vanilla") + " sprites on " + root.name + " (" + n + " fields).");
			}
		}

		// fields holding sprites, and one level into lists of records
		int Fix(object o, Type ty, int depth, bool fwd)
		{
			const BindingFlags find = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
			int n = 0;
			// walks up the type's base classes because DeclaredOnly hides inherited private
			// fields. It stops at MonoBehaviour, object and ValueType, so Unity's own fields are
			// never touched.
			for (Type t = ty; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(find))
				{
					Type ft = f.FieldType;
					try
					{
						if (ft == typeof(Sprite))
						{
							Sprite now = Packs.Convert(chr, f.GetValue(o) as Sprite, fwd);
							if (now != null)
							{
								f.SetValue(o, now);
								n++;
							}
						}
						else if (ft == typeof(Sprite[]))
						{
							// array elements are replaced in place, so no SetValue is needed.
							Sprite[] arr = f.GetValue(o) as Sprite[];
							if (arr == null)
							{
								continue;
							}
							for (int i = 0; i < arr.Length; i++)
							{
								Sprite now = Packs.Convert(chr, arr[i], fwd);
								if (now != null)
								{
									arr[i] = now;
									n++;
								}
							}
						}
						else if (depth == 0 && typeof(System.Collections.IList).IsAssignableFrom(ft))
						{
							// only the outer call, at depth 0, enters lists. Records inside a list
							// are walked at depth 1, so lists nested in them are left alone.
							System.Collections.IList l = f.GetValue(o) as System.Collections.IList;
							if (l == null)
							{
								continue;
							}
							for (int i = 0; i < l.Count; i++)
							{
								object v = l[i];
								if (v == null)
								{
									continue;
								}
								if (v is Sprite)
								{
									Sprite now = Packs.Convert(chr, v as Sprite, fwd);
									if (now != null)
									{
										l[i] = now;
										n++;
									}
								}
								else
								{
									// a record in one of the character's own lists, keep to those
									Type et = v.GetType();
									// the first primitive, Unity object or string element ends the
									// whole list, treating the list as all of one kind.
									if (et.IsPrimitive || v is UnityEngine.Object || v is string)
									{
										break;
									}
									int k = Fix(v, et, 1, fwd);
									if (k > 0)
									{
										// a struct element is a boxed copy, so the changed box has
										// to be written back for the list to see it.
										l[i] = v;
										n += k;
									}
								}
							}
						}
					}
					catch (Exception)
					{
						// only one sprite field on its own, never stop the rest
					}
				}
			}
			// the count is used only for the log line.
			return n;
		}

		void LateUpdate()
		{
			if (chr < 0)
			{
				return;
			}

			// read every frame, so a toggle on the pause screen takes effect on the next frame.
			bool fwd = Plugin.On(chr);
			if (fwd != applied)
			{
				// on or off, rescan the rest too
				applied = fwd;
				Scan(fwd ? 1 : 0);
				rescan = 2f;
			}

			// a face changes on its own
			rescan -= Time.unscaledDeltaTime;
			// uses unscaled time, so renderers added while the game is paused are still picked up
			// every 2 seconds.
			if (rescan <= 0f)
			{
				rescan = 2f;
				Scan(-1);
			}

			for (int i = 0; i < renderers.Length; i++)
			{
				SpriteRenderer r = renderers[i];
				if (r == null)
				{
					continue;
				}
				// runs every frame to catch sprites that animation or game code set since the last
				// frame.
				Sprite now = Packs.Convert(chr, r.sprite, fwd);
				if (now != null)
				{
					r.sprite = now;
				}
			}
		}
	}

	// the reskin on the game's own character
	[HarmonyPatch(typeof(Body), "Start")]
	static class BodyStartPatch
	{
		/// <summary>
		/// runs after Body.Start. Characters without art get nothing, and a failure is only logged.
		/// </summary>
		static void Postfix(Body __instance)
		{
			try
			{
				if (Packs.Count(__instance.charType) == 0)
				{
					return;
				}
				if (__instance.GetComponent<Reworker>() == null)
				{
					// passes the body in so Reworker skips its own lookup.
					__instance.gameObject.AddComponent<Reworker>().body = __instance;
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("Couldn't add the sprite rework: " + e.Message);
			}
		}
	}

	// a switch on the pause screen
	class Switch : MonoBehaviour
	{
		/// <summary>
		/// the extras are gathered once, the first time the panel is drawn.
		/// </summary>
		bool looked;
		GUIStyle box;
		GUIStyle title;
		GUIStyle button;
		GUIStyle small;

		// a setting another mod offers to fit its extras to the reskin
		class Extra
		{
			public string Label;
			public ConfigEntry<bool> Entry;
		}

		readonly List<Extra> extras = new List<Extra>();

		void Look()
		{
			looked = true;
			Add("hatshatshats", "Fit hats to the reskin");
			Add("iregretnothing", "Fit the grenade to the reskin");
		}

		void Add(string guid, string label)
		{
			BepInEx.PluginInfo info;
			// only a loaded plugin that offers a bool setting "FitToReskin" under "Interpretation"
			// gets a button.
			if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null || info.Instance == null)
			{
				return;
			}
			ConfigEntry<bool> entry;
			if (!info.Instance.Config.TryGetEntry("Interpretation", "FitToReskin", out entry))
			{
				return;
			}
			extras.Add(new Extra { Label = label, Entry = entry });
		}

		void Styles()
		{
			// built once, and only inside OnGUI, because GUI.skin is usable only there.
			if (box != null)
			{
				return;
			}
			Texture2D dark = new Texture2D(1, 1);
			dark.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.06f, 0.82f));
			dark.Apply();
			dark.hideFlags = HideFlags.HideAndDontSave;

			box = new GUIStyle(GUI.skin.box);
			box.normal.background = dark;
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

		static FieldInfo slotOpen;
		static bool slotLooked;

		// hidden while SaveAnywhere's slot screen is open
		static bool Covered()
		{
			// the reflection lookup runs once. If the plugin or field is missing, the field stays
			// null and the panel is never hidden.
			if (!slotLooked)
			{
				slotLooked = true;
				BepInEx.PluginInfo info;
				if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("saveanywhere", out info) && info != null && info.Instance != null)
				{
					Type t = info.Instance.GetType().Assembly.GetType("SaveAnywhere.SlotScreen");
					if (t != null)
					{
						slotOpen = t.GetField("Open", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
					}
				}
			}
			try
			{
				return slotOpen != null && (bool)slotOpen.GetValue(null);
			}
			catch (Exception)
			{
				// the window moved or vanished, never freeze the switch
				return false;
			}
		}

		static string Mark(bool on)
		{
			return on ? "[ON]  " : "[OFF] ";
		}

		void OnGUI()
		{
			// drawn only while the game is paused and the pause switch setting is on.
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

			Matrix4x4 save = GUI.matrix;
			// the layout uses a 1080-high frame scaled uniformly. On a 720-high screen the scale
			// is about 0.67, so the 360-wide panel is 240 pixels. With two extras, h is 152 + 80 +
			// 8 = 240 and top is 1080 - 240 - 24 = 816.
			float scale = Screen.height / 1080f;
			GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

			float w = 360f;
			// the switch, the two characters, any mod's extras, the credit line
			float h = 152f + extras.Count * 40f + (extras.Count > 0 ? 8f : 0f);

			// bottom left corner
			float top = 1080f - h - 24f;

			GUILayout.BeginArea(new Rect(24f, top, w, h), box);

			GUILayout.Label("INTERPRETATION", title);

			string master = Plugin.Enabled.Value ? "Sprites: Interpretation" : "Sprites: Vanilla";
			if (GUILayout.Button(master, button, GUILayout.Height(36f)))
			{
				Plugin.Enabled.Value = !Plugin.Enabled.Value;
			}

			GUILayout.BeginHorizontal();
			// greys out the character buttons while the master switch is off.
			GUI.enabled = Plugin.Enabled.Value;
			if (GUILayout.Button(Mark(Plugin.Expie.Value) + "Expie", button, GUILayout.Height(34f)))
			{
				Plugin.Expie.Value = !Plugin.Expie.Value;
			}
			if (GUILayout.Button(Mark(Plugin.Milky.Value) + "Milky", button, GUILayout.Height(34f)))
			{
				Plugin.Milky.Value = !Plugin.Milky.Value;
			}
			// reset here so the extras' buttons stay clickable.
			GUI.enabled = true;
			GUILayout.EndHorizontal();

			if (extras.Count > 0)
			{
				// a small gap before the extras, so they don't crowd the two characters above
				GUILayout.Space(8f);
			}
			foreach (Extra e in extras)
			{
				if (GUILayout.Button(Mark(e.Entry.Value) + e.Label, button, GUILayout.Height(34f)))
				{
					e.Entry.Value = !e.Entry.Value;
				}
			}

			GUILayout.Label("Sprites by PixelPainter", small);

			GUILayout.EndArea();

			// restored so other GUI drawing is not scaled.
			GUI.matrix = save;
		}
	}
}
