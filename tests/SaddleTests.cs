/*
 * Covers the saddle on a bear: a visual copy placed at its spine, the hover prompt, and mounting
 * through use with LeftAlt held. A Lox in the same world shows that other saddled creatures keep
 * vanilla behaviour. Saddle state is set through Tameable.SetSaddle and mounting through
 * Tameable.Interact. The engine loop must run for the visual to appear, while removal takes effect
 * at once.
 */
using UnityEngine;
using Xunit;

namespace MelbeZa.Tests
{
    /// <summary>Jobs J7 to J9: the saddle on a bear, its ride prompt and the LeftAlt+E ride.</summary>
    public class SaddleTests
    {
        [Fact]
        public void SaddledBearShowsOneSaddleVisualAtItsSpine()
        {
            Humanoid bear = TestWorld.BearWorld();
            Tameable tameable = bear.GetComponent<Tameable>();
            // The Lox stands 8 units away and is saddled too, so the checks at the end show the
            // visual is bear-only.
            Tameable lox = TestWorld.Spawn("Lox", new Vector3(0f, 0f, 8f)).GetComponent<Tameable>();
            tameable.SetSaddle(true);
            lox.SetSaddle(true);
            GameObject logicalSaddle = tameable.m_saddle.gameObject;
            Assert.True(logicalSaddle.activeSelf);
            // Running 2.1 seconds lets the once-a-second watcher pass at least twice before the
            // visual is looked for.
            EngineLoop.Run(2.1f);

            Transform bearRoot = bear.transform;
            // Exactly one visual under Visual; a second would mean it was added twice.
            Transform visual = Assert.Single(bearRoot.Find("Visual").GetComponentsInChildren<Transform>(true), child => child.name == "lorralio_BearSaddleVisual");
            Assert.True(visual.gameObject.activeSelf);
            // The visual has no body or collider, so it cannot push or block the bear or rider.
            Assert.Empty(visual.GetComponentsInChildren<Rigidbody>(true));
            Assert.Empty(visual.GetComponentsInChildren<Collider>(true));
            Renderer renderer = Assert.Single(visual.GetComponentsInChildren<Renderer>(true));
            Assert.True(renderer.enabled);
            // Expected place: the Spine_02 bone moved 0.05 down, 0.15 back and 0.02 right in the
            // bear's own axes, within 0.001.
            Vector3 expected = bearRoot.Find("Visual").Find("Spine_02").position + (bearRoot.up * -0.05f) + (bearRoot.forward * -0.15f) + (bearRoot.right * 0.02f);
            Assert.True(Vector3.Distance(expected, visual.position) < 0.001f);

            tameable.SetSaddle(false);
            // Unsaddling hides the visual, its renderer and the logical saddle at once, with no
            // loop run.
            Assert.False(visual.gameObject.activeSelf);
            Assert.False(renderer.enabled);
            Assert.False(logicalSaddle.activeSelf);
            tameable.SetSaddle(true);
            // Resaddling needs a watcher pass, hence 1.1 seconds, and must reuse the one visual
            // rather than add another.
            EngineLoop.Run(1.1f);
            Assert.True(visual.gameObject.activeSelf);
            Assert.Single(bearRoot.GetComponentsInChildren<Transform>(true), child => child.name == "lorralio_BearSaddleVisual");

            Assert.DoesNotContain(lox.GetComponentsInChildren<Transform>(true), child => child.name == "lorralio_BearSaddleVisual");
            // The Lox's own saddle object stays inactive here, as the visual copy never touches
            // it.
            Assert.False(lox.m_saddle.gameObject.activeSelf);
        }

        [Fact]
        public void HoverTextOffersTheRideOnlyOverASaddledBear()
        {
            Humanoid bear = TestWorld.BearWorld();
            Tameable tameable = bear.GetComponent<Tameable>();
            Tameable lox = TestWorld.Spawn("Lox", new Vector3(0f, 0f, 8f)).GetComponent<Tameable>();
            lox.SetSaddle(true);
            Assert.Equal("Bear", tameable.GetHoverText());
            Assert.Equal("Lox", lox.GetHoverText());

            tameable.SetSaddle(true);
            // Only a saddled bear gets the yellow LeftAlt + E prompt put before its name.
            Assert.Equal("<color=yellow>[LeftAlt + E]</color> Nasednout\nBear", tameable.GetHoverText());
            bear.m_name = "Nasednout bear";
            // A name that already contains Nasednout gets no prompt added.
            Assert.Equal("Nasednout bear", tameable.GetHoverText());
            bear.m_name = string.Empty;
            // An empty name stays empty, with no prompt added.
            Assert.Equal(string.Empty, tameable.GetHoverText());
        }

