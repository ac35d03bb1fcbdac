/*
 * Checks that loading the plug-in writes its load line, names its host object, and leaves eight
 * game methods patched by this plug-in alone, with exactly one prefix on the scene wake. It then
 * wakes a world that lacks one recipe resource and lets the once-a-second watcher run, to count
 * its warnings.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MelbeZa.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingPatchesTheGameLogsAndStartsTheWatcher()
        {
            Assert.Contains("[lorralio-bear] 1.2.0 BEAR SADDLE LIVE loaded.", TestWorld.LoadLog);
            Assert.Equal("BepInEx_Manager", MelbeZaPlugin.Instance.gameObject.name);
            Assert.NotNull(MelbeZaPlugin.Log);
            // Each target must have a patch whose only owner is the plug-in's id; a second owner
            // or a missing patch fails the equality.
            MethodBase[] targets = new MethodBase[]
            {
                AccessTools.Method(typeof(ZNetScene), "Awake"),
                AccessTools.Method(typeof(Tameable), "RPC_SetSaddle"),
                AccessTools.Method(typeof(Tameable), "GetHoverText"),
                AccessTools.Method(typeof(Tameable), "Interact"),
                AccessTools.Method(typeof(Sadle), "Awake"),
                AccessTools.Method(typeof(Sadle), "ApplyControlls"),
                AccessTools.Method(typeof(Player), "SetControls"),
                AccessTools.Method(typeof(Player), "Update")
            };
            foreach (MethodBase target in targets)
            {
                Assert.Equal(new[] { MelbeZaPlugin.PluginGuid }, Harmony.GetPatchInfo(target).Owners);
            }

            // targets[0] is ZNetScene.Awake, so exactly one prefix there; a second one would run
            // the scene setup twice.
            Assert.Single(Harmony.GetPatchInfo(targets[0]).Prefixes);

            // Each pass of the watcher warns while the recipe waits for FineWood: one a second.
            GameContent content = TestWorld.New();
            content.Db.m_items.Remove(TestWorld.Prefab(content, "FineWood"));
            content.Wake();
            EngineLoop.Run(10f);
            // Ten seconds give ten passes, or nine when the first pass falls past the start, hence
            // the range 9 to 10.
            Assert.InRange(Regex.Matches(TestWorld.TakeLog(), "recipe waiting").Count, 9, 10);
        }
    }
}
