/*
 * Tests automatic mead use on a player with 25 max health and no food. Helpers build healing or
 * resistance effects, enemies at a distance with a weapon's damage types and, when asked, an AI
 * that targets the player, and hits through RPC_Damage. Each test puts meads in the inventory and
 * sets up damage, enemies or running effects. It then steps the frames and checks which mead the
 * HUD reports, or that none was used.
 */
using Xunit;

namespace JalvaLix.HungerPangs.Tests
{
    [Collection("plugin")]
    public class MeadTests : PluginTest
    {
        public MeadTests(PluginFixture fixture) : base(fixture) { }

        private static SE_Stats Heal(string name, float health, float ttl = 1f)
            => new SE_Stats { m_name = name, m_healthOverTime = health, m_ttl = ttl };

        private static SE_Stats Resist(string name, HitData.DamageType type, float ttl = 60f) => new SE_Stats
        {
            m_name = name,
            m_ttl = ttl,
            m_mods = { new HitData.DamageModPair { m_type = type, m_modifier = HitData.DamageModifier.Resistant } },
        };

        /// <summary>
        /// targetsPlayer adds a MonsterAI whose target is the local player; without it the enemy is
        /// idle.
        /// </summary>
        private Humanoid Enemy(string prefab, float distance, HitData.DamageTypes weapon, bool targetsPlayer)
        {
            Humanoid enemy = Spawn<Humanoid>(prefab + "(Clone)", distance);
            enemy.m_currentWeapon = new ItemDrop.ItemData { m_shared = { m_damages = weapon } };
            if (targetsPlayer) enemy.gameObject.AddComponent<MonsterAI>().m_targetCreature = Player.m_localPlayer;
            return enemy;
        }

        private static void Hit(Player player, Character attacker, float damage, float frost = 0f)
            => player.RPC_Damage(0L, new HitData { m_attacker = attacker, m_damage = { m_blunt = damage, m_frost = frost } });

        // The player without food has 25 max health.
        private Player PlayerWith(params ItemDrop.ItemData[] items)
        {
            Player player = LocalPlayer();
            foreach (ItemDrop.ItemData item in items) player.GetInventory().AddItem(item);
            Step(0.2f);
            return player;
        }

        [Fact]
        public void J10_HealthMead_StrongestFirst_OnlyInsideTheEnemyHitWindow()
        {
            Player player = PlayerWith(Item("Test minor mead", effect: Heal("Test heal I", 20f)),
                                       Item("Test major mead", effect: Heal("Test heal II", 60f)));
            Step(6f);

            // A hit of 20 with no attacker brings health from 25 to 5, but no mead is taken
            // because no enemy hit opened the window.
            Hit(player, null, 20f);
            Step(1f);
            Assert.Empty(Hud);

            // A hit of 1 from a wolf opens the window; the 60-heal mead is chosen over the 20.
            Hit(player, Spawn<Humanoid>("TestWolf(Clone)", 30f), 1f);
            Step(0.6f);
            Assert.Equal(new[] { "Test major mead automatically consumed" }, Hud);
        }

        [Fact]
        public void HealthMead_SkipsAtTheThreshold_ARunningEffect_AndTooMuchHealingForMaxHealth()
        {
            Set("Health Mead", "02. Health Threshold", 50);
            Set("Health Mead", "05. Require Sufficient Max Health", true);
            SE_Stats running = Heal("Test heal C", 20f, 1000f);
            Player player = PlayerWith(Item("Test huge mead", effect: Heal("Test heal B", 100f)),
                                       Item("Test running mead", effect: running),
                                       Item("Test small mead", effect: Heal("Test heal D", 10f)));
            // The running effect is already on the player, so its mead is passed over.
            player.GetSEMan().AddStatusEffect(running);
            // A boar hit of 0 damage opens the window without changing health.
            Hit(player, Spawn<Humanoid>("TestBoar(Clone)", 30f), 0f);

            // 12.5 is exactly 50 percent of 25, and being at the threshold does not trigger.
            player.m_health = 12.5f;
            Step(0.6f);
            Assert.Empty(Hud);

            player.m_health = 12f;
            Step(0.6f);
            // At 12, the 100-heal mead would overshoot the 25 max health and is skipped, while 12
            // + 10 = 22 fits.
            Assert.Equal(new[] { "Test small mead automatically consumed" }, Hud);
        }

