// Stand-in for the game's network layer (ZNet, ZDO, ZDOVars, ZNetView, ZNetScene, ZInput): one process and
// one peer that owns every object unless a test says otherwise; RPCs are delivered at once, in-process,
// to the handler registered under that name.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ZNet
{
    /// <summary>This peer's id.</summary>
    public static long GetUID() => 1L;
}

public static class ZDOVars
{
    public static readonly int s_user = "user".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner = ZNet.GetUID();
    private bool m_valid = true;

    public bool IsValid() => m_valid;
    /// <summary>Removes the object from the world, as the ZDO manager does when it is destroyed.</summary>
    public void Reset() => m_valid = false;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
}

/// <summary>A networked object: it gets its ZDO when it wakes in the world (prefabs and ghosts have none).</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo != null && m_zdo.IsValid() ? m_zdo : null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    /// <summary>Removes the networked object from the world.</summary>
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);

    public void Register<T>(string name, Action<long, T> handler) => m_rpcs[name] = handler;

    /// <summary>Sends to everyone: in one process, the handler here runs at once.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(0L, method, parameters);

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (m_zdo == null || !m_rpcs.TryGetValue(method, out Delegate handler)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZNet.GetUID();
        parameters.CopyTo(args, 1);
        handler.DynamicInvoke(args);
    }
}

/// <summary>The game's buttons, each on a key of the keyboard or mouse.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Use", KeyCode.E }, { "Crouch", KeyCode.LeftControl },
        { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 }, { "SecondaryAttack", KeyCode.Mouse2 },
        { "Run", KeyCode.LeftShift }, { "Hide", KeyCode.R },
    };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}
