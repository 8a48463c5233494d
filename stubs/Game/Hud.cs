// Stand-in for the game's HUD, messages, inventory screen, camera and localisation (Hud, MessageHud,
// InventoryGui, GameCamera, Localization): messages are kept in a queue, words are kept per language and
// "$key" tokens are replaced with the selected language's words.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    public static MessageHud instance;
    public readonly List<MsgData> m_msgQeue = new List<MsgData>();

    private void Awake() => instance = this;

    /// <summary>
    /// Every message goes into the queue here, whatever its type; in the game only top-left
    /// messages are queued, and centre messages show at once.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
        => m_msgQeue.Add(new MsgData { m_type = type, m_text = Localization.instance.Localize(text), m_amount = amount, m_icon = icon });
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_selected = "English";

    public void SetLanguage(string language) => m_selected = language;

    public void AddWord(string key, string value) => AddWord(m_selected, key, value);

    public void AddWord(string language, string key, string value)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
            m_languages[language] = words = new Dictionary<string, string>();
        words[key.TrimStart('$')] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        m_languages.TryGetValue(m_selected, out Dictionary<string, string> words);
        m_languages.TryGetValue("English", out Dictionary<string, string> english);
        return Regex.Replace(text, @"\$([\w.]+)", m =>
            words != null && words.TryGetValue(m.Groups[1].Value, out string w) ? w
            : english != null && english.TryGetValue(m.Groups[1].Value, out string e) ? e
            : "[" + m.Groups[1].Value + "]");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GameObject m_shipHudRoot;

    private void Awake()
    {
        instance = this;
        if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        ((RectTransform)transform).sizeDelta = new Vector2(1920f, 1080f);
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_shipHudRoot = new GameObject("ShipHud", typeof(RectTransform));
        m_shipHudRoot.transform.SetParent(m_rootObject.transform, false);
        m_shipHudRoot.SetActive(false);
    }

    /// <summary>Whether the radial menu is open; this stand-in has none.</summary>
    public static bool InRadial() => false;

    private bool m_piloting;

    private void Update()
    {
        // The game's ship panel shows when the local player takes a ship's helm and stays off while it steers none.
        Player player = Player.m_localPlayer;
        bool piloting = player != null && player.GetControlledShip() != null;
        if (!piloting || !m_piloting) m_shipHudRoot.SetActive(piloting);
        m_piloting = piloting;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}
