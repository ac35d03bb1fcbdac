using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in and the stand-ins hold static state: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeZa.Tests
{
    /// <summary>
    /// The plug-in, loaded once per process as the loader loads it, and a new world for each test,
    /// entered as the game enters one; the console, where the plug-in logs, is read back.
    /// </summary>
    internal static class TestWorld
    {
        internal static readonly string LoadLog;
        private static readonly StringWriter s_console = new StringWriter();

        static TestWorld()
        {
            Console.SetOut(s_console);
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<MelbeZaPlugin>();
            LoadLog = TakeLog();
        }

        internal static string TakeLog()
        {
            string log = s_console.ToString();
            s_console.GetStringBuilder().Clear();
            return log;
        }

        /// <summary>The last world unloaded, keys and buttons released, the game's content built, not yet awake.</summary>
        internal static GameContent New()
        {
            EngineLoop.LoadEmptyScene();
            Input.SetKey(KeyCode.LeftAlt, false);
            ZInput.SetButtonDown("Attack", false);
            ZInput.SetButtonDown("SecondaryAttack", false);
            TakeLog();
            return GameContent.Build();
        }

        internal static GameObject Prefab(GameContent content, string name)
        {
            GameObject found = content.Scene.m_prefabs.Find(prefab => prefab.name == name);
            return found ?? content.Db.m_items.Find(item => item.name == name);
        }

        internal static GameObject Spawn(string prefabName, Vector3 position)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), null);
            spawned.transform.position = position;
            return spawned;
        }

        /// <summary>A woken world with the local player 2 m from a bear, after one pass of the watcher.</summary>
        internal static Humanoid BearWorld()
        {
            New().Wake();
            Player.m_localPlayer = Spawn("Player", new Vector3(2f, 0f, 0f)).GetComponent<Player>();
            Humanoid bear = Spawn("Bjorn", Vector3.zero).GetComponent<Humanoid>();
            EngineLoop.Run(1.1f);
            return bear;
        }

        /// <summary>A saddled bear of the given level that the local player rides, mounted with LeftAlt+E.</summary>
        internal static Humanoid RiddenBear(int level)
        {
            Humanoid bear = BearWorld();
            Mount(bear, level);
            return bear;
        }

        internal static void Mount(Humanoid bear, int level)
        {
            bear.SetLevel(level);
            Tameable tameable = bear.GetComponent<Tameable>();
            tameable.SetSaddle(true);
            Input.SetKey(KeyCode.LeftAlt, true);
            Assert.True(tameable.Interact(Player.m_localPlayer, false, false));
        }
    }
}
