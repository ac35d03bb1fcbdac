/*
 * Drives a mounted bear through the local player's controls and the engine loop, then reads its
 * move direction, speeds, body velocity, scale and attacks. Level 3 bears get the special
 * steering, fixed speeds and a 1.25 scale cap, while lower levels keep the vanilla values. The
 * scale is undone exactly on dismount or on mounting another bear. AssertClose compares vectors
 * within 0.001, and ItemData picks a default item's data.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace MelbeZa.Tests
{
    /// <summary>Jobs J10 to J12: steering, the scale cap and the attacks of a ridden bear.</summary>
    public class RidingTests
    {
        [Fact]
        public void RiderSteersALevel3BearAlongTheLookDirection()
        {
            // RiddenBear(3) gives a level 3 bear already mounted by Player.m_localPlayer.
            Humanoid bear = TestWorld.RiddenBear(3);
            Rigidbody body = bear.GetComponent<Rigidbody>();
            Player.m_localPlayer.m_lookDir = new Vector3(3f, 2f, 4f);
            body.linearVelocity = new Vector3(0f, -1f, 0f);
            bear.m_walk = true;
            // Empties the log so the later count of LEVEL3 DIAG covers only this steering step.
            TestWorld.TakeLog();

            Player.m_localPlayer.SetControls(new Vector3(0.5f, 0f, 0.2f), false, false, false, false, true);
            // The input (0.5, 0, 0.2) is ignored for direction: the look (3, 2, 4) loses its y to
            // give (3, 0, 4), length 5, so the bear moves along (0.6, 0, 0.8).
            AssertClose(new Vector3(0.6f, 0f, 0.8f), bear.m_moveDir);
            // The last control flag is on, so the bear runs and m_walk, set above, is cleared.
            Assert.True(bear.m_run);
            Assert.False(bear.m_walk);
            // Level 3 speeds are fixed at walk 1.5, normal 3 and run 8.
            Assert.Equal(1.5f, bear.m_walkSpeed);
            Assert.Equal(3f, bear.m_speed);
            Assert.Equal(8f, bear.m_runSpeed);

            EngineLoop.Run(0.1f);
            // Run speed 8 times (0.6, 0, 0.8) gives (4.8, 0, 6.4), and the vertical -1 is kept
            // rather than zeroed.
            AssertClose(new Vector3(4.8f, -1f, 6.4f), body.linearVelocity);
            Assert.Single(Regex.Matches(TestWorld.TakeLog(), "LEVEL3 DIAG"));
        }

        /// <summary>
        /// Case one: input -0.7 only gives its sign, reversing the flattened look to (-0.6, 0,
        /// -0.8). Case two: a look straight up flattens to zero and the move goes along (0, 0, 1).
        /// Case three: input 0.04 gives no move at all.
        /// </summary>
        [Theory]
        [InlineData(3f, 2f, 4f, -0.7f, -0.6f, 0f, -0.8f)]
        [InlineData(0f, 1f, 0f, 1f, 0f, 0f, 1f)]
        [InlineData(3f, 2f, 4f, 0.04f, 0f, 0f, 0f)]
        public void ForwardInputTakesOnlyItsSignAlongTheFlattenedLook(float lookX, float lookY, float lookZ, float moveZ, float x, float y, float z)
        {
            Humanoid bear = TestWorld.RiddenBear(3);
            Player.m_localPlayer.m_lookDir = new Vector3(lookX, lookY, lookZ);
            Player.m_localPlayer.SetControls(new Vector3(0f, 0f, moveZ), false, false, false, false, false);
            EngineLoop.Run(0.02f);

            Vector3 expected = new Vector3(x, y, z);
            AssertClose(expected, bear.m_moveDir);
            // Without the run flag the push uses the normal speed 3.
            AssertClose(expected * 3f, bear.GetComponent<Rigidbody>().linearVelocity);
        }

        /// <summary>
        /// Speed 0.4 covers a bear that already moves sideways, and a delay of 0.3 seconds covers
        /// input that has aged; both must leave the velocity as set.
        /// </summary>
        [Theory]
        [InlineData(0.4f, 0f)]
        [InlineData(0f, 0.3f)]
        public void MovingBearOrStaleInputIsNotPushed(float speedX, float delay)
        {
            Humanoid bear = TestWorld.RiddenBear(3);
            Rigidbody body = bear.GetComponent<Rigidbody>();
            Player.m_localPlayer.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false);
            Time.time += delay;
            body.linearVelocity = new Vector3(speedX, 0f, 0f);
            EngineLoop.Run(0.02f);

            AssertClose(new Vector3(speedX, 0f, 0f), body.linearVelocity);
        }

        [Fact]
        public void LowerLevelBearKeepsTheVanillaControls()
        {
            // At level 2 the input direction and the vanilla speeds 1 and 2 pass through, and the
            // body gets no push.
            Humanoid bear = TestWorld.RiddenBear(2);
            Player.m_localPlayer.SetControls(new Vector3(0.5f, 0f, 0.2f), false, false, false, true, false);
            EngineLoop.Run(0.02f);

            AssertClose(new Vector3(0.5f, 0f, 0.2f), bear.m_moveDir);
            Assert.Equal(1f, bear.m_walkSpeed);
            Assert.Equal(2f, bear.m_speed);
            AssertClose(Vector3.zero, bear.GetComponent<Rigidbody>().linearVelocity);
        }

        [Fact]
        public void RiddenLevel3BearIsCappedAndRestoredExactly()
        {
            Humanoid bear = TestWorld.RiddenBear(3);
            Vector3 original = new Vector3(2f, 2.2f, 2f);
            bear.transform.localScale = original;
            EngineLoop.Run(0.1f);
            // Local scale (2, 2.2, 2) is capped so the world scale on x is 1.25 while ridden.
            Assert.Equal(1.25f, bear.transform.lossyScale.x, 4);

            Player.m_localPlayer.StopDoodadControl();
            EngineLoop.Run(0.02f);
            // Exact equality: the stored scale, including the unequal y of 2.2, comes back with no
            // rounding.
            Assert.Equal(original, bear.transform.localScale);
        }

        [Fact]
        public void RidingAnotherBearRestoresTheFirstAndALowerLevelIsNotScaled()
        {
            Humanoid first = TestWorld.RiddenBear(3);
            first.transform.localScale = new Vector3(2f, 2f, 2f);
            EngineLoop.Run(0.02f);
            Humanoid second = TestWorld.Spawn("Bjorn", new Vector3(0f, 0f, 3f)).GetComponent<Humanoid>();
            second.transform.localScale = new Vector3(3f, 3f, 3f);
            TestWorld.Mount(second, 3);
            EngineLoop.Run(0.02f);
            // Mounting the second bear gives the first its scale 2 back and caps the second to
            // 1.25.
            Assert.Equal(new Vector3(2f, 2f, 2f), first.transform.localScale);
            Assert.Equal(1.25f, second.transform.lossyScale.x, 4);

            // Remounting the first at level 2 restores the second's scale 3 and leaves the first
            // unscaled at 2.
            TestWorld.Mount(first, 2);
            EngineLoop.Run(0.02f);
            Assert.Equal(new Vector3(3f, 3f, 3f), second.transform.localScale);
            Assert.Equal(new Vector3(2f, 2f, 2f), first.transform.localScale);
        }

        [Fact]
        public void RiderAttackButtonsMakeTheBearAttack()
        {
            Humanoid bear = TestWorld.RiddenBear(1);
            Player player = Player.m_localPlayer;
            // While riding, the attack flags passed to SetControls are cleared, so the player
            // swings nothing.
            player.SetControls(Vector3.zero, true, true, false, false, false);
            Assert.False(player.m_attack);
            Assert.False(player.m_secondaryAttack);

            ZInput.SetButtonDown("Attack", true);
            EngineLoop.Run(0.02f);
            ZInput.SetButtonDown("Attack", false);
            Assert.True(bear.InAttack());
            // The Attack button makes the bear attack with its default item 0.
            Assert.Same(ItemData(bear, 0), bear.m_rightItem);

            ZInput.SetButtonDown("SecondaryAttack", true);
            EngineLoop.Run(0.5f);
            // After 0.5 seconds of holding SecondaryAttack the bear still holds item 0; only after
            // a further 0.6 seconds is item 1 in hand.
            Assert.Same(ItemData(bear, 0), bear.m_rightItem);
            EngineLoop.Run(0.6f);
            Assert.Same(ItemData(bear, 1), bear.m_rightItem);
        }

        [Fact]
        public void SecondaryAttackFallsBackToItem0WhenItem1IsMissing()
        {
            Humanoid bear = TestWorld.RiddenBear(1);
            // Leaves only item 0, so the secondary attack must fall back to it instead of failing
            // on index 1.
            bear.m_defaultItems = new GameObject[] { bear.m_defaultItems[0] };
            ZInput.SetButtonDown("SecondaryAttack", true);
            EngineLoop.Run(0.02f);

            Assert.True(bear.InAttack());
            Assert.Same(ItemData(bear, 0), bear.m_rightItem);
        }

        [Fact]
        public void WithoutRidingTheControlsPassAndTheBearDoesNothing()
        {
            // BearWorld gives a bear that nobody rides, so the flags stay set and the Attack
            // button moves no bear.
            Humanoid bear = TestWorld.BearWorld();
            Player player = Player.m_localPlayer;
            player.SetControls(Vector3.zero, true, true, false, false, false);
            Assert.True(player.m_attack);
            Assert.True(player.m_secondaryAttack);

            ZInput.SetButtonDown("Attack", true);
            EngineLoop.Run(0.02f);
            Assert.False(bear.InAttack());
        }

        private static ItemDrop.ItemData ItemData(Humanoid bear, int index)
        {
            return bear.m_defaultItems[index].GetComponent<ItemDrop>().m_itemData;
        }

        private static void AssertClose(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, "expected " + expected.ToString("F3") + ", got " + actual.ToString("F3"));
        }
    }
}
