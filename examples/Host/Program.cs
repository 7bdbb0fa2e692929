// The start: does the host's part and no more. Loads the built plug-in through the stand-in
// BepInEx loader, starts the stand-in game with a local player, runs a few seconds of frames.
// Every log line goes to the console as it is written.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // Set before the plug-in loads, because BepInEx creates a plug-in's config file under this
        // path when the plug-in is constructed.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ppr-host-config");
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "PPR.dll"));

        new GameObject("Game").AddComponent<Game>();
        new GameObject("ZNet").AddComponent<ZNet>();
        GameObject sceneGo = new GameObject("ZNetScene");
        // Adding the component while the object is inactive defers its Awake until
        // SetActive(true), so both prefabs are already in m_prefabs when Awake runs.
        sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(Prefab("vfx_blocked"));
        scene.m_prefabs.Add(Prefab("fx_Adrenaline1"));
        sceneGo.SetActive(true);
        new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();

        GameObject playerGo = new GameObject("Player");
        playerGo.AddComponent<ZNetView>();
        playerGo.AddComponent<Rigidbody>();
        Player player = playerGo.AddComponent<Player>();
        // The plug-in's patches act only on the local player, so this must point at the spawned
        // player before any equip or block happens.
        Player.m_localPlayer = player;
        var shield = new ItemDrop.ItemData();
        shield.m_shared.m_name = "Wood shield";
        shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        shield.m_shared.m_timedBlockBonus = 1.5f;
        shield.m_shared.m_blockPower = 10f;
        var sword = new ItemDrop.ItemData();
        sword.m_shared.m_name = "Iron sword";
        sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        sword.m_shared.m_secondaryAttack.m_attackAnimation = "slash";
        // Each item is added to the inventory before it is equipped, so the equip acts on an item
        // the player holds.
        foreach (var item in new[] { shield, sword })
        {
            player.GetInventory().AddItem(item);
            player.EquipItem(item);
        }

        // The button is held before the loop starts and never released, so the final line shows
        // whether the player is still blocking after the frames.
        ZInput.SetButton("Block", true);
        EngineLoop.Run(3f);
        Console.WriteLine($"Ran {Time.frameCount} frames; player blocking: {player.IsBlocking()}");
    }

    /// <summary>
    /// The template stays inactive, so its components never run in the world.
    /// </summary>
    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        return go;
    }
}
