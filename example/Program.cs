/*
 * Does the host's part, as BepInEx and the game would: loads every plugin dll under the folder it
 * is given, then reads commands from standard input, one a line, and plays the game around them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bodies and wound views are kept in the order they are made, and commands refer to them by a
/// number that starts at 1, so the first body made is body 1.
/// </summary>
internal static class Program
{
    private static readonly List<Body> bodies = new List<Body>();
    private static readonly List<WoundView> wounds = new List<WoundView>();

    private static int Main(string[] args)
    {
        // Floats joined into output strings, such as the rect sizes in Show, then print with a dot
        // on every machine, and int.TryParse reads numbers the same way everywhere.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: dotnet run --project example -- <plugins folder>");
            return 1;
        }
        // The search goes into subfolders, and each dll's full path is what the Chainloader stores
        // as the plugin's Location.
        foreach (string dll in Directory.GetFiles(Path.GetFullPath(args[0]), "*.dll", SearchOption.AllDirectories))
        {
            // The host's own assemblies stay the ones it holds.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(dll))))
            {
                continue;
            }
            // A dll that won't load, or whose plugin constructor throws, is reported and skipped
            // while the rest still load; plugins registered from that dll before the failure stay
            // registered.
            try
            {
                Chainloader.LoadPlugins(dll);
            }
            catch (Exception e)
            {
                Console.WriteLine("Skipped " + dll + ": " + e.Message);
            }
        }
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Only spaces separate words, and runs of them count as one; a blank line gives no
            // words and is skipped.
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Bad input surfaces as ArgumentException, whose message is printed before the next
            // line is read; any other exception is not caught here.
            try
            {
                if (w.Length > 0)
                {
                    Run(w, line);
                }
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
            }
        }
        return 0;
    }

    private static void Run(string[] w, string line)
    {
        switch (w[0])
        {
            case "body":
                // The name uses the number the body is about to get. AddComponent runs Awake at
                // once, but Start waits for the next frame command.
                Body b = new GameObject("Body " + (bodies.Count + 1)).AddComponent<Body>();
                // For example, "body 1 head arm" gives charType 1 and two parts; "body 1" alone
                // gives an empty frames array.
                b.charType = Number(w, 1);
                b.frames = new Sprite[w.Length - 2];
                for (int i = 2; i < w.Length; i++)
                {
                    // The same Sprite instance goes to the child's renderer, to frames and to
                    // parts, and Show prints all three, so replacing it in only one place shows
                    // up.
                    GameObject part = new GameObject(w[i]);
                    part.transform.parent = b.transform;
                    Sprite s = Vanilla(w[i]);
                    part.AddComponent<SpriteRenderer>().sprite = s;
                    b.frames[i - 2] = s;
                    // Part is a struct, so the list holds copies; changing a part's sprite means
                    // storing a new element.
                    b.parts.Add(new Part { sprite = s });
                }
                bodies.Add(b);
                Console.WriteLine("body " + bodies.Count);
                break;
            case "wound":
                WoundView v = new GameObject("Wound view").AddComponent<WoundView>();
                v.body = BodyAt(Number(w, 1));
                for (int i = 2; i < w.Length; i++)
                {
                    // Asking for RectTransform here is required, because Image.rectTransform casts
                    // the transform.
                    GameObject go = new GameObject(w[i], typeof(RectTransform));
                    go.transform.parent = v.transform;
                    Image im = go.AddComponent<Image>();
                    im.sprite = Vanilla(w[i]);
                    // Pivot at the bottom left, so a resize shows in the position as well.
                    im.rectTransform.pivot = new Vector2(0f, 0f);
                    // With the pivot at 0,0 and a 100 by 100 size, the rect is 100x100 at 0,0
                    // until something resizes it.
                    im.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 100f);
                    im.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 100f);
                }
                wounds.Add(v);
                Console.WriteLine("wound " + wounds.Count);
                break;
            case "frame":
                float seconds = 0.02f;
                // With no argument the TryParse is never reached and seconds stays 0.02; "frame
                // 0.5" plays one half-second frame.
                if (w.Length > 1 && !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                {
                    throw new ArgumentException("Not a number of seconds: " + w[1]);
                }
                Frame.Run(seconds);
                break;
            case "pause":
            case "resume":
                PauseHandler.paused = w[0] == "pause";
                break;
            case "click":
                if (w.Length < 2)
                {
                    throw new ArgumentException("Use: click <text>");
                }
                // The text is cut from the raw line after the first "click", which is the command
                // word, so spaces inside it survive: "click Save game" gives "Save game". The
                // request lasts only through the next frame.
                GUILayout.Click = line.Substring(line.IndexOf("click") + 5).Trim();
                break;
            case "set":
                PluginInfo info;
                ConfigEntry<bool> e;
                bool on;
                // bool.TryParse takes true or false in any letter case.
                if (w.Length != 4 || !bool.TryParse(w[3], out on))
                {
                    throw new ArgumentException("Use: set <section> <key> true|false");
                }
                // Only the plugin registered as "interpretation" is searched, and only an entry
                // bound as bool is found.
                if (!Chainloader.PluginInfos.TryGetValue("interpretation", out info) || !info.Instance.Config.TryGetEntry(w[1], w[2], out e))
                {
                    throw new ArgumentException("No setting " + w[1] + "/" + w[2]);
                }
                e.Value = on;
                break;
            case "show":
                Show();
                break;
            default:
                throw new ArgumentException("Unknown command " + w[0] + "; use body, wound, frame, pause, resume, click, set or show.");
        }
    }

    private static int Number(string[] w, int i)
    {
        int n;
        if (w.Length <= i || !int.TryParse(w[i], out n))
        {
            throw new ArgumentException("A number is needed after " + w[0] + ".");
        }
        return n;
    }

    /// <summary>
    /// Numbers start at 1, so body n is bodies[n - 1].
    /// </summary>
    private static Body BodyAt(int n)
    {
        if (n < 1 || n > bodies.Count)
        {
            throw new ArgumentException("No body " + n + ".");
        }
        return bodies[n - 1];
    }

    // A vanilla sprite: its own 64x64 texture, pivot at the bottom centre.
    private static Sprite Vanilla(string name)
    {
        // Every sprite gets its own texture named "vanilla". The relative pivot 0.5,0 becomes 32,0
        // in pixels (0.5 × 64 and 0 × 64).
        Texture2D t = new Texture2D(64, 64);
        t.name = "vanilla";
        Sprite s = Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0f), 100f, 0u, SpriteMeshType.FullRect);
        s.name = name;
        return s;
    }

    private static string Describe(Sprite s)
    {
        // For example: "head (texture vanilla 64x64, pivot (32, 0))".
        return s.name + " (texture " + s.texture.name + " " + s.texture.width + "x" + s.texture.height + ", pivot " + s.pivot + ")";
    }

    private static void Show()
    {
        for (int i = 0; i < bodies.Count; i++)
        {
            Body b = bodies[i];
            Console.WriteLine("body " + (i + 1) + ", charType " + b.charType);
            // This covers the body's own object and every object below it.
            foreach (SpriteRenderer r in b.GetComponentsInChildren<SpriteRenderer>(true))
            {
                Console.WriteLine("  renderer " + Describe(r.sprite));
            }
            // The body command adds one part for each frame, so parts[j] exists for each j.
            for (int j = 0; j < b.frames.Length; j++)
            {
                Console.WriteLine("  frames[" + j + "] " + Describe(b.frames[j]));
                Console.WriteLine("  parts[" + j + "] " + Describe(b.parts[j].sprite));
            }
        }
        for (int i = 0; i < wounds.Count; i++)
        {
            // A body that is not in the list, null included, prints as body 0, since IndexOf gives
            // -1.
            Console.WriteLine("wound " + (i + 1) + ", body " + (bodies.IndexOf(wounds[i].body) + 1));
            foreach (Image im in wounds[i].GetComponentsInChildren<Image>(true))
            {
                Rect r = im.rectTransform.rect;
                Console.WriteLine("  image " + Describe(im.sprite) + ", rect " + r.width + "x" + r.height + " at " + im.rectTransform.anchoredPosition);
            }
        }
        // Drawn holds only the controls of the last frame's OnGUI calls, so an empty list means
        // nothing was drawn then.
        Console.WriteLine("pause card:" + (GUILayout.Drawn.Count == 0 ? " not shown" : ""));
        foreach (GUILayout.Control c in GUILayout.Drawn)
        {
            Console.WriteLine("  " + c.Kind + " " + c.Text + (c.Enabled ? "" : " (greyed out)"));
        }
    }
}
