// The host's part: loads the add-on the way the mod loader does, starts the game stand-in the way the
// game starts, steps the loop for a few frames and exits.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Cytanix;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        Player player = Boot(Path.Combine(AppContext.BaseDirectory, "config"));
        HostLoop.Steps(10);
        Console.WriteLine($"Example: {Chainloader.PluginInfos.Count} plug-in(s) loaded, local player '{player.name}' spawned, config in {Paths.ConfigPath}");
        return 0;
    }

    /// <summary>Loads the add-on's plug-ins with their config in that folder, then starts the game and spawns the local player.</summary>
    public static Player Boot(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        Chainloader.LoadPlugins(typeof(CytanixPlugin).Assembly);

        FejdStartup title = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        HostLoop.Step();

        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<MessageHud>();
        main.AddComponent<InventoryGui>();
        new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        Game game = main.AddComponent<Game>();
        game.m_playerPrefab = title.m_playerPrefab;
        HostLoop.Step();
        Player player = game.SpawnPlayer(new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f));
        HostLoop.Step();
        return player;
    }
}
