/*
 * One test for each job in shared/jobs.md, then the rules they rest on. The plugin is loaded once,
 * as BepInEx loads it, with art written beside it first; the game is played through the stand-ins.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Exercises the sprite-swap plugin end to end: a static constructor writes PNG art into an
/// Interpretation folder beside the test binaries, loads both plugin assemblies once, and records
/// the settings as loaded. xUnit builds a new instance for each test, and its constructor turns
/// every listed setting back on and clears the pause and slot-screen flags, so each test starts
/// from the same state. Each test builds bodies from 64×64 sprites whose texture is named
/// "vanilla", advances frames, and reads back which texture renderers, frames, parts and UI images
/// show. Click tests drive the pause-menu card through GUILayout.Click and read it back through
/// GUILayout.Drawn.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Section and key pairs, in the same order as Loaded, and the only settings the instance
    /// constructor resets.
    /// </summary>
    private static readonly string[][] Settings = { new[] { "General", "Enabled" }, new[] { "Characters", "Expie" }, new[] { "Characters", "Milky" }, new[] { "Characters", "Dune" }, new[] { "General", "PauseMenuSwitch" } };
    // The settings as Awake left them.
    private static readonly bool[] Loaded;

    // Packs keeps its tables for the run, so the art is written and the plugins loaded once.
    static PluginTests()
    {
        // Removing art left by an earlier run keeps the folder holding exactly the files below.
        string dir = Path.Combine(AppContext.BaseDirectory, "Interpretation");
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        // Nested one folder deep and capitalised, so the lookup test shows that WALK finds it and
        // the texture comes out named "walk".
        Png(Path.Combine(dir, "Milky", "poses", "Walk.png"), 96, 96);
        Png(Path.Combine(dir, "Expie", "graveyard_background.png"), 32, 16);
        Png(Path.Combine(dir, "Dune", "run.png"), 96, 80);
        // Milky's "both" frame takes this art while Dune's does not, as FolderArt expects.
        Png(Path.Combine(dir, "Milk_Dune", "both.png"), 8, 8);
        Png(Path.Combine(dir, "Stuff", "stray.png"), 8, 8);
        // Valid PNG data under a .txt name, which must be skipped.
        Png(Path.Combine(dir, "Expie", "face.txt"), 8, 8);
        // A .png name holding text, which must load as no art rather than fail.
        File.WriteAllText(Path.Combine(dir, "Expie", "broken.png"), "not an image");
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Interpretation.dll"));
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Mods.dll"));
        // Read before any test flips a setting, so the Load test sees Awake's defaults.
        Loaded = Settings.Select(s => Setting(s[0], s[1]).Value).ToArray();
    }

    public PluginTests()
    {
        foreach (string[] s in Settings)
        {
            // Earlier tests switch settings off; without this they would leak into later ones.
            Setting(s[0], s[1]).Value = true;
        }
        PauseHandler.paused = false;
        SaveAnywhere.SlotScreen.Open = false;
    }

    private static void Png(string path, int w, int h)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (FileStream f = File.Create(path))
        {
            // Pixel contents are irrelevant; tests only check the image's size and the texture's
            // name.
            new ImageWriter().WritePng(new byte[w * h * 4], w, h, ColorComponents.RedGreenBlueAlpha, f);
        }
    }

    private static ConfigEntry<bool> Setting(string section, string key, string guid = "interpretation")
    {
        ConfigEntry<bool> e;
        // Fails the test outright if the plugin with this guid never bound the entry.
        Assert.True(Chainloader.PluginInfos[guid].Instance.Config.TryGetEntry(section, key, out e));
        return e;
    }

    // Pivot at (16, 0), off centre so that the relative spot shows.
    private static Sprite Vanilla(string name)
    {
        Texture2D t = new Texture2D(64, 64);
        t.name = "vanilla";
        // A normalised pivot of (0.25, 0) on 64 pixels is (16, 0); the swapped sprite must keep
        // the same relative spot.
        Sprite s = Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.25f, 0f), 100f, 0u, SpriteMeshType.FullRect);
        s.name = name;
        return s;
    }

    // A character with one renderer for each name, and the same sprites in its fields.
    private static Body MakeBody(int charType, params string[] names)
    {
        Body b = new GameObject("Body").AddComponent<Body>();
        b.charType = charType;
        b.frames = names.Select(Vanilla).ToArray();
        foreach (Sprite s in b.frames)
        {
            GameObject go = new GameObject(s.name);
            go.transform.parent = b.transform;
            go.AddComponent<SpriteRenderer>().sprite = s;
            // Frames and parts hold the very sprite objects the renderers show, so the swap must
            // reach all three.
            b.parts.Add(new Part { sprite = s });
        }
        return b;
    }

    private static SpriteRenderer Renderer(Body b, string name)
    {
        // Single throws unless exactly one renderer, inactive ones included, carries the name.
        return b.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == name);
    }

    // The texture each renderer, frame and part shows, which must agree.
    private static string Shown(Body b, string name)
    {
        // The name must be one passed to MakeBody, or the index is -1 and the lookup throws.
        int i = Array.FindIndex(b.frames, s => s.name == name);
        string r = Renderer(b, name).sprite.texture.name;
        Assert.Equal(r, b.frames[i].texture.name);
        Assert.Equal(r, b.parts[i].sprite.texture.name);
        return r;
    }

    private static string[] Card()
    {
        // Turns the drawn controls into text, marking disabled ones so greyed state can be
        // asserted.
        return GUILayout.Drawn.Select(c => c.Text + (c.Enabled ? "" : " (greyed)")).ToArray();
    }

    private static void Frame(float seconds = 0.02f)
    {
        // Tests pass 1 second twice to cross the two-second rescan.
        UnityEngine.Frame.Run(seconds);
    }

    [Fact]
    public void Load_BindsTheSettingsOnAndJoinsThePauseSwitch()
    {
        Assert.All(Loaded, Assert.True);
        PauseHandler.paused = true;
        Frame();
        // The heading shows only because the switch joined the paused menu.
        Assert.Contains("INTERPRETATION", Card());
    }

    [Fact]
    public void BuiltInArt_ReplacesAVanillaSpriteOfItsName()
    {
        Body dune = MakeBody(2, "idle");
        Frame();
        // No idle.png is written, so the texture named "idle" comes from built-in art.
        Assert.Equal("idle", Shown(dune, "idle"));
    }

    [Fact]
    public void FolderArt_IsFoundByFolderAndNameAndWinsOverTheBuiltIn()
    {
        Body milky = MakeBody(1, "WALK", "both");
        Body expie = MakeBody(0, "graveyard_background", "face", "broken", "stray");
        Body dune = MakeBody(2, "both", "stray");
        Frame();
        Assert.Equal("walk", Shown(milky, "WALK"));
        Assert.Equal("both", Shown(milky, "both"));
        // Width 32 matches the written file, so the folder art beat any built-in art of that name.
        Assert.Equal(32, Renderer(expie, "graveyard_background").sprite.texture.width);
        // A non-PNG file, data that isn't an image and a folder named for no one give no art.
        Assert.Equal("vanilla", Shown(expie, "face"));
        Assert.Equal("vanilla", Shown(expie, "broken"));
        Assert.Equal("vanilla", Shown(expie, "stray"));
        Assert.Equal("vanilla", Shown(dune, "both"));
        Assert.Equal("vanilla", Shown(dune, "stray"));
    }

    [Fact]
    public void Reskin_SwapsRenderersAndFieldsAndPutsVanillaBack()
    {
        Body milky = MakeBody(1, "walk", "plain");
        GameObject held = new GameObject("held");
        held.transform.parent = milky.transform;
        Item item = held.AddComponent<Item>();
        // A sprite held by an Item rather than a renderer or Body field must stay untouched.
        item.sprite = Vanilla("walk");
        Sprite vanilla = milky.frames[0];
        Frame();
        Assert.Equal("walk", Shown(milky, "walk"));
        Assert.Equal("vanilla", Shown(milky, "plain"));
        Assert.Equal("vanilla", item.sprite.texture.name);

        Setting("Characters", "Milky").Value = false;
        Frame();
        // Same, not Equal: the original sprite object itself comes back in all three places.
        Assert.Same(vanilla, Renderer(milky, "walk").sprite);
        Assert.Same(vanilla, milky.frames[0]);
        Assert.Same(vanilla, milky.parts[0].sprite);

        Setting("Characters", "Milky").Value = true;
        Frame();
        Assert.Equal("walk", Shown(milky, "walk"));
    }

    [Fact]
    public void Reskin_KeepsThePivotAndCentresDunesOldFrame()
    {
        Body milky = MakeBody(1, "walk");
        Body dune = MakeBody(2, "run");
        Frame();
        // The vanilla pivot (16, 0) is a quarter of 64; a quarter of the 96-wide art gives (24,
        // 0).
        Assert.Equal(new Vector2(24f, 0f), Renderer(milky, "walk").sprite.pivot);
        Assert.Equal(new Vector2(96f, 80f), Renderer(dune, "run").sprite.rect.size);
        // Dune's 64×64 frame centred in 96×80 shifts by ((96−64)/2, (80−64)/2) = (16, 8), so (16,
        // 0) becomes (32, 8).
        Assert.Equal(new Vector2(32f, 8f), Renderer(dune, "run").sprite.pivot);
    }

    [Fact]
    public void Reskin_FollowsTheGameResettingRenderersAndAddingThemEveryTwoSeconds()
    {
        Body milky = MakeBody(1, "walk");
        Frame();
        // Mimics game code writing a fresh vanilla sprite back into both the renderer and the
        // field.
        Renderer(milky, "walk").sprite = milky.frames[0] = Vanilla("walk");
        Frame();
        Assert.Equal("walk", Renderer(milky, "walk").sprite.texture.name);

        GameObject late = new GameObject("late");
        late.transform.parent = milky.transform;
        SpriteRenderer r = late.AddComponent<SpriteRenderer>();
        r.sprite = Vanilla("walk");
        Frame(1f);
        // One second in, the renderer added late is not yet seen.
        Assert.Equal("vanilla", r.sprite.texture.name);
        Frame(1f);
        // After two seconds the rescan has picked it up.
        Assert.Equal("walk", r.sprite.texture.name);
    }

    [Fact]
    public void WoundView_ShowsTheArtResizedAboutItsCentreAndGivesItBack()
    {
        WoundView view = new GameObject("wounds").AddComponent<WoundView>();
        view.body = MakeBody(1);
        GameObject go = new GameObject("walk", typeof(RectTransform));
        go.transform.parent = view.transform;
        Image im = go.AddComponent<Image>();
        Sprite vanilla = im.sprite = Vanilla("walk");
        im.rectTransform.pivot = new Vector2(0f, 0f);
        im.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 100f);
        im.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 100f);
        Frame();
        Assert.Equal("walk", im.sprite.texture.name);
        // 150 is 100 scaled by 96/64, the art's width over the vanilla width.
        Assert.Equal(new Vector2(150f, 150f), im.rectTransform.rect.size);
        // With pivot (0, 0), growing by 50 about the centre (50, 50) moves the corner 25 down and
        // left.
        Assert.Equal(new Vector2(-25f, -25f), im.rectTransform.anchoredPosition);

        // Game code puts the original back without resizing; the rect keeps its fitted size.
        im.sprite = vanilla;
        Frame();
        Assert.Equal("walk", im.sprite.texture.name);
        Assert.Equal(new Vector2(150f, 150f), im.rectTransform.rect.size);

        // Turning Milky off must restore the same sprite, the 100×100 size and the original
        // position.
        Setting("Characters", "Milky").Value = false;
        Frame();
        Assert.Same(vanilla, im.sprite);
        Assert.Equal(new Vector2(100f, 100f), im.rectTransform.rect.size);
        Assert.Equal(new Vector2(0f, 0f), im.rectTransform.anchoredPosition);
    }

    [Fact]
    public void OnOff_MasterOverridesEachCharacterAndOthersAreNeverSwapped()
    {
        Body expie = MakeBody(0, "graveyard_background");
        Body milky = MakeBody(1, "walk");
        Body dune = MakeBody(2, "run");
        // charType 3 belongs to none of the three characters, so even names with art stay vanilla.
        Body other = MakeBody(3, "walk", "run", "idle");
        Frame();
        Assert.Equal("walk", Shown(milky, "walk"));
        Assert.All(other.frames, s => Assert.Equal("vanilla", Shown(other, s.name)));

        Setting("General", "Enabled").Value = false;
        Frame();
        Assert.Equal("vanilla", Shown(expie, "graveyard_background"));
        Assert.Equal("vanilla", Shown(milky, "walk"));
        Assert.Equal("vanilla", Shown(dune, "run"));

        Setting("General", "Enabled").Value = true;
        // With the master back on, only the character switched off stays vanilla.
        Setting("Characters", "Expie").Value = false;
        Frame();
        Assert.Equal("vanilla", Shown(expie, "graveyard_background"));
        Assert.Equal("walk", Shown(milky, "walk"));
        Assert.Equal("run", Shown(dune, "run"));
    }

    [Fact]
    public void Switch_ShowsOnlyWhenPausedAllowedAndUncovered()
    {
        Frame();
        Assert.Empty(Card());
        PauseHandler.paused = true;
        Frame();
        // The hat and grenade rows read settings of the other two plugins, which start off.
        Assert.Equal(new[] { "INTERPRETATION", "Sprites: Interpretation", "[ON]  Expie", "[ON]  Milky", "[ON]  Dune", "[OFF] Fit hats to the reskin", "[OFF] Fit the grenade to the reskin", "Sprites by RendaRia" }, Card());
        SaveAnywhere.SlotScreen.Open = true;
        Frame();
        Assert.Empty(Card());
        SaveAnywhere.SlotScreen.Open = false;
        Setting("General", "PauseMenuSwitch").Value = false;
        Frame();
        Assert.Empty(Card());
    }

    [Fact]
    public void Switch_ButtonsFlipTheirSettingsAndCharactersWaitForTheMaster()
    {
        PauseHandler.paused = true;
        GUILayout.Click = "Expie";
        Frame();
        Assert.False(Setting("Characters", "Expie").Value);

        // Flipping the master greys the character rows, so clicking Milky below leaves it on.
        GUILayout.Click = "Sprites: Interpretation";
        Frame();
        Assert.False(Setting("General", "Enabled").Value);
        GUILayout.Click = "Milky";
        Frame();
        Assert.True(Setting("Characters", "Milky").Value);
        Assert.Contains("[ON]  Milky (greyed)", Card());
        Assert.Contains("Sprites: Vanilla", Card());

        GUILayout.Click = "hats";
        Frame();
        GUILayout.Click = "grenade";
        Frame();
        Assert.True(Setting("Interpretation", "FitToReskin", "hatshatshats").Value);
        Assert.True(Setting("Interpretation", "FitToReskin", "iregretnothing").Value);
        // These belong to other plugins and are not reset by the constructor, so the test turns
        // them off itself.
        Setting("Interpretation", "FitToReskin", "hatshatshats").Value = false;
        Setting("Interpretation", "FitToReskin", "iregretnothing").Value = false;
    }
}
