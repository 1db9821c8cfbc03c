/*
 * Adds a Reworker to each Body when it starts and a WoundSkin to each WoundView, and these keep
 * the sprites below them in step with the settings. Reworker rewrites sprite fields of game
 * scripts in the character's object tree when the setting flips, and each frame it converts what
 * its SpriteRenderers show. WoundSkin does the same for UI Images and resizes them to fit. Both
 * pass the current on state to Packs.Convert, so one loop either applies replacements or restores
 * originals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Interpretation
{
    internal class Reworker : MonoBehaviour
    {
        public Body body;

        /// <summary>
        /// chr stays -1 until Start sets it, and LateUpdate does nothing while it is negative.
        /// </summary>
        private int chr = -1;
        private SpriteRenderer[] renderers = new SpriteRenderer[0];
        private float rescan;
        /// <summary>
        /// The state last written to the fields; LateUpdate compares it with Plugin.On to detect a
        /// flip.
        /// </summary>
        private bool applied;

        /// <summary>
        /// Removes itself when there is no Body or no texture for the character, so only characters
        /// with something to swap keep the per-frame work.
        /// </summary>
        private void Start()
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
            Scan(applied ? 1 : 0);
        }

        /// <summary>
        /// Climbs while the parent's subtree still holds exactly one Body and at most 150
        /// SpriteRenderers, so the scan takes in the character's whole tree but stops before a
        /// group that holds other Bodies.
        /// </summary>
        private Transform Root()
        {
            Transform t = body.transform;
            while (t.parent != null && t.parent.GetComponentsInChildren<Body>(true).Length == 1 && t.parent.GetComponentsInChildren<SpriteRenderer>(true).Length <= 150)
            {
                t = t.parent;
            }
            return t;
        }

        /// <summary>
        /// fields is 1 to swap fields in, 0 to restore them, and -1 to refresh only the renderer
        /// list.
        /// </summary>
        private void Scan(int fields)
        {
            Transform root = Root();
            renderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            if (fields < 0)
            {
                return;
            }
            bool fwd = fields == 1;
            int n = 0;
            MonoBehaviour[] all = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i] is Reworker)
                {
                    continue;
                }
                Type ty = all[i].GetType();
                // Only scripts from the assembly that defines Body are touched, and anything with
                // an Item above it is skipped.
                if (ty.Assembly != typeof(Body).Assembly || all[i].GetComponentInParent<Item>() != null)
                {
                    continue;
                }
                n += Fix(all[i], ty, 0, fwd);
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo((fwd ? "Interpretation" : "Vanilla") + " sprites on " + root.name + " (" + n + " fields).");
            }
        }

        // Sprite fields are always swapped; lists only one level deep.
        private int Fix(object o, Type ty, int depth, bool fwd)
        {
            // Counts the values it changed. It walks the type and its bases up to MonoBehaviour
            // and reads declared instance fields of every visibility, so private fields of base
            // classes are covered too.
            int n = 0;
            for (Type t = ty; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    try
                    {
                        if (ft == typeof(Sprite))
                        {
                            Sprite s = Packs.Convert(chr, f.GetValue(o) as Sprite, fwd);
                            if (s != null)
                            {
                                f.SetValue(o, s);
                                n++;
                            }
                        }
                        else if (ft == typeof(Sprite[]))
                        {
                            Sprite[] a = f.GetValue(o) as Sprite[];
                            if (a == null)
                            {
                                continue;
                            }
                            for (int i = 0; i < a.Length; i++)
                            {
                                Sprite s = Packs.Convert(chr, a[i], fwd);
                                if (s != null)
                                {
                                    a[i] = s;
                                    n++;
                                }
                            }
                        }
                        else if (depth == 0 && typeof(IList).IsAssignableFrom(ft))
                        {
                            // Other lists are visited only at depth 0. A record element is scanned
                            // at depth 1, so lists nested inside it are not followed.
                            IList l = f.GetValue(o) as IList;
                            if (l == null)
                            {
                                continue;
                            }
                            for (int i = 0; i < l.Count; i++)
                            {
                                object e = l[i];
                                if (e == null)
                                {
                                    continue;
                                }
                                if (e is Sprite)
                                {
                                    Sprite s = Packs.Convert(chr, (Sprite)e, fwd);
                                    if (s != null)
                                    {
                                        l[i] = s;
                                        n++;
                                    }
                                }
                                else
                                {
                                    Type et = e.GetType();
                                    if (et.IsPrimitive || e is UnityEngine.Object || e is string)
                                    {
                                        // The first primitive, string or Unity object element ends
                                        // the loop over that list.
                                        break;
                                    }
                                    int k = Fix(e, et, 1, fwd);
                                    if (k > 0)
                                    {
                                        // For a struct, e is a boxed copy, and without this
                                        // write-back the changes would be lost.
                                        l[i] = e;
                                        n += k;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return n;
        }

        private void LateUpdate()
        {
            if (chr < 0)
            {
                return;
            }
            // A flip rewrites fields at once and pushes the next refresh two seconds out.
            // Otherwise the renderer list is rebuilt every two unscaled seconds, which still runs
            // while game time is stopped.
            bool on = Plugin.On(chr);
            if (on != applied)
            {
                applied = on;
                Scan(on ? 1 : 0);
                rescan = 2f;
            }
            rescan -= Time.unscaledDeltaTime;
            if (rescan <= 0f)
            {
                rescan = 2f;
                Scan(-1);
            }
            // Renderers are checked every frame because a renderer can be given an original sprite
            // again at any time. Convert returns null for sprites already in the wanted state, so
            // those stay as they are.
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer r = renderers[i];
                if (r == null)
                {
                    continue;
                }
                Sprite s = Packs.Convert(chr, r.sprite, applied);
                if (s != null)
                {
                    r.sprite = s;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Body), "Start")]
    internal static class BodyStartPatch
    {
        /// <summary>
        /// Characters without textures get nothing, and the GetComponent check keeps to one
        /// Reworker per object. Errors are logged instead of propagating out of the postfix.
        /// </summary>
        private static void Postfix(Body __instance)
        {
            try
            {
                if (Packs.Count(__instance.charType) == 0)
                {
                    return;
                }
                if (__instance.GetComponent<Reworker>() == null)
                {
                    __instance.gameObject.AddComponent<Reworker>().body = __instance;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't add the sprite rework: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Unlike Reworker, it never removes itself. It reads the character from view.body every frame
    /// and skips frames where that is missing or has no textures.
    /// </summary>
    internal class WoundSkin : MonoBehaviour
    {
        public WoundView view;

        private Image[] images = new Image[0];
        private float rescan;
        /// <summary>
        /// The sprite each Image was last given here and the rect size it was left at. While the
        /// rect keeps that size it still fits that sprite, even if game code has put the original
        /// back since.
        /// </summary>
        private readonly Dictionary<Image, Sprite> given = new Dictionary<Image, Sprite>();
        private readonly Dictionary<Image, Vector2> left = new Dictionary<Image, Vector2>();

        private void LateUpdate()
        {
            if (view == null || view.body == null)
            {
                return;
            }
            int chr = view.body.charType;
            if (Packs.Count(chr) == 0)
            {
                return;
            }
            bool on = Plugin.On(chr);
            // rescan starts at zero, so the Image list is built on the first frame and then
            // refreshed once per unscaled second.
            rescan -= Time.unscaledDeltaTime;
            if (rescan <= 0f)
            {
                rescan = 1f;
                images = GetComponentsInChildren<Image>(true);
            }
            for (int i = 0; i < images.Length; i++)
            {
                Image im = images[i];
                if (im == null)
                {
                    continue;
                }
                Sprite from = im.sprite;
                Sprite to = Packs.Convert(chr, from, on);
                if (to == null)
                {
                    continue;
                }
                // Resize runs before the sprite is replaced because it still needs the size of
                // the sprite the rect fits.
                Sprite fits;
                Vector2 size;
                if (!given.TryGetValue(im, out fits) || !left.TryGetValue(im, out size) || !size.Equals(im.rectTransform.rect.size))
                {
                    fits = from;
                }
                Resize(im.rectTransform, fits, to);
                im.sprite = to;
                given[im] = to;
                left[im] = im.rectTransform.rect.size;
            }
        }

        /// <summary>
        /// Scales the rect by the ratio of new to old sprite pixels and shifts it so its centre
        /// stays put. A 100x100 rect with pivot (0, 0), going from a 64x64 to a 96x96 sprite,
        /// becomes 150x150 and moves by (-0.5*50, -0.5*50) = (-25, -25). Swapping back applies the
        /// inverse ratio.
        /// </summary>
        private static void Resize(RectTransform rt, Sprite from, Sprite to)
        {
            if (from.rect.width <= 0f || from.rect.height <= 0f)
            {
                return;
            }
            Vector2 now = rt.rect.size;
            if (now.x <= 0f || now.y <= 0f)
            {
                return;
            }
            Vector2 fit = new Vector2(now.x * to.rect.width / from.rect.width, now.y * to.rect.height / from.rect.height);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fit.x);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, fit.y);
            rt.anchoredPosition += Vector2.Scale(rt.pivot - new Vector2(0.5f, 0.5f), fit - now);
        }
    }

    [HarmonyPatch(typeof(WoundView), "Start")]
    internal static class WoundViewStartPatch
    {
        /// <summary>
        /// Adds one WoundSkin per WoundView and logs failures rather than throwing from the patched
        /// Start.
        /// </summary>
        private static void Postfix(WoundView __instance)
        {
            try
            {
                if (__instance.GetComponent<WoundSkin>() == null)
                {
                    __instance.gameObject.AddComponent<WoundSkin>().view = __instance;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't add the wound view rework: " + e.Message);
            }
        }
    }
}
