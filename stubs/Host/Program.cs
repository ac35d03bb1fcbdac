// The host example: does the mod loader's and the game's part of starting the plug-in, and no more.
// It loads the plug-in as the loader does, builds and wakes the game's content as the game does on
// entering a world, spawns the local player and a bear, and runs a few seconds of game time.
using MelbeZa;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<MelbeZaPlugin>();

        GameContent content = GameContent.Build();
        content.Wake();
        Player.m_localPlayer = Spawn("Player", new Vector3(3f, 0f, 0f)).GetComponent<Player>();
        Spawn("Bjorn", Vector3.zero);
        EngineLoop.Run(3f);
    }

    private static GameObject Spawn(string prefabName, Vector3 position)
    {
        GameObject spawned = Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), null);
        spawned.transform.position = position;
        return spawned;
    }
}
