// Stand-in for the game: HUD, camera, key hints, messages, text input and menus.
using TMPro;
using UnityEngine;

public partial class Hud : UnityEngine.MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    // The text under the crosshair: what the player looks at.
    public TMP_Text m_hoverName;
    public TMP_Text m_healthText;
    public TMP_Text m_staminaText;
    public TMP_Text m_mountStaminaText;
    public TMP_Text m_mountNameText;
    public RectTransform m_healthBarRoot;
    public RectTransform m_healthPanel;
    public RectTransform m_foodBarRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public RectTransform m_gpRoot;
    public GameObject m_mountPanel;
    public GameObject m_actionBarRoot;
    public GameObject m_staggerProgress;
    public GameObject m_eventBar;
    // The player hid the HUD; the radial menu is open.
    public bool m_userHidden;
    public bool m_radialOpen;

    public void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = MakeRoot();
        }
        if (m_hoverName == null)
        {
            GameObject hoverName = new GameObject("HoverName", typeof(RectTransform));
            hoverName.transform.SetParent(m_rootObject.transform, false);
            m_hoverName = hoverName.AddComponent<TextMeshProUGUI>();
        }
    }

    // The HUD's root: stretched over a screen-sized canvas.
    public GameObject MakeRoot()
    {
        GameObject canvas = new GameObject("HudCanvas", typeof(RectTransform));
        canvas.transform.SetParent(transform, false);
        canvas.AddComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        GameObject root = new GameObject("hudroot", typeof(RectTransform));
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(canvas.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return root;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    // The hover text of what the player looks at goes under the crosshair.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName == null)
        {
            return;
        }
        // This stub ignores bowDrawPercentage and sets only the hover text, unlike the game's Hud,
        // which also uses the bow's draw to fill its bow crosshair.
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        m_hoverName.text = Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool IsVisible()
    {
        return m_rootObject != null && m_rootObject.activeInHierarchy;
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }

    public static bool InRadial()
    {
        return instance != null && instance.m_radialOpen;
    }
}

// The boss's health bar on top of the screen.
public partial class EnemyHud : UnityEngine.MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_baseHudBoss;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

// The key prompts in the screen's corner.
public partial class KeyHints : UnityEngine.MonoBehaviour
{
    public static KeyHints instance;
    // The player's setting for showing key hints at all.
    public bool m_keyHintsEnabled = true;
    // The combat prompts: CombatHints/Keyboard/PrimaryAttack, with a "Text" and a "Key" text each.
    public GameObject m_combatHints;

    public void Awake()
    {
        instance = this;
        if (m_combatHints == null)
        {
            m_combatHints = MakeCombatHints();
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        UpdateHints();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        if (m_combatHints == null)
        {
            return;
        }
        bool show = m_keyHintsEnabled && Player.m_localPlayer != null;
        if (m_combatHints.activeSelf != show)
        {
            m_combatHints.SetActive(show);
        }
    }

    public GameObject MakeCombatHints()
    {
        GameObject hints = Child(transform, "CombatHints");
        GameObject keyboard = Child(hints.transform, "Keyboard");
        GameObject attack = Child(keyboard.transform, "PrimaryAttack");
        Child(attack.transform, "Text").AddComponent<TextMeshProUGUI>().text = "Attack";
        Child(attack.transform, "Key").AddComponent<TextMeshProUGUI>().text = "$KEY_Attack";
        return hints;
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }
}

public partial class MessageHud : UnityEngine.MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    // The big message in the middle of the screen.
    public TMP_Text m_messageText;
    // The last message shown, of either kind.
    public MessageType m_lastType;
    public string m_lastText;
    public int m_lastAmount;
    public Sprite m_lastIcon;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_lastType = type;
        m_lastText = text;
        m_lastAmount = amount;
        m_lastIcon = icon;
        // A TopLeft message is only recorded in the last-message fields here, unlike the game's
        // MessageHud, which queues it into its top-left message list.
        if (type == MessageType.Center && m_messageText != null)
        {
            m_messageText.text = text;
        }
    }
}

// The box the player types a text into; the text goes back to whoever asked.
public partial class TextInput : UnityEngine.MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public string m_text = "";
    public int m_charLimit;
    public bool m_visible;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign != null ? sign.GetText() : "";
        m_visible = true;
    }

    // The player typed this and pressed Enter.
    public void Enter(string text)
    {
        if (!m_visible)
        {
            return;
        }
        TextReceiver sign = m_queuedSign;
        text = text ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit)
        {
            text = text.Substring(0, m_charLimit);
        }
        m_text = text;
        Hide();
        if (sign != null)
        {
            sign.SetText(text);
        }
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }
}

public partial class Chat : UnityEngine.MonoBehaviour
{
    public static Chat instance;
    // The player is typing in the chat; the chat window is open.
    public bool m_hasFocus;
    public bool m_windowVisible;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus()
    {
        return m_hasFocus;
    }

    public bool IsChatDialogWindowVisible()
    {
        return m_windowVisible;
    }
}

// The game's menus: open or not, as whoever drives the game sets them.
public static partial class Menu
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static partial class Console
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static partial class Minimap
{
    // The big map is open; the player is typing a pin's name.
    public static bool m_open;
    public static bool m_inTextInput;

    public static bool IsOpen()
    {
        return m_open;
    }

    public static bool InTextInput()
    {
        return m_inTextInput;
    }
}

public static partial class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}
