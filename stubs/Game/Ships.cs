// Stand-in for the game's ships and seats (Ship, ShipControlls, Chair, Interactable, Hoverable): the helm
// grants control through its RPCs and the player then pilots that ship; a chair seats whoever uses it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    bool IsValid();
    Component GetControlledComponent();
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public Rigidbody m_body;
    public ShipControlls m_shipControlls;
    public List<Player> m_players = new List<Player>();
    public WearNTear m_wearNTear;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    public float m_ashlandsDamage = 15f;

    /// <summary>
    /// Unlike the game, which adds each ship to s_currentShips when it wakes, this stub never adds
    /// one, so OnDestroy only ever removes.
    /// </summary>
    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_wearNTear = GetComponent<WearNTear>();
        m_shipControlls = GetComponentInChildren<ShipControlls>();
    }

    private void OnDestroy() => s_currentShips.Remove(this);

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public bool IsPlayerInBoat(long playerID) => m_players.Any(p => p != null && p.GetPlayerID() == playerID);

    /// <summary>A hard landing on the water damages the hull.</summary>
    public void UpdateWaterForce(float depth, float timeNow)
    {
        if (m_body != null && depth > 0f && m_body.linearVelocity.y < -5f)
            m_wearNTear?.ApplyDamage(m_waterImpactDamage);
    }

    /// <summary>A hull that lies upside down takes damage over time.</summary>
    public void UpdateUpsideDmg(float dt)
    {
        if (transform.up.y < 0f)
            m_wearNTear?.ApplyDamage(m_upsideDownDmg * dt);
    }

    /// <summary>The Ashlands' hot sea burns the hull.</summary>
    public void TakeAshlandsDamage(float dt) => m_wearNTear?.ApplyDamage(m_ashlandsDamage * dt);
}

public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Ship m_ship;
    public ZNetView m_nview;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxUseRange = 10f;
    public string m_hoverText = "$piece_ship_rudder";

    private void Awake()
    {
        m_ship = GetComponentInParent<Ship>();
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();
    public Component GetControlledComponent() => m_ship;
    public string GetHoverText() => Localization.instance.Localize("[$KEY_Use] " + m_hoverText);
    public string GetHoverName() => m_hoverText;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !InUseDistance(character)) return false;
        Player player = character as Player;
        if (player == null || player.IsEncumbered()) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return false;
    }

    private Transform AttachPoint => m_attachPoint != null ? m_attachPoint : transform;
    private bool InUseDistance(Humanoid character) => Vector3.Distance(character.transform.position, AttachPoint.position) < m_maxUseRange;

    public long GetUser() => m_nview.GetZDO()?.GetLong(ZDOVars.s_user) ?? 0L;

    /// <summary>Someone holds the helm: a user is stored and that player is still aboard.</summary>
    public bool HaveValidUser()
    {
        long user = GetUser();
        return user != 0L && m_ship != null && m_ship.IsPlayerInBoat(user);
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = GetUser() == playerID || !HaveValidUser();
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (granted) player.StartDoodadControl(this);
        else player.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void OnUseStop(Player player)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && GetUser() == playerID) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }

    public void OnUseStart(Player player)
    {
        // This stub adds the pilot to the ship's crew here. The game fills that list as players
        // enter and leave the ship's trigger.
        if (!m_ship.m_players.Contains(player)) m_ship.m_players.Add(player);
        player.AttachStart(AttachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
    }
}

public class Chair : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[$KEY_Use] $piece_use");
    public string GetHoverName() => m_name;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = human as Player;
        if (player == null || m_attachPoint == null) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance) return false;
        player.AttachStart(m_attachPoint, gameObject, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return false;
    }
}
