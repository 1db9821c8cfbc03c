/*
 * Stand-in for the game's own scripts, which can't run here: the members the plugin reads, and a
 * character's art kept in fields as a game script holds it, so the Reworker has game data to scan.
 */
using System.Collections.Generic;
using UnityEngine;

public class Body : MonoBehaviour
{
    // 0 Expie, 1 Milky, 2 Dune.
    public int charType;
    public Sprite[] frames;
    public List<Part> parts = new List<Part>();

    // The game sets the character up here; the plugin patches it.
    private void Start()
    {
    }
}

// One record of a character's art.
public struct Part
{
    public Sprite sprite;
}

public class Item : MonoBehaviour
{
    public Sprite sprite;
}

public class WoundView : MonoBehaviour
{
    public Body body;

    // The plugin patches it.
    private void Start()
    {
    }
}

public static class PauseHandler
{
    public static bool paused;
}
