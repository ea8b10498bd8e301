/*
 * Runs the plugin's food features through the test host. Each test gets a local player, eats a
 * test item with a set burn time, then changes the food's remaining m_time or a setting. It steps
 * the frames and checks the HUD lines, the inventory counts and the timers. Timers are set just
 * under the auto-eat line (5 of a 100-second burn, from the default of 5 percent) or at a notice
 * point, so one short step is enough to set off a job. Shared static state, the game's food rate
 * and TimeControl's presence, is restored in finally blocks.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using TimeControl;
using UnityEngine;
using Xunit;

namespace JalvaLix.HungerPangs.Tests
{
    [Collection("plugin")]
    public class FoodTests : PluginTest
    {
        public FoodTests(PluginFixture fixture) : base(fixture) { }

        /// <summary>
        /// A ref to the private static Game.m_foodRate, so assigning FoodRate writes the game's own
        /// field.
        /// </summary>
        private static ref float FoodRate => ref AccessTools.StaticFieldRefAccess<float>(typeof(Game), "m_foodRate");

        [Fact]
        public void J2_AutoEat_ReEatsAFoodFromTheInventory()
        {
            Player player = LocalPlayer();
            ItemDrop.ItemData bread = Item("Test bread", stack: 3, burnTime: 100f);
            player.GetInventory().AddItem(bread);
            // ConsumeItem takes one bread from the stack of 3 and leaves 2, so the later count of
            // 1 shows the auto-eat took exactly one more.
            player.ConsumeItem(player.GetInventory(), bread);
            // 4.5 is under 5, the 5 percent auto-eat line of a 100-second burn.
            player.GetFoods()[0].m_time = 4.5f;

            Step(1.5f);

            Assert.Contains("Test bread automatically re-eaten", Hud);
            Assert.Equal(1, player.GetInventory().CountItems("Test bread"));
            // Above 98 shows the timer went back to near its full 100.
            Assert.True(player.GetFoods()[0].m_time > 98f);
        }

        [Fact]
        public void AutoEat_WithNoStackCarried_ShowsNothing_AndTriesAgainEachSecond()
        {
            Player player = LocalPlayer();
            // EatFood leaves the inventory empty, so the first tries find no fish to eat and show
            // no message.
            player.EatFood(Item("Test fish", burnTime: 100f));
            player.GetFoods()[0].m_time = 4.5f;

            Step(2.5f);
            Assert.DoesNotContain("Test fish automatically re-eaten", Hud);

            player.GetInventory().AddItem(Item("Test fish", burnTime: 100f));
            // Just over a second is enough for the next try to find the new stack.
            Step(1.1f);
            Assert.Contains("Test fish automatically re-eaten", Hud);
        }

        [Fact]
        public void J3_ExpiryNotice_OncePerPeriod_InRealMinutes()
        {
            Player player = LocalPlayer();
            player.EatFood(Item("Test jam", burnTime: 1200f));
            Player.Food food = player.GetFoods()[0];

            // At food rate 1, 360 game seconds are 6 real minutes.
            food.m_time = 360f;
            Step(5f);
            // A single entry after 5 seconds shows the notice is not repeated within a period.
            Assert.Equal(new[] { "Test jam expires in 6 min" }, Hud);

            // Back above half a new period begins; at food rate 2, 299 game seconds are 3 real minutes.
            food.m_time = 1200f;
            // The timer is now above 600, half of 1200, for one step.
            Step(1.1f);
            // Restored in finally, so a failed step cannot leave the shared rate at 2 for later
            // tests.
            FoodRate = 2f;
            try
            {
                food.m_time = 300f;
                Step(1.1f);
            }
            finally { FoodRate = 1f; }
            // 299 / 2 = 149.5 real seconds, about 2.5 minutes, shown as 3, so the minutes are
            // rounded up.
            Assert.Equal(new[] { "Test jam expires in 6 min", "Test jam expires in 3 min" }, Hud);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void J4_LowSupplyNotice_AfterAnAutoEatLeavesFewItems(int lowSupplyCount, bool shown)
        {
            // With a count of 1, the one pie left is at the limit and the notice shows; with 0 it
            // does not.
            Set("General", "08. Low Supply Count", lowSupplyCount);
            Player player = LocalPlayer();
            ItemDrop.ItemData pie = Item("Test pie", stack: 2, burnTime: 100f);
            player.GetInventory().AddItem(pie);
            // EatFood leaves both pies in the inventory, so the auto-eat leaves 1.
            player.EatFood(pie);
            player.GetFoods()[0].m_time = 4f;

            Step(1.5f);

            Assert.Contains("Test pie automatically re-eaten", Hud);
            Assert.Equal(shown, Hud.Contains("Low supply: 1 Test pie remaining"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J5_J6_FoodTimersHold_NearAWorkbench_OrOnABoat(bool onBoat)
        {
            Player player = LocalPlayer();
            player.EatFood(Item("Test stew", burnTime: 1000f));
            Player.Food food = player.GetFoods()[0];
            // A bench 15 away holds the timers; at 100 it is out of reach, so only the boat holds
            // them.
            CraftingStation bench = Spawn<CraftingStation>("piece_workbench", onBoat ? 100f : 15f);
            bench.m_name = "$piece_workbench";
            player.m_attachedToShip = onBoat;

            Step(1.1f);
            float held = food.m_time;
            Step(10f);
            Assert.InRange(food.m_time, held - 0.01f, held + 0.01f);

            // A bench at 25 and no ship let the timer drain again, by more than 9 of the 11
            // seconds.
            bench.transform.position = new Vector3(25f, 0f, 0f);
            player.m_attachedToShip = false;
            Step(11f);
            Assert.True(food.m_time < held - 9f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J7_FoodThroughDeath_KeptOnlyWithTheSetting(bool keep)
        {
            Set("General", "11. Keep Food On Death", keep);
            Player player = LocalPlayer();
            player.EatFood(Item("Test ham", burnTime: 500f));

            // 1000 blunt is far above the player's health, so the player dies without a frame
            // being stepped.
            player.RPC_Damage(0L, new HitData { m_damage = { m_blunt = 1000f } });

            Assert.True(player.IsDead());
            Assert.Equal(keep ? 1 : 0, player.GetFoods().Count);
            if (keep) Assert.Equal(500f, player.GetFoods()[0].m_time);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J8_NoFoodDegradation_HoldsMaxHealth(bool on)
        {
            Set("General", "13. No Food Degradation", on);
            Player player = LocalPlayer();
            player.EatFood(Item("Test cake", burnTime: 100f));

            // 50 seconds is half the cake's 100-second burn.
            Step(50f);

            // 25 base health and the cake's 20, or 10 of them once half its time has run.
            if (on) Assert.Equal(45f, player.GetMaxHealth(), 2);
            else Assert.InRange(player.GetMaxHealth(), 34.5f, 35.5f);
        }

        [Fact]
        public void J9_TimeControl_ScalesAFreshFoodTimer_OnlyWhenLoaded()
        {
            Player player = LocalPlayer();
            try
            {
                // Without TimeControl the timer is 100; with a multiplier of 4 it is 100 × 4 =
                // 400.
                Assert.Equal(100f, EatInNewSession(player, "Test soup", null));
                Assert.Equal(400f, EatInNewSession(player, "Test bun", 4f));
            }
            finally
            {
                // Put back even if an assert fails, so later tests run without TimeControl.
                Chainloader.PluginInfos.Remove("jalvalix.time_control");
                TimeControlConfig.EffectiveMultiplier = 1f;
            }
        }

        // The plugin looks TimeControl up once a game session, after every plugin has loaded.
        private static float EatInNewSession(Player player, string food, float? multiplier)
        {
            Chainloader.PluginInfos.Remove("jalvalix.time_control");
            if (multiplier != null)
            {
                TimeControlConfig.EffectiveMultiplier = multiplier.Value;
                Chainloader.LoadPlugin(typeof(TimeControlPlugin));
            }
            // Clearing the flag makes the next eat look TimeControl up again; otherwise the result
            // from the first session would stay.
            AccessTools.StaticFieldRefAccess<bool>(typeof(HungerPangs), "_tcResolved") = false;
            ItemDrop.ItemData item = Item(food, burnTime: 100f);
            player.GetInventory().AddItem(item);
            player.ConsumeItem(player.GetInventory(), item);
            return player.GetFoods().Find(f => f.m_item == item).m_time;
        }

        [Fact]
        public void ModStatusOff_StopsTheFoodJobs_AndClearsThePause()
        {
            Player player = LocalPlayer();
            ItemDrop.ItemData egg = Item("Test egg", stack: 2, burnTime: 100f);
            player.GetInventory().AddItem(egg);
            player.EatFood(egg);
            // A bench 5 away pauses the timers, and the 1.1-second step lets the pause take hold
            // before the mod is turned off.
            Spawn<CraftingStation>("piece_workbench", 5f).m_name = "$piece_workbench";
            Step(1.1f);

            Set("General", "01. Mod Status", false);
            Player.Food food = player.GetFoods()[0];
            food.m_time = 4f;
            Step(2f);

            Assert.Empty(Hud);
            Assert.Equal(2, player.GetInventory().CountItems("Test egg"));
            // Below 3.5 after 2 seconds from 4 shows the timer drains again, so the pause was
            // cleared.
            Assert.True(food.m_time < 3.5f);
        }
    }
}
