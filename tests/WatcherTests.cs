/*
 * Checks the once-a-second watcher in a woken world: it sets foods on the Bjorn prefab and on live
 * bears, adds a bear saddle item with one recipe, and hands that item to every Bjorn Tameable. The
 * recipe waits, logging what is missing, until all resources and the workbench are found, and a
 * bear hide is found by its name. Food setup is reported once for each woken scene.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MelbeZa.Tests
{
    /// <summary>Jobs J5 and J6: what the watcher does once a second in a woken world.</summary>
    public class WatcherTests
    {
        [Fact]
        public void WatcherFeedsThePrefabAndLiveBearsOncePerScene()
        {
            GameContent content = TestWorld.New();
            MonsterAI prefabAI = TestWorld.Prefab(content, "Bjorn").GetComponent<MonsterAI>();
            // Order matters: m_consumeItems must equal these four items in this order.
            ItemDrop[] foods = new string[] { "Blueberries", "Honey", "RawMeat", "DeerMeat" }.Select(name => TestWorld.Prefab(content, name).GetComponent<ItemDrop>()).ToArray();
            content.Wake();
            MonsterAI liveAI = TestWorld.Spawn("Bjorn", Vector3.zero).GetComponent<MonsterAI>();
            EngineLoop.Run(3f);

            foreach (MonsterAI monsterAI in new MonsterAI[] { prefabAI, liveAI })
            {
                // The prefab and a bear spawned after waking both get the same foods and ranges.
                Assert.Equal(foods, monsterAI.m_consumeItems);
                Assert.Equal(1.8f, monsterAI.m_consumeRange);
                Assert.Equal(10f, monsterAI.m_consumeSearchInterval);
                Assert.Equal(15f, monsterAI.m_consumeSearchRange);
            }

            Assert.Single(Regex.Matches(TestWorld.TakeLog(), "Food setup completed"));

            // A second woken world gives its own single report, so the report happens once for
            // each scene.
            TestWorld.New().Wake();
            EngineLoop.Run(2f);
            Assert.Single(Regex.Matches(TestWorld.TakeLog(), "Food setup completed"));
        }

        [Fact]
        public void WatcherAddsTheBearSaddleItemAndOneRecipe()
        {
            GameContent content = TestWorld.New();
            ItemDrop saddleLox = TestWorld.Prefab(content, "SaddleLox").GetComponent<ItemDrop>();
            CraftingStation workbench = TestWorld.Prefab(content, "piece_workbench").GetComponent<CraftingStation>();
            content.Wake();
            Tameable prefabTame = TestWorld.Prefab(content, "Bjorn").GetComponent<Tameable>();
            Player player = TestWorld.Spawn("Player", Vector3.zero).GetComponent<Player>();
            Player.m_localPlayer = player;
            Tameable liveTame = TestWorld.Spawn("Bjorn", Vector3.zero).GetComponent<Tameable>();
            EngineLoop.Run(3f);

            GameObject item = content.Db.GetItemPrefab("lorralio_BearSaddleItem");
            // The saddle item is an inactive clone with an attach child, registered in both the
            // item database and the scene.
            Assert.False(item.activeInHierarchy);
            Assert.NotNull(item.transform.Find("attach"));
            Assert.Same(item, content.Scene.GetPrefab("lorralio_BearSaddleItem"));
            Assert.Contains(item, content.Scene.m_prefabs);
            ItemDrop bearSaddle = item.GetComponent<ItemDrop>();
            Assert.Equal("Bear Saddle", bearSaddle.m_itemData.m_shared.m_name);
            Assert.Equal("A sturdy saddle made for riding a tamed bear.", bearSaddle.m_itemData.m_shared.m_description);
            // The SaddleLox item it was built from keeps its own name and description.
            Assert.Equal("Lox saddle", saddleLox.m_itemData.m_shared.m_name);
            Assert.Equal("Lox saddle.", saddleLox.m_itemData.m_shared.m_description);

            Recipe recipe = Assert.Single(content.Db.m_recipes);
            Assert.Equal("Recipe_lorralio_BearSaddle", recipe.name);
            Assert.Same(bearSaddle, recipe.m_item);
            Assert.Equal(1, recipe.m_amount);
            // The resources must be 20 BronzeNails, 5 BjornHide and 10 FineWood, in that order.
            Assert.Equal(new[] { "BronzeNails:20", "BjornHide:5", "FineWood:10" }, recipe.m_resources.Select(resource => resource.m_resItem.name + ":" + resource.m_amount));
            Assert.Same(workbench, recipe.m_craftingStation);
            Assert.Equal(1, recipe.m_minStationLevel);
            Assert.True(recipe.m_enabled);
            // The recipe is added as known to the local player, set before the watcher passes.
            Assert.Equal(new[] { recipe }, player.m_knownRecipes);
            Assert.Same(bearSaddle, prefabTame.m_saddleItem);
            Assert.Same(bearSaddle, liveTame.m_saddleItem);

            player.m_knownRecipes.Clear();
            EngineLoop.Run(2f);
            // Clearing the known recipes is not undone by later passes, so the recipe is taught
            // only once.
            Assert.Empty(player.m_knownRecipes);
        }

        [Fact]
        public void RecipeWaitsForAMissingResourceAndComesOnceItIsThere()
        {
            GameContent content = TestWorld.New();
            GameObject fineWood = TestWorld.Prefab(content, "FineWood");
            content.Db.m_items.Remove(fineWood);
            content.Wake();
            EngineLoop.Run(1.1f);

            // The waiting line lists each resource and the workbench as found or not.
            Assert.Contains("Bear Saddle recipe waiting for resources/station. BronzeNails=True, BearHide=True, FineWood=False, Workbench=True", TestWorld.TakeLog());
            Assert.Empty(content.Db.m_recipes);

            content.Db.m_items.Add(fineWood);
            // UpdateRegisters is needed after the add so the database can find FineWood by name.
            content.Db.UpdateRegisters();
            EngineLoop.Run(1.1f);
            Assert.Same(fineWood.GetComponent<ItemDrop>(), Assert.Single(content.Db.m_recipes).m_resources[2].m_resItem);
        }

        [Fact]
        public void RecipeTakesABearHideFoundByItsName()
        {
            GameContent content = TestWorld.New();
            GameObject hide = TestWorld.Prefab(content, "BjornHide");
            // Renamed away from BjornHide, the hide must still be found and used as resource 1.
            hide.name = "PeltOfBjorn";
            content.Wake();
            EngineLoop.Run(1.1f);

            Assert.Contains("Bear hide auto-detected as prefab 'PeltOfBjorn'.", TestWorld.TakeLog());
            Assert.Same(hide.GetComponent<ItemDrop>(), Assert.Single(content.Db.m_recipes).m_resources[1].m_resItem);
        }
    }
}
