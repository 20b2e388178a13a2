// Stand-in for the mod loader (BepInEx): a key with optional modifier keys, as set in the config.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    // Written in the .cfg as the modifiers then the main key: "G", "LeftShift + G".
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame while every modifier is held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && ModifiersHeld();
        }

        // The main key and every modifier are held.
        public bool IsPressed()
        {
            return MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersHeld();
        }

        private bool ModifiersHeld()
        {
            return Modifiers.All(m => UnityInput.Current.GetKey(m));
        }

        public string Serialize()
        {
            if (MainKey == KeyCode.None)
            {
                return "None";
            }
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        }

        // The last key named is the main key; "None" or nothing is Empty. Throws on a name that isn't a key.
        public static KeyboardShortcut Deserialize(string text)
        {
            string[] parts = (text ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0)
            {
                return Empty;
            }
            KeyCode[] keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            KeyCode main = keys[keys.Length - 1];
            if (main == KeyCode.None)
            {
                return Empty;
            }
            return new KeyboardShortcut(main, keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode m in Modifiers)
            {
                hash ^= (int)m * 31;
            }
            return hash;
        }
    }
}
