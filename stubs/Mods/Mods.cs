/*
 * Stand-ins for three other plugins that the pause card looks up, which aren't here: saveanywhere
 * with its slot screen, and two plugins that offer an Interpretation/FitToReskin setting.
 */
using BepInEx;

namespace SaveAnywhere
{
    [BepInPlugin("saveanywhere", "SaveAnywhere", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class SlotScreen
    {
        // True while its save slot screen shows on the pause screen.
        public static bool Open;
    }
}

namespace Hats
{
    [BepInPlugin("hatshatshats", "Hats", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Interpretation", "FitToReskin", false, "Fit hats to the Interpretation sprites.");
        }
    }
}

namespace Grenade
{
    [BepInPlugin("iregretnothing", "Grenade", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Interpretation", "FitToReskin", false, "Fit the grenade to the Interpretation sprites.");
        }
    }
}
