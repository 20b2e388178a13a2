/*
 * ElementGlow sits on a character and shows its element as a coloured point light plus an emission
 * tint set through the material manager. ElementMath holds the element ids, names and colours,
 * along with the pure rules for applying a stone, damage, resistances, drops and biome choice.
 * Each glow registers in a static list so that RefreshAll can reapply settings. A repeating Check
 * reads the element, and on non-owners also the level, from the networked object and refreshes
 * when these differ from what is shown. Quiet suspends that adoption for three checks so values
 * just set by a stone are not replaced by stored data that has not arrived yet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PackBeasts
{
    public class ElementGlow : MonoBehaviour
    {
        /// <summary>
        /// Holds every live instance: added in Awake, removed in OnDestroy.
        /// </summary>
        private static readonly List<ElementGlow> All = new List<ElementGlow>();
        /// <summary>
        /// -1 means the emission property id has not been looked up yet. Tint fills it in before
        /// any value is set, so Untint only ever runs with a looked-up id.
        /// </summary>
        private static int s_emissionId = -1;
        /// <summary>
        /// Session-wide caps on log lines: five change messages and three quiet-period messages.
        /// </summary>
        private static int s_changeLogs;
        private static int s_quietLogs;

        private Character m_character;
        private ZNetView m_nview;
        private int m_element;
        private Light m_light;
        private bool m_tinted;
        /// <summary>
        /// Number of upcoming Check calls that skip adopting stored values.
        /// </summary>
        private int m_quietChecks;
        /// <summary>
        /// Status text shown by Describe, updated by each Tint attempt.
        /// </summary>
        private string m_tint = "no tint";

        /// <summary>
        /// Character and view are bound only when the component has none yet, so repeated calls
        /// reuse the existing binding.
        /// </summary>
        internal static ElementGlow Ensure(Character c)
        {
            ElementGlow g = c.GetComponent<ElementGlow>();
            if (g == null) g = c.gameObject.AddComponent<ElementGlow>();
            if (g.m_character == null)
            {
                g.m_character = c;
                g.m_nview = ElementStones.NView(c);
            }
            return g;
        }

        /// <summary>
        /// With Check repeating every 2 seconds, three skipped checks span roughly six seconds.
        /// </summary>
        internal void Quiet() { m_quietChecks = 3; }

        internal static void RefreshAll()
        {
            // Loops over a copy of the list and skips entries Unity reports as destroyed,
            // reapplying each current element so glow settings take effect.
            foreach (ElementGlow g in All.ToArray())
                if (g != null) g.Refresh(g.m_element);
        }

        private void Awake()
        {
            All.Add(this);
        }

        private void Start()
        {
            // The random first delay of 1 to 3 seconds staggers checks across creatures, and each
            // then repeats every 2 seconds.
            InvokeRepeating("Check", UnityEngine.Random.Range(1f, 3f), 2f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Resets the emission value this glow set, if any.
            Untint();
        }

        private void Check()
        {
            try
            {
                if (m_character == null || m_nview == null || !m_nview.IsValid()) return;
                // During the quiet period nothing is adopted. Non-owners only log when the stored
                // level or element disagrees with what the stone just applied.
                if (m_quietChecks > 0)
                {
                    m_quietChecks--;
                    if (s_quietLogs < 3 && !m_nview.IsOwner())
                    {
                        int theirs = m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
                        int stored = ElementStones.ElementOf(m_nview);
                        // A stored level of 0 means none is stored, so only a stored level of 1 or
                        // more counts as a mismatch.
                        if ((theirs >= 1 && theirs != m_character.GetLevel()) || stored != m_element)
                        {
                            s_quietLogs++;
                            PackBeastsPlugin.Log.LogInfo(
                                "Elemental stones: the " + Utils.GetPrefabName(gameObject)
                                + "'s stored data hasn't reached this game yet (level " + theirs
                                + ", " + ElementMath.Name(stored) + "; the stone made it level "
                                + m_character.GetLevel() + ", " + ElementMath.Name(m_element)
                                + "): kept the stone's values."
                                + (s_quietLogs == 3 ? " (No more of these this session.)" : ""));
                        }
                    }
                    return;
                }
                // Adopts the element stored on the networked object whenever it differs from the
                // one shown.
                int element = ElementStones.ElementOf(m_nview);
                if (element != m_element)
                {
                    if (s_changeLogs < 5)
                    {
                        s_changeLogs++;
                        PackBeastsPlugin.Log.LogInfo(
                            "Elemental stones: the " + Utils.GetPrefabName(gameObject)
                            + " is " + ElementMath.Name(element) + " now (was "
                            + ElementMath.Name(m_element) + "; found on the creature)."
                            + (s_changeLogs == 5 ? " (No more of these this session.)" : ""));
                    }
                    Refresh(element);
                }
                // Only non-owners adopt the stored level, and only a stored level of 1 or more
                // that differs from the character's own.
                if (!m_nview.IsOwner())
                {
                    int level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
                    if (level >= 1 && level != m_character.GetLevel())
                        ElementStones.SyncLevel(m_character, level, "found on the creature");
                }
            }
            catch (Exception e)
            {
                // The error is caught and only logged, and the next repeat runs as usual.
                PackBeastsPlugin.Log.LogDebug("Elemental stones: checking a glowing creature failed: " + e.Message);
            }
        }

        internal void Refresh(int element)
        {
            // An invalid element is treated as None, which hides the glow. The glow also stays
            // hidden when the Glow setting is off or no character is bound.
            m_element = ElementMath.Valid(element) ? element : ElementMath.None;
            bool show = m_element != ElementMath.None
                && (ElementStones.Glow == null || ElementStones.Glow.Value)
                && m_character != null;
            if (!show)
            {
                if (m_light != null) m_light.enabled = false;
                Untint();
                return;
            }
            // The light is created once as a child placed at the character's centre, without
            // shadows, and then moves with the character.
            float[] c = ElementMath.Colour(m_element);
            Color colour = new Color(c[0], c[1], c[2], 1f);
            float brightness = ElementStones.GlowBrightness == null ? 1f : ElementStones.GlowBrightness.Value;
            if (m_light == null)
            {
                GameObject lightGo = new GameObject("sylero_pb_element_light");
                lightGo.transform.SetParent(transform, false);
                lightGo.transform.position = m_character.GetCenterPoint();
                m_light = lightGo.AddComponent<Light>();
                m_light.type = LightType.Point;
                m_light.shadows = LightShadows.None;
            }
            m_light.color = colour;
            // Example: radius 0.5 gives 2 + 1.5 = 3.5 m. A radius of 0.1 uses the 0.3 floor,
            // giving 2.9, which is raised to 3. A radius of 3 gives 11, which is capped at 10.
            m_light.range = Mathf.Clamp(2f + Mathf.Max(0.3f, m_character.GetRadius()) * 3f, 3f, 10f);
            m_light.intensity = 1.1f * brightness;
            m_light.enabled = true;
            // The emission is a quarter of the light colour, scaled by the same brightness as the
            // light.
            Tint(colour * (0.25f * brightness));
        }

        /// <summary>
        /// Failures are recorded in m_tint for Describe instead of being thrown. m_tinted is set
        /// only after SetValue succeeds, so Untint resets only a value that was actually set.
        /// </summary>
        private void Tint(Color emission)
        {
            try
            {
                MaterialMan man = MaterialMan.instance;
                if (man == null) { m_tint = "no tint (the game's material manager isn't there)"; return; }
                if (s_emissionId == -1) s_emissionId = Shader.PropertyToID("_EmissionColor");
                man.SetValue(gameObject, s_emissionId, emission, true);
                m_tinted = true;
                m_tint = "tint " + TintNote();
            }
            catch (Exception e)
            {
                m_tint = "no tint (" + e.Message + ")";
            }
        }

        private void Untint()
        {
            if (!m_tinted) return;
            // Cleared before the reset, so a reset that throws is not attempted again.
            m_tinted = false;
            try
            {
                if (MaterialMan.instance != null) MaterialMan.instance.ResetValue(gameObject, s_emissionId);
            }
            catch { }
        }

        /// <summary>
        /// Counts mesh and skinned renderers, including inactive children, that have a shared
        /// material, and how many of those materials have _EmissionColor. It also names the shader
        /// of the first skinned renderer found.
        /// </summary>
        private string TintNote()
        {
            int all = 0, emissive = 0;
            string body = null;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                Material mat = r.sharedMaterial;
                if (mat == null) continue;
                all++;
                if (mat.HasProperty("_EmissionColor")) emissive++;
                if (body == null && r is SkinnedMeshRenderer && mat.shader != null) body = mat.shader.name;
            }
            return "on " + emissive + " of " + all + " materials that have an emission colour"
                + (body != null ? ", body shader " + body : "");
        }

        internal string Describe()
        {
            // Any hidden state, including an element of None, reports as not glowing, because
            // Refresh disables the light whenever it hides the glow.
            if (m_light == null || !m_light.enabled) return "not glowing (Glow off)";
            return "glowing " + ElementMath.ColourWord(m_element)
                + " (light " + m_light.range.ToString("0.0") + " m, " + m_tint + ")";
        }
    }

    internal static class ElementMath
    {
        /// <summary>
        /// Real elements are 1 through 5, so Count equals the number of real elements. Names,
        /// Colours and ColourWords are indexed by id, with entry 0 for None.
        /// </summary>
        internal const int None = 0, Fire = 1, Frost = 2, Lightning = 3, Poison = 4, Spirit = 5, Count = 5;
        private static readonly string[] Names = { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit" };
        private static readonly float[][] Colours = {
            new float[] {1f, 1f, 1f},
            new float[] {1f, 0.42f, 0.1f},
            new float[] {0.5f, 0.83f, 1f},
            new float[] {1f, 0.88f, 0.3f},
            new float[] {0.42f, 0.88f, 0.29f},
            new float[] {0.79f, 0.65f, 1f}
        };
        private static readonly string[] ColourWords = { "", "orange", "ice blue", "yellow", "green", "violet" };

        internal static bool Valid(int element) { return element >= Fire && element <= Spirit; }
        /// <summary>
        /// Any id outside 1 to 5 falls back to entry 0.
        /// </summary>
        internal static string Name(int element) { return Names[Valid(element) ? element : None]; }
        internal static float[] Colour(int element) { return Colours[Valid(element) ? element : None]; }
        internal static string ColourWord(int element) { return ColourWords[Valid(element) ? element : None]; }

        /// <summary>
        /// Each channel is scaled to 0 to 255 and rounded to even on halves. Frost gives 127.5 →
        /// 128, 211.65 → 212 and 255, which is "#80D4FF".
        /// </summary>
        internal static string Hex(int element)
        {
            float[] c = Colour(element);
            return "#" + ((int)System.Math.Round(c[0] * 255f)).ToString("X2")
                       + ((int)System.Math.Round(c[1] * 255f)).ToString("X2")
                       + ((int)System.Math.Round(c[2] * 255f)).ToString("X2");
        }

        /// <summary>
        /// A number is accepted only when it is a real element. Otherwise names Fire through Spirit
        /// match case-insensitively, and everything else, "None" included, gives None.
        /// </summary>
        internal static int Parse(string text)
        {
            text = (text ?? "").Trim();
            int number;
            if (int.TryParse(text, out number)) return Valid(number) ? number : None;
            for (int k = Fire; k <= Spirit; k++)
                if (string.Equals(Names[k], text, System.StringComparison.OrdinalIgnoreCase)) return k;
            return None;
        }


        /// <summary>
        /// Damage modifier codes. Share maps each one to a damage multiplier.
        /// </summary>
        internal const int Normal = 0, Resistant = 1, Weak = 2, Immune = 3, Ignore = 4,
            VeryResistant = 5, VeryWeak = 6, SlightlyResistant = 7, SlightlyWeak = 8;

        internal static string Stars(int stars) { return stars == 1 ? "1 star" : stars + " stars"; }

        internal struct Outcome
        {
            internal Result Result;
            internal int Level;
            internal int Element;
            /// <summary>
            /// Only the two results that change the creature count as success.
            /// </summary>
            internal bool Ok { get { return Result == Result.Raised || Result == Result.ElementOnly; } }
        }

        internal enum Result { Raised, ElementOnly, SameAtCap, Locked, NoStone }

        /// <summary>
        /// Example: maxStars 2 gives maxLevel 3. A level 2 Fire creature given a Fire stone is
        /// Raised to level 3. At level 3 a Frost stone gives ElementOnly when replace is true, and
        /// Locked when replace is false because the creature is already Fire. A level below 1
        /// counts as 1, and an invalid current element counts as None.
        /// </summary>
        internal static Outcome Decide(int level, int current, int stone, int maxStars, bool replace)
        {
            if (level < 1) level = 1;
            if (!Valid(current)) current = None;
            if (!Valid(stone)) return new Outcome { Result = Result.NoStone, Level = level, Element = current };
            if (!replace && current != None && current != stone)
                return new Outcome { Result = Result.Locked, Level = level, Element = current };
            int maxLevel = 1 + System.Math.Max(0, maxStars);
            if (level < maxLevel) return new Outcome { Result = Result.Raised, Level = level + 1, Element = stone };
            if (current == stone) return new Outcome { Result = Result.SameAtCap, Level = level, Element = current };
            return new Outcome { Result = Result.ElementOnly, Level = level, Element = stone };
        }

        internal static int StartLevel(int copy, int stored)
        {
            // Takes the larger of the two levels, never below 1.
            return System.Math.Max(1, System.Math.Max(copy, stored));
        }

        internal static string Text(string name, Outcome o, int levelBefore, int elementBefore)
        {
            if (string.IsNullOrEmpty(name)) name = "It";
            // Stars are level minus one. The Locked message uses elementBefore because the outcome
            // keeps that element.
            int stars = System.Math.Max(0, o.Level - 1);
            switch (o.Result)
            {
                case Result.Raised:
                    return name + " is now " + Stars(stars) + " and " + Name(o.Element);
                case Result.ElementOnly:
                    return name + " is now " + Name(o.Element) + " (it already has " + Stars(stars) + ", the most stones give)";
                case Result.SameAtCap:
                    return name + " already has " + Stars(stars) + ", the most stones give, and is already " + Name(o.Element);
                case Result.Locked:
                    return name + " is " + Name(elementBefore) + ": only " + Name(elementBefore) + " stones work on it";
                default:
                    return "That isn't an elemental stone";
            }
        }

        internal static float Damage(int level, float perStar)
        {
            // At least one star's worth is always dealt: levels 1 and 2 both give perStar, and
            // level 4 gives 3 × perStar. A perStar of zero or less gives 0.
            return perStar <= 0f ? 0f : perStar * System.Math.Max(1, level - 1);
        }

        internal static float Share(int modifier)
        {
            switch (modifier)
            {
                case Resistant: return 0.5f;
                case Weak: return 1.5f;
                case Immune: return 0f;
                case Ignore: return 0f;
                case VeryResistant: return 0.25f;
                case VeryWeak: return 2f;
                case SlightlyResistant: return 0.75f;
                case SlightlyWeak: return 1.25f;
            }
            // Normal and any unknown code let full damage through.
            return 1f;
        }

        internal static int ResistanceFor(int stars, int veryFrom)
        {
            // A veryFrom of zero or less never yields VeryResistant.
            return veryFrom > 0 && stars >= veryFrom ? VeryResistant : Resistant;
        }

        /// <summary>
        /// Keeps whichever modifier lets less damage through, and an equal share keeps own.
        /// Example: own Weak (1.5) with Resistant (0.5) from the element gives Resistant. Ignore is
        /// never replaced.
        /// </summary>
        internal static int Better(int own, int fromElement)
        {
            if (own == Ignore) return own;
            return Share(fromElement) < Share(own) ? fromElement : own;
        }

        internal static bool Drops(float roll, float chance)
        {
            return chance > 0f && roll < chance;
        }

        /// <summary>
        /// Entries are split on commas or semicolons, and each must be id:element with exactly one
        /// colon. Entries with an empty id or an element that parses to None are added trimmed to
        /// bad. Keys ignore case, and a later entry for the same id wins.
        /// </summary>
        internal static Dictionary<string, int> ParseBiomeMap(string text, List<string> bad = null)
        {
            Dictionary<string, int> map = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? "").Split(new char[] { ',', ';' },
                     System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = raw.Split(':');
                int e = parts.Length == 2 ? Parse(parts[1]) : None;
                string id = parts.Length == 2 ? parts[0].Trim() : "";
                if (e == None || id.Length == 0)
                {
                    if (bad != null) bad.Add(raw.Trim());
                    continue;
                }
                map[id] = e;
            }
            return map;
        }

        internal static int Kind(bool byBiome, Dictionary<string, int> map, string biome, int randomIndex)
        {
            int e;
            if (byBiome && map != null && biome != null && map.TryGetValue(biome, out e) && Valid(e)) return e;
            // A valid map entry wins when byBiome is set. Otherwise the index wraps into 0 to 4,
            // negatives included: -1 gives ((-1 % 5) + 5) % 5 = 4, which is Spirit.
            return Fire + ((randomIndex % Count) + Count) % Count;
        }

        /// <summary>
        /// Uses the format ParseBiomeMap reads, and the spaces after commas are trimmed away.
        /// </summary>
        internal const string DefaultBiomeMap =
            "Meadows:Lightning, BlackForest:Spirit, Swamp:Poison, Mountain:Frost, "
            + "Plains:Fire, Mistlands:Spirit, AshLands:Fire, DeepNorth:Frost, Ocean:Lightning";
    }
}