        [Fact]
        public void LeftAltUseMountsTheSaddledBear()
        {
            Humanoid bear = TestWorld.RiddenBear(1);
            Tameable tameable = bear.GetComponent<Tameable>();

            // After RiddenBear(1) the player's doodad controller is the bear's own Sadle, tied to
            // that bear.
            Sadle saddle = Assert.IsType<Sadle>(Player.m_localPlayer.GetDoodadController());
            Assert.Same(tameable.m_saddle, saddle);
            Assert.Same(bear, saddle.GetCharacter());
            // Mounting leaves the bear with no follow target.
            Assert.Null(bear.GetComponent<MonsterAI>().m_follow);
            Assert.Contains("Saddle.Interact called=True, result=True", TestWorld.TakeLog());
        }

        [Fact]
        public void LeftAltUseFromTooFarFailsWithTheDiagnostic()
        {
            Humanoid bear = TestWorld.BearWorld();
            Tameable tameable = bear.GetComponent<Tameable>();
            Player player = Player.m_localPlayer;
            // At 30 units the player is outside the saddle's use range of 12.
            player.transform.position = new Vector3(30f, 0f, 0f);
            tameable.SetSaddle(true);
            Input.SetKey(KeyCode.LeftAlt, true);

            Assert.False(tameable.Interact(player, false, false));
            Assert.Null(player.GetDoodadController());
            Assert.Null(bear.GetComponent<MonsterAI>().m_follow);
            string log = TestWorld.TakeLog();
            Assert.Contains("Saddle.Interact called=True, result=False", log);
            // The fail state gives the distance with two decimals.
            Assert.Matches("Mount fail state: .*userDistance=\\d+\\.\\d\\d", log);
            Assert.Contains("Native Sadle.Interact still returned false.", log);
        }

        /// <summary>
        /// Vanilla cases: no LeftAlt; LeftAlt while holding; LeftAlt on an unsaddled bear; LeftAlt
        /// on a saddled Lox.
        /// </summary>
        [Theory]
        [InlineData(false, false, true, "Bjorn")]
        [InlineData(true, true, true, "Bjorn")]
        [InlineData(true, false, false, "Bjorn")]
        [InlineData(true, false, true, "Lox")]
        public void UseWithoutAltOnASaddledBearRunsTheVanillaUse(bool alt, bool hold, bool saddled, string prefabName)
        {
            TestWorld.BearWorld();
            Player player = Player.m_localPlayer;
            Tameable tameable = TestWorld.Spawn(prefabName, new Vector3(0f, 0f, 2f)).GetComponent<Tameable>();
            tameable.SetSaddle(saddled);
            Input.SetKey(KeyCode.LeftAlt, alt);

            // Vanilla use returns true for a tap and false for a hold, and only a tap makes the
            // creature follow the player.
            Assert.Equal(!hold, tameable.Interact(player, hold, false));
            Assert.True(tameable.GetComponent<MonsterAI>().m_follow == (hold ? null : player.gameObject));
            Assert.Null(player.GetDoodadController());
            // None of these cases may reach the mount path, so no mount attempt is logged.
            Assert.DoesNotContain("mount attempt", TestWorld.TakeLog());
        }

        [Fact]
        public void WakingABearSaddlePointsItAtItsBearAndLeavesLoxSaddles()
        {
            Humanoid bear = TestWorld.BearWorld();
            Sadle saddle = bear.GetComponent<Tameable>().m_saddle;
            // Clears every link so only the reactivation below can fill them again.
            saddle.m_character = null;
            saddle.m_nview = null;
            saddle.m_tambable = null;
            saddle.m_monsterAI = null;
            saddle.gameObject.SetActive(true);

            Assert.Same(bear, saddle.m_character);
            Assert.Same(bear.GetComponent<ZNetView>(), saddle.m_nview);
            Assert.Same(bear.GetComponent<Tameable>(), saddle.m_tambable);
            Assert.Same(bear.GetComponent<MonsterAI>(), saddle.m_monsterAI);

            Sadle loxSaddle = TestWorld.Spawn("Lox", Vector3.zero).GetComponent<Tameable>().m_saddle;
            loxSaddle.gameObject.SetActive(true);
            // A Lox saddle is left alone, so its m_character stays unset; == goes through Unity's
            // null check on a destroyed or missing object.
            Assert.True(loxSaddle.m_character == null);
        }
    }
}
