/*
 * Wakes fresh worlds and checks what the plug-in adds to the Bjorn prefab: a cub that grows into
 * it, taming and breeding values copied from the Lox, and an unseen logical saddle. Each missing
 * input, whether Bjorn, the Lox, a Lox component or the Lox Sadle, must give a log line and leave
 * Bjorn without the matching part. TestWorld.New builds the content and Wake runs the patched
 * ZNetScene.Awake.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MelbeZa.Tests
{
    /// <summary>Jobs J2 to J4: what the plug-in sets up when the game wakes its ZNetScene.</summary>
    public class SceneAwakeTests
    {
        [Fact]
        public void AwakeRegistersOneCubClonedFromBjorn()
        {
            GameContent content = TestWorld.New();
            GameObject bjorn = TestWorld.Prefab(content, "Bjorn");
            content.Wake();

            GameObject cub = content.Scene.GetPrefab("lorralio_BearCub");
            // Exactly one cub prefab is registered by the first wake.
            Assert.Single(content.Scene.m_prefabs, prefab => prefab.name == "lorralio_BearCub");
            Assert.NotNull(cub.GetComponent<Humanoid>());
            // The cub is inactive, and no Growup exists live in the scene, so cloning left no
            // running copy behind.
            Assert.False(cub.activeInHierarchy);
            Assert.Empty(Object.FindObjectsOfType<Growup>());
            // The cub's x scale is 0.55 of Bjorn's, within five decimals.
            Assert.Equal(bjorn.transform.localScale.x * 0.55f, cub.transform.localScale.x, 5);
            // The cub has no drops, taming or breeding, but a Growup that turns it into Bjorn
            // after 60 seconds.
            Assert.Null(cub.GetComponent<CharacterDrop>());
            Assert.Null(cub.GetComponent<Tameable>());
            Assert.Null(cub.GetComponent<Procreation>());
            Growup growup = cub.GetComponent<Growup>();
            Assert.Same(bjorn, growup.m_grownPrefab);
            Assert.Equal(60f, growup.m_growTime);

            // Calls Awake a second time by reflection; the cub must not be added twice.
            typeof(ZNetScene).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(content.Scene, null);
            Assert.Single(content.Scene.m_prefabs, prefab => prefab.name == "lorralio_BearCub");
        }

        [Fact]
        public void AwakeWithoutBjornLogsAndAddsNothing()
        {
            GameContent content = TestWorld.New();
            content.Scene.m_prefabs.Remove(TestWorld.Prefab(content, "Bjorn"));
            int prefabCount = content.Scene.m_prefabs.Count;
            content.Wake();

            Assert.Contains("Vanilla prefab 'Bjorn' was not found.", TestWorld.TakeLog());
            // Without Bjorn the prefab count is unchanged, so not even the cub is added.
            Assert.Equal(prefabCount, content.Scene.m_prefabs.Count);
        }

        [Fact]
        public void AwakeMakesBjornTameableAndBreedable()
        {
            GameContent content = TestWorld.New();
            GameObject bjorn = TestWorld.Prefab(content, "Bjorn");
            content.Wake();

            Tameable tameable = bjorn.GetComponent<Tameable>();
            // Taming is commandable and not preset, with 60 seconds to tame and 300 seconds fed.
            Assert.True(tameable.m_commandable);
            Assert.False(tameable.m_startsTamed);
            Assert.Equal(60f, tameable.m_tamingTime);
            Assert.Equal(300f, tameable.m_fedDuration);
            Procreation procreation = bjorn.GetComponent<Procreation>();
            // Breeding allows up to 5 creatures, with a 0.66 chance and 90 seconds of pregnancy,
            // and gives the registered cub.
            Assert.Equal(5, procreation.m_maxCreatures);
            Assert.Equal(0.66f, procreation.m_pregnancyChance);
            Assert.Equal(90f, procreation.m_pregnancyDuration);
            Assert.Same(content.Scene.GetPrefab("lorralio_BearCub"), procreation.m_offspring);
        }

        /// <summary>
        /// First case removes the Lox; second keeps it but destroys its Procreation, each with its
        /// own log line.
        /// </summary>
        [Theory]
        [InlineData(false, "Bjorn or Lox prefab was not found.")]
        [InlineData(true, "Required vanilla Bjorn/Lox components were not found.")]
        public void AwakeWithoutTheLoxOrItsPartsLeavesBjornUnchanged(bool keepLox, string error)
        {
            GameContent content = TestWorld.New();
            GameObject bjorn = TestWorld.Prefab(content, "Bjorn");
            GameObject lox = TestWorld.Prefab(content, "Lox");
            if (keepLox)
            {
                Object.DestroyImmediate(lox.GetComponent<Procreation>());
            }
            else
            {
                content.Scene.m_prefabs.Remove(lox);
            }

            content.Wake();

            Assert.Contains(error, TestWorld.TakeLog());
            Assert.Null(bjorn.GetComponent<Tameable>());
            Assert.Null(bjorn.GetComponent<Procreation>());
            // On either failure Bjorn gets no taming, no breeding and no saddle child.
            Assert.Null(bjorn.transform.Find("lorralio_BearSaddle"));
        }

        [Fact]
        public void AwakeGivesBjornALogicalSaddleThatSpawnedBearsCopy()
        {
            GameContent content = TestWorld.New();
            GameObject bjorn = TestWorld.Prefab(content, "Bjorn");
            ItemDrop loxSaddleItem = TestWorld.Prefab(content, "Lox").GetComponent<Tameable>().m_saddleItem;
            content.Wake();

            AssertRidingSetup(bjorn, loxSaddleItem);
            // A bear spawned after waking must carry the same setup and share the prefab's
            // offspring.
            GameObject spawned = TestWorld.Spawn("Bjorn", new Vector3(5f, 0f, 5f));
            AssertRidingSetup(spawned, loxSaddleItem);
            Assert.Same(bjorn.GetComponent<Procreation>().m_offspring, spawned.GetComponent<Procreation>().m_offspring);
        }

        [Fact]
        public void AwakeWithoutALoxSadleLeavesBjornWithoutSaddle()
        {
            GameContent content = TestWorld.New();
            GameObject bjorn = TestWorld.Prefab(content, "Bjorn");
            // Destroys the first Sadle found under the Lox, including inactive children.
            Object.DestroyImmediate(TestWorld.Prefab(content, "Lox").GetComponentsInChildren<Sadle>(true)[0]);
            content.Wake();

            Assert.Contains("Vanilla Lox Sadle component was not found.", TestWorld.TakeLog());
            Assert.Null(bjorn.transform.Find("lorralio_BearSaddle"));
            // == null goes through Unity's check, so an unset or destroyed saddle both pass.
            Assert.True(bjorn.GetComponent<Tameable>().m_saddle == null);
        }

        private static void AssertRidingSetup(GameObject bear, ItemDrop loxSaddleItem)
        {
            GameObject saddleObject = bear.transform.Find("lorralio_BearSaddle").gameObject;
            // The logical saddle is inactive and has no renderer, and all its colliders exist but
            // are disabled.
            Assert.False(saddleObject.activeSelf);
            Assert.Empty(saddleObject.GetComponentsInChildren<Renderer>(true));
            Collider[] colliders = saddleObject.GetComponentsInChildren<Collider>(true);
            Assert.NotEmpty(colliders);
            Assert.All(colliders, collider => Assert.False(collider.enabled));

            Sadle saddle = saddleObject.GetComponent<Sadle>();
            // Use range 12, hover text Bear Saddle, and an attach point at the bear's mount point
            // child.
            Assert.Equal(12f, saddle.m_maxUseRange);
            Assert.Equal("Bear Saddle", saddle.m_hoverText);
            Assert.NotNull(saddle.m_attachPoint);
            Assert.Same(bear.transform.Find("lorralio_BearMountPoint"), saddle.m_attachPoint);
            Assert.Same(bear.GetComponent<Humanoid>(), saddle.m_character);
            Assert.Same(bear.GetComponent<ZNetView>(), saddle.m_nview);
            Assert.Same(bear.GetComponent<Tameable>(), saddle.m_tambable);
            Assert.Same(bear.GetComponent<MonsterAI>(), saddle.m_monsterAI);
            // All links point at this bear's own components, and its saddle item is the Lox's.
            Assert.Same(saddle, bear.GetComponent<Tameable>().m_saddle);
            Assert.Same(loxSaddleItem, bear.GetComponent<Tameable>().m_saddleItem);
        }
    }
}
