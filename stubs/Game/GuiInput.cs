// Stand-in for the game: its named buttons, its texts and small helpers.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

// The game's buttons by name ("Use", "JoyUse", "Jump" ...), held down or let go by whoever drives
// the frames (SetButton).
public static partial class ZInput
{
    public class ButtonState
    {
        public bool m_down;
        public float m_downTime;
        public int m_downFrame = int.MinValue;
        public int m_upFrame = int.MinValue;
    }

    public static readonly Dictionary<string, ButtonState> m_buttons = new Dictionary<string, ButtonState>();
    // Button name -> the key it is bound to, as the player sees it ("E").
    public static readonly Dictionary<string, string> m_keyNames = new Dictionary<string, string>();
    public static bool m_gamepadActive;

    public static void SetButton(string name, bool down)
    {
        if (!m_buttons.TryGetValue(name, out ButtonState state))
        {
            state = new ButtonState();
            m_buttons[name] = state;
        }
        if (state.m_down == down)
        {
            return;
        }
        state.m_down = down;
        if (down)
        {
            state.m_downTime = Time.time;
            state.m_downFrame = Time.frameCount;
        }
        else
        {
            state.m_upFrame = Time.frameCount;
        }
    }

    public static bool GetButton(string name)
    {
        return m_buttons.TryGetValue(name, out ButtonState state) && state.m_down;
    }

    // True in the first frame after it went down.
    public static bool GetButtonDown(string name)
    {
        return m_buttons.TryGetValue(name, out ButtonState state) && state.m_down && Time.frameCount == state.m_downFrame + 1;
    }

    // How long it has been held, 0 when it is up.
    public static float GetButtonPressedTimer(string name)
    {
        return m_buttons.TryGetValue(name, out ButtonState state) && state.m_down ? Time.time - state.m_downTime : 0f;
    }

    public static bool IsGamepadActive()
    {
        return m_gamepadActive;
    }
}

// The game's texts: "$token" words are replaced by what m_translations holds for them ("$KEY_x" by
// the key bound to button x); unknown ones are left as they are.
public partial class Localization
{
    public static Localization instance = new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return Token.Replace(text, m =>
        {
            string word = m.Groups[1].Value;
            if (m_translations.TryGetValue(word, out string translated))
            {
                return translated;
            }
            if (word.StartsWith("KEY_"))
            {
                string key = GetBoundKeyString(word.Substring(4), true);
                if (key.Length > 0)
                {
                    return key;
                }
            }
            return m.Value;
        });
    }

    // The key bound to a button; when none is, "" (emptyNoKeyName) or a MISSING note.
    public string GetBoundKeyString(string bind, bool emptyNoKeyName = false)
    {
        if (bind != null && ZInput.m_keyNames.TryGetValue(bind, out string key))
        {
            return key;
        }
        return emptyNoKeyName ? "" : "MISSING KEY " + bind;
    }
}

public static partial class Utils
{
    // A prefab's name: the object's name without "(Clone)".
    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    // The game camera's own camera.
    public static Camera GetMainCamera()
    {
        return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
    }
}