        [Fact]
        public void J11_PoisonResistMead_WhenAPoisonEnemyIsClose()
        {
            PlayerWith(Item("Test poison mead", effect: Resist("Test poison resist", HitData.DamageType.Poison)));

            // An idle enemy 2 away is close enough by distance alone.
            Enemy("TestBlob", 2f, new HitData.DamageTypes { m_poison = 5f }, false);
            Step(0.6f);

            Assert.Equal(new[] { "Test poison mead automatically consumed" }, Hud);
        }

        [Fact]
        public void J12_FireResistMead_WhenAFireEnemyTargetsThePlayerWithinItsOwnRange()
        {
            PlayerWith(Item("Test fire mead", effect: Resist("Test fire resist", HitData.DamageType.Fire)));

            // At 10 away, a fire enemy counts because it targets the player.
            Enemy("TestSurtling", 10f, new HitData.DamageTypes { m_fire = 5f }, true);
            Step(0.6f);

            Assert.Equal(new[] { "Test fire mead automatically consumed" }, Hud);
        }

        [Fact]
        public void ResistMead_NotForAnEnemyOutOfRange_NorOneThatIsFarAndIdle_NorOverARunningEffect()
        {
            SE_Stats resist = Resist("Test poison resist II", HitData.DamageType.Poison);
            Player player = PlayerWith(Item("Test poison mead II", stack: 2, effect: resist));

            // At 6 away it is out of range, even though it targets the player.
            Humanoid far = Enemy("TestSpider", 6f, new HitData.DamageTypes { m_poison = 5f }, true);
            Step(0.6f);
            UnityEngine.Object.Destroy(far.gameObject);

            // At 3.5 away and idle, it is too far for an enemy that does not target the player.
            Humanoid idle = Enemy("TestLeech", 3.5f, new HitData.DamageTypes { m_poison = 5f }, false);
            Step(0.6f);
            UnityEngine.Object.Destroy(idle.gameObject);
            Assert.Empty(Hud);

            player.GetSEMan().AddStatusEffect(resist);
            Enemy("TestBlob2", 2f, new HitData.DamageTypes { m_poison = 5f }, false);
            Step(0.6f);
            Assert.Empty(Hud);
            // Both meads remain, so the running resist blocked their use.
            Assert.Equal(2, player.GetInventory().CountItems("Test poison mead II"));
        }

        [Fact]
        public void J13_FrostResistMead_OnFrostHitsWithinTheWindow_OrOnFreezing()
        {
            Player player = PlayerWith(Item("Test frost mead", stack: 2, effect: Resist("Test frost resist", HitData.DamageType.Frost, 5f)));
            Step(11f);

            // Two hits, then one after the window: the old ones are dropped.
            Hit(player, null, 0f, 1f);
            Hit(player, null, 0f, 1f);
            // Two hits are not enough, and after these 11 seconds they are dropped, so the next
            // hit stands alone.
            Step(11f);
            Hit(player, null, 0f, 1f);
            Step(0.6f);
            Assert.Empty(Hud);

            Hit(player, null, 0f, 1f);
            Step(1f);
            // Three frost hits within about 1.6 seconds set off the mead.
            Hit(player, null, 0f, 1f);
            Step(0.6f);
            Assert.Equal(new[] { "Test frost mead automatically consumed" }, Hud);

            // 6 seconds outlasts the mead's 5-second effect, so the effect is no longer running
            // when Freezing comes.
            Step(6f);
            player.GetSEMan().AddStatusEffect(new StatusEffect { m_name = "Freezing", m_ttl = 3f });
            Step(0.6f);
            // The second entry is the mead taken for Freezing alone.
            Assert.Equal(2, Hud.Count);
        }
    }
}
