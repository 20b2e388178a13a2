using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace PackBeasts
{
    // Settings that moved: values left in the file under an old section or
    // key (orphaned entries) are carried over to the new binding, and each
    // setting's description is marked with who sets it.
    internal static class Settings
    {
        // Settings carried over since the last save.
        private static int s_carried;

        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
        {
            PropertyInfo p = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // OrphanedEntries is not public in BepInEx, so it is read by reflection. A missing
            // property gives null and leaves nothing to carry or merge.
            return p?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
        }

        // Old settings merged into one: if any of them was off, the new one
        // is set off too; the old entries are dropped and the file saved.
        internal static void Migrate(ConfigFile cfg, ConfigEntry<bool> to, string section, params string[] oldKeys)
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphans = Orphans(cfg);
                if (orphans == null || orphans.Count == 0)
                {
                    return;
                }
                bool off = false;
                bool any = false;
                foreach (string key in oldKeys)
                {
                    var def = new ConfigDefinition(section, key);
                    if (orphans.TryGetValue(def, out string v))
                    {
                        any = true;
                        // Only an exact "false" (case and spacing aside) turns the new setting
                        // off; anything else, even text that can't be read, leaves the new value
                        // alone.
                        if (string.Equals((v ?? "").Trim(), "false", StringComparison.OrdinalIgnoreCase))
                        {
                            off = true;
                        }
                        // The entry is dropped from the live orphan dictionary, so the next Save
                        // leaves it out of the file.
                        orphans.Remove(def);
                    }
                }
                if (!any)
                {
                    return;
                }
                if (off)
                {
                    to.Value = false;
                }
                cfg.Save();
                FileLog.Info(PackBeastsPlugin.Log, "Settings: " + string.Join(" and ", oldKeys)
                    + " are now \"" + to.Definition.Key + "\"" + (off ? " (kept off)" : "") + ".");
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log?.LogDebug("Moving old settings failed: " + e.Message);
            }
        }

        // A setting moved to another section: the value from the old file
        // no longer has a binding, so it is pulled in once the new binding
        // exists.
        internal static void Carry(ConfigFile cfg, ConfigEntryBase to, string oldSection, string oldKey = null)
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphans = Orphans(cfg);
                if (orphans == null || orphans.Count == 0 || to == null)
                {
                    return;
                }
                var def = new ConfigDefinition(oldSection, oldKey ?? to.Definition.Key);
                if (!orphans.TryGetValue(def, out string v))
                {
                    return;
                }
                try
                {
                    // The orphan entry is dropped and counted even when its value can't be read,
                    // so an unreadable old value is lost on save, not kept.
                    to.SetSerializedValue(v);
                }
                catch
                {
                    // Unreadable: keep the default Bind wrote.
                }
                orphans.Remove(def);
                s_carried++;
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log?.LogDebug("Moving a setting failed: " + e.Message);
            }
        }

        // One save after settings were carried, so the moved values reach the
        // file; nothing is saved when none were.
        internal static void SaveMoved(ConfigFile cfg)
        {
            // Needs Carry to have run first; the counter is cleared so that a second call does not
            // save again.
            if (s_carried == 0)
            {
                return;
            }
            FileLog.Info(PackBeastsPlugin.Log, "Settings: " + s_carried + " settings moved to their new place, with your values.");
            s_carried = 0;
            cfg.Save();
        }

        // The notes on each setting, one pass over the config after the binds:
        // host-only ones say they are set by the host, the rest that they are
        // each player's own.
        internal static void Mark(ConfigFile cfg)
        {
            try
            {
                // ConfigDescription's text is read-only, so the compiler's backing field is
                // written to. If a BepInEx build names it differently, nothing is marked.
                FieldInfo desc = typeof(ConfigDescription).GetField(
                    "<Description>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                if (desc == null)
                {
                    return;
                }
                // ToList takes a copy of the keys before the loop writes the descriptions.
                foreach (ConfigDefinition def in cfg.Keys.ToList())
                {
                    ConfigDescription d = cfg[def].Description;
                    if (d == null)
                    {
                        continue;
                    }
                    string text = d.Description ?? "";
                    bool host = d.Tags != null && d.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
                    desc.SetValue(d, Note(text, host));
                }
            }
            catch (Exception e)
            {
                PackBeastsPlugin.Log?.LogDebug("Marking settings failed: " + e.Message);
            }
        }

        private static readonly string[] OldNotes = new[]
        {
            " Each player for themselves.",
            " Only on your game.",
            " (each player decides for themselves)",
        };

        // A description with its note at the end: the old notes are taken out;
        // one that already ends with a note stays as it is; otherwise it gets
        // a period if it ends without one or a bracket, then the note.
        internal static string Note(string text, bool host)
        {
            text = (text ?? "").TrimEnd();
            foreach (string n in OldNotes)
            {
                // Old notes are taken out wherever they sit, so running this again on its own
                // output only adds one note.
                text = text.Replace(n, "");
            }
            if (text.EndsWith("Set by the host.") || text.EndsWith("Each player's own setting.")
                || text.EndsWith("(set the same on every PC)."))
            {
                return text;
            }
            if (text.Length > 0 && !text.EndsWith(".") && !text.EndsWith(")"))
            {
                text += ".";
            }
            return (text + (host ? " Set by the host." : " Each player's own setting.")).TrimStart();
        }
    }
}
