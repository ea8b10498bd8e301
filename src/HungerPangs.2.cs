/*
 * Runs as a BepInEx plugin that automates eating and drinking for the local player. Awake binds
 * every setting, applies the nested Harmony patches and starts two coroutines. One coroutine runs
 * once a second and handles active foods: expiry notices, automatic re-eating and low-supply
 * warnings. The other runs every half second and handles health meads, poison and fire resist
 * meads triggered by nearby enemies, and frost resist meads triggered by recent frost hits. The
 * code shares static fields with the patches: the food loop writes the workbench and boat flags
 * that the UpdateFood postfix reads, and the RPC_Damage prefix records hit times that the mead
 * checks read.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace JalvaLix.HungerPangs
{

    /// <summary>
    /// The GUID given here is reused in Awake as the Harmony instance id.
    /// </summary>
    [BepInPlugin("jalvalix.hungerpangs", "Hunger Pangs", "1.2.2")]
    public class HungerPangs : BaseUnityPlugin
    {

        /// <summary>
        /// Holds the names of foods whose expiry notice has already been shown. A name is removed
        /// when the food can't be re-eaten yet, when it is auto-eaten, or when it leaves the active
        /// foods, so the notice appears once per eating cycle.
        /// </summary>
        private readonly HashSet<string> hasShown = [];
        /// <summary>
        /// The checks read these entries through Value on every pass, so a changed setting takes
        /// effect at the next tick.
        /// </summary>
        private ConfigEntry<bool> modStatus;
        private ConfigEntry<bool> autoEat;
        private ConfigEntry<bool> foodExpiryNotify;
        private ConfigEntry<int> autoEatPercent;
        private ConfigEntry<int> foodExpiryPercent;
        private ConfigEntry<bool> autoEatNotify;
        private ConfigEntry<bool> lowSupplyNotify;
        private ConfigEntry<int> lowSupplyCount;
        private ConfigEntry<bool> autoMead;
        private ConfigEntry<int> autoMeadHealthPercent;
        private ConfigEntry<bool> autoMeadOnlyOnEnemyHit;
        private ConfigEntry<float> autoMeadEnemyHitWindow;
        private ConfigEntry<bool> autoMeadRequireMaxHealth;
        private ConfigEntry<bool> autoMeadNotify;
        private ConfigEntry<bool> autoPoisonMead;
        private ConfigEntry<float> autoPoisonMeadRange;
        private ConfigEntry<bool> autoPoisonMeadNotify;
        private ConfigEntry<bool> autoFireMead;
        private ConfigEntry<float> autoFireMeadRange;
        private ConfigEntry<bool> autoFireMeadNotify;
        private ConfigEntry<bool> autoFrostMead;
        private ConfigEntry<int> autoFrostMeadTickCount;
        private ConfigEntry<float> autoFrostMeadTickWindow;
        private ConfigEntry<bool> autoFrostMeadNotify;
        private ConfigEntry<bool> pauseFoodNearWorkbench;
        private ConfigEntry<bool> pauseFoodOnBoat;
        /// <summary>
        /// These fields are static because the nested static patch class has no plugin instance.
        /// CheckFoods rewrites them once a second, while the postfix reads them on every UpdateFood
        /// call.
        /// </summary>
        private static bool _nearWorkbench;
        private static bool _onBoat;
        /// <summary>
        /// Starting at -float.MaxValue makes Time.time minus this value larger than any hit window
        /// (at most 30 s). The enemy-hit gate stays closed until the first real enemy hit is
        /// recorded.
        /// </summary>
        private static float _lastEnemyHitTime = -float.MaxValue;
        /// <summary>
        /// This list is reused for every proximity scan. It is cleared before each fill so
        /// characters from the previous scan are never re-checked.
        /// </summary>
        private static readonly List<Character> _nearbyCharacterBuffer = [];
        /// <summary>
        /// Stores Time.time values of frost hits, enqueued in arrival order. The oldest hit is
        /// therefore always at the front, which is what lets the pruning loop stop at the first hit
        /// inside the window.
        /// </summary>
        private static readonly Queue<float> _frostHitTimes = new();

        // Enemy threat tracking — 'poison' and 'fire' results are cached by prefab name,
        // so each enemy type's inventory is only scanned once.
        private static readonly HashSet<string> _poisonEnemyPrefabs = [];
        private static readonly HashSet<string> _fireEnemyPrefabs = [];
        /// <summary>
        /// Records every prefab that has been inspected, including non-Humanoid ones with nothing
        /// to scan. The poison and fire sets hold only positive results, so without this set,
        /// prefabs with no threat would be rescanned every tick.
        /// </summary>
        private static readonly HashSet<string> _checkedPrefabs = [];

        /// <summary>
        /// Squaring the range lets distances be compared against sqrMagnitude without a square
        /// root. For example, 3 × 3 = 9, so an enemy at 2.5 m (6.25) counts as melee and one at 3.2
        /// m (10.24) does not.
        /// </summary>
        private const float MeleeRange = 3f;
        private const float MeleeRangeSq = MeleeRange * MeleeRange;

        /// <summary>
        /// Rebuilt on each CheckFoods pass to hold the names of the currently active foods. The
        /// flag sets are pruned against it at the end of the pass.
        /// </summary>
        private readonly HashSet<string> seenThisTick = [];
        /// <summary>
        /// Prevents the low-supply warning from repeating for the same food. Entries are reset
        /// under the same conditions as hasShown, except for a successful auto-eat.
        /// </summary>
        private readonly HashSet<string> lowSupplyShown = [];
        /// <summary>
        /// This predicate is created once and reused by both RemoveWhere calls, so no new delegate
        /// is built on each tick. It reads seenThisTick, so it is only meaningful after the food
        /// loop has filled that set.
        /// </summary>
        private System.Predicate<string> _notSeenThisTick;

        /// <summary>
        /// Binds every setting first, because the coroutines started at the end of Awake
        /// dereference these entries on each tick. The patches are applied just before the
        /// coroutines start.
        /// </summary>
        private void Awake()
        {
            modStatus = Config.Bind(
                "General",
                "01. Mod Status",
                true,
                "Master toggle for the entire mod. When disabled, no auto-eating or notifications occur."
            );
            autoEat = Config.Bind(
                 "General",
                 "02. Auto-Eat",
                 true,
                "Automatically re-eat food before it expires. When disabled, the mod will only show notifications if NotificationsEnabled is on, allowing you to eat manually on cue."
             );
            // Values are limited to 1–49. CheckFoods only acts on foods for which CanEatAgain is
            // true, so this percentage matters only once a food has reached that state.
            autoEatPercent = Config.Bind(
                "General",
                "03. Auto-Eat Percent",
                5,
                new ConfigDescription(
                    "Percentage of a food's total duration remaining when it is automatically re-eaten. Food becomes eligible to re-eat at 50% remaining (when it starts blinking), so this is your window. Lower values eat later and waste less food; higher values re-eat sooner after becoming eligible. Example: 5 = eat when 5% remains (e.g. ~1.5 min of a 30-min food). Requires Auto-Eat Enabled.",
                    new AcceptableValueRange<int>(1, 49)
                )
            );
            autoEatNotify = Config.Bind(
                "General",
                "04. Auto-Eat Notify",
                true,
                "Show a HUD notification when a food item is automatically eaten. Requires AutomaticallyEat."
            );
            foodExpiryNotify = Config.Bind(
                "General",
                "05. Food Expiry Notify",
                true,
                "Show a HUD notification when a food item nears its expiry threshold. Useful on its own when Auto-Eat is Disabled"
                + ",as a manual reminder to eat."
                );
            // Values are limited to 1–50. The notice and the auto-eat checks are independent: if
            // this value is lower than Auto-Eat Percent, both can fire in the same pass.
            foodExpiryPercent = Config.Bind(
                "General",
                "06. Food Expiry Percent",
                30,
                new ConfigDescription(
                    "Percentage of a food's total duration remaining when the HUD notification appears. Food becomes eligible to re-eat at 50% remaining (when it starts blinking). Set this higher than Auto-Eat Percent so the notification fires before auto-eat. Example: 30 = notify when 30% remains (e.g. ~9 min of a 30-min food). Requires Notifications.",
                    new AcceptableValueRange<int>(1, 50)
                )
            );
            lowSupplyNotify = Config.Bind(
                "General",
                "07. Low Supply Notify",
                true,
                "Show a HUD notification when AutomaticallyEat is enabled, a food item is consumed and the remaining count in your inventory is at or below the LowSupplyThreshold."
                );
            // This entry has no range limit. CheckFoods skips the low-supply check entirely when
            // the value is 0 or negative.
            lowSupplyCount = Config.Bind(
                "General",
                "08. Low Supply Count",
                1,
                "The number of food items in your inventory for the LowSupplyNotification to appear."
                );
            pauseFoodNearWorkbench = Config.Bind(
                "General",
                "09. Pause Near Workbench",
                true,
                "Pause food expiry timers when within range of a workbench. Food effects (health and stamina regen) continue normally — only the countdown is paused."
            );
            pauseFoodOnBoat = Config.Bind(
                "General",
                "10. Pause On Boat",
                true,
                "Pause food expiry timers while sailing on a boat. Food effects (health and stamina regen) continue normally — only the countdown is paused."
            );
            autoMead = Config.Bind(
                "Health Mead",
                "01. Auto Health Mead",
                true,
                "Automatically drink a health mead when your health drops below the configured threshold."
            );
            // The comparison is strict: at 30, a health percentage of exactly 30 does not trigger,
            // but 29.9 does.
            autoMeadHealthPercent = Config.Bind(
                "Health Mead",
                "02. Health Threshold",
                30,
                new ConfigDescription(
                    "Health percentage below which a health mead will be automatically consumed. Example: 40 = drink when health drops below 40% of your maximum.",
                    new AcceptableValueRange<int>(1, 99)
                )
            );
            autoMeadOnlyOnEnemyHit = Config.Bind(
                "Health Mead",
                "03. Only On Enemy Hit",
                true,
                "Only auto-drink when the health drop was caused by an enemy. Prevents wasting meads on fall damage, lava, or other environmental hazards when not in combat."
            );
            // This value is compared against Time.time minus the last enemy hit time recorded by
            // the RPC_Damage prefix.
            autoMeadEnemyHitWindow = Config.Bind(
                "Health Mead",
                "04. Enemy Hit Window",
                5f,
                new ConfigDescription(
                    "Seconds after the last enemy hit during which the mead trigger remains active. Requires Only On Enemy Hit. Example: 5 = the mead can fire within 5 seconds of being struck.",
                    new AcceptableValueRange<float>(1f, 30f)
                )
            );
            // CheckMeads compares the player's max health against the mead effect's
            // m_healthOverTime value.
            autoMeadRequireMaxHealth = Config.Bind(
                "Health Mead",
                "05. Require Sufficient Max Health",
                false,
                "Only drink a mead if your maximum health is at least equal to the mead's total healing value. " +
                "Prevents drinking a mead that heals more than your health cap, which would waste the excess. " +
                "Meads that exceed your max health are skipped; the next-strongest eligible mead is tried instead."
            );
            autoMeadNotify = Config.Bind(
                "Health Mead",
                "06. Notify",
                true,
                "Show a HUD notification when a health mead is automatically consumed."
            );
            autoPoisonMead = Config.Bind(
                "Poison Resist Mead",
                "01. Auto Poison Mead",
                true,
                "Automatically drink a poison resist mead when a nearby enemy can deal poison damage."
            );
            // CheckProximityResistMeads scans using the larger of the enabled ranges, then filters
            // each resist type by its own squared range.
            autoPoisonMeadRange = Config.Bind(
                "Poison Resist Mead",
                "02. Detection Range",
                4f,
                new ConfigDescription(
                    "Radius in meters to scan for poison-capable enemies.",
                    new AcceptableValueRange<float>(1f, 50f)
                )
            );
            autoPoisonMeadNotify = Config.Bind(
                "Poison Resist Mead",
                "03. Notify",
                true,
                "Show a HUD notification when a poison resist mead is automatically consumed."
            );
            autoFireMead = Config.Bind(
                "Fire Resist Mead",
                "01. Auto Fire Mead",
                true,
                "Automatically drink a fire resist mead when a nearby enemy can deal fire damage."
            );
            autoFireMeadRange = Config.Bind(
                "Fire Resist Mead",
                "02. Detection Range",
                15f,
                new ConfigDescription(
                    "Radius in meters to scan for fire-capable enemies.",
                    new AcceptableValueRange<float>(1f, 50f)
                )
            );
            autoFireMeadNotify = Config.Bind(
                "Fire Resist Mead",
                "03. Notify",
                true,
                "Show a HUD notification when a fire resist mead is automatically consumed."
            );
            autoFrostMead = Config.Bind(
                "Frost Resist Mead",
                "01. Auto Frost Mead",
                true,
                "Automatically drink a frost resist mead after receiving repeated frost damage hits."
            );
            // Works together with the tick window: with 3 hits and a 10 s window, the third frost
            // hit within any 10-second span triggers a mead.
            autoFrostMeadTickCount = Config.Bind(
                "Frost Resist Mead",
                "02. Frost Tick Count",
                3,
                new ConfigDescription(
                    "Number of frost damage hits within the time window required to trigger auto-consume.",
                    new AcceptableValueRange<int>(1, 10)
                )
            );
            autoFrostMeadTickWindow = Config.Bind(
                "Frost Resist Mead",
                "03. Frost Tick Window",
                10f,
                new ConfigDescription(
                    "Seconds over which frost hits are counted toward the trigger threshold.",
                    new AcceptableValueRange<float>(2f, 60f)
                )
            );
            autoFrostMeadNotify = Config.Bind(
                "Frost Resist Mead",
                "04. Notify",
                true,
                "Show a HUD notification when a frost resist mead is automatically consumed."
            );
            // The lambda captures this instance's seenThisTick set, so it always reads the current
            // pass's contents.
            _notSeenThisTick = k => !seenThisTick.Contains(k);
            var harmony = new Harmony(Info.Metadata.GUID);
            // PatchAll applies every HarmonyPatch-attributed class in the assembly, including the
            // two nested patch classes below.
            harmony.PatchAll();
            // Both coroutines are owned by this plugin's MonoBehaviour and loop with no exit
            // condition.
            StartCoroutine(FoodCheckLoop());
            StartCoroutine(MeadCheckLoop());
        }

        /// <summary>
        /// The WaitForSeconds object is created once and reused. The loop yields before the first
        /// check, so the first check happens about one second after start.
        /// </summary>
        private IEnumerator FoodCheckLoop()
        {
            var wait = new WaitForSeconds(1f);
            while (true)
            {
                yield return wait;
                CheckFoods();
            }
        }

        /// <summary>
        /// Runs the health, proximity and frost checks in that order every half second. Each call
        /// consumes at most one item, except the proximity check, which can consume one poison and
        /// one fire mead.
        /// </summary>
        private IEnumerator MeadCheckLoop()
        {
            var wait = new WaitForSeconds(0.5f);
            while (true)
            {
                yield return wait;
                CheckMeads();
                CheckProximityResistMeads();
                CheckFrostResistMeads();
            }
        }

        /// <summary>
        /// Updates the pause flags, then walks the player's active foods. For each food it may show
        /// an expiry notice, auto-eat a matching inventory item and warn about low supply. Finally
        /// it drops flags for foods that are no longer active.
        /// </summary>
        private void CheckFoods()
        {
            var player = Player.m_localPlayer;

            // Workbench/boat state is updated regardless of mod status so the Harmony patch
            // stays accurate even when the user toggles the mod off and back on.
            _nearWorkbench = player != null
                && pauseFoodNearWorkbench.Value
                && NearWorkbench(player);
            _onBoat = player != null
                && pauseFoodOnBoat.Value
                && IsOnBoat(player);

            // This return comes after the flags are updated, so turning the mod off stops notices
            // and eating but not the timer pause.
            if (!modStatus.Value) return;

            if (player == null) return;

            // Inventory access and ConsumeItem are reached through the Humanoid view of the
            // player.
            var humanoid = (Humanoid)player;
            var inventory = humanoid.GetInventory();

            // Iterate once; look up inventory directly by name rather than
            // pre-snapshotting all items into a dictionary each tick.
            var foods = player.GetFoods();
            // The set is cleared before the loop so it holds only the current pass's food names.
            seenThisTick.Clear();
            for (var i = 0; i < foods.Count; i++)
            {
                var food = foods[i];
                var name = food.m_item.m_shared.m_name;
                // Every active food is recorded here, including ones skipped by the CanEatAgain
                // check below, so the final prune removes only foods that have left the list.
                seenThisTick.Add(name);

                var remainingTime = food.m_time;
                var totalTime = food.m_item.m_shared.m_foodBurnTime;
                // For example, 90 s left of an 1800 s food gives 5%. A zero burn time gives 0%,
                // which meets every threshold once the food can be re-eaten.
                var remainingPercent = totalTime > 0f
                    ? remainingTime / totalTime * 100f : 0f;

                // Resetting both flags here lets the notices fire again the next time this food
                // becomes re-eatable.
                if (!food.CanEatAgain())
                {
                    hasShown.Remove(name);
                    lowSupplyShown.Remove(name);
                    continue;
                }

                // For example, with a threshold of 30 and an 1800 s food, the notice fires once
                // 540 s or less remain.
                if (foodExpiryNotify.Value
                    && !hasShown.Contains(name)
                    && remainingPercent <= foodExpiryPercent.Value)
                {
                    var loc = Localization.instance.Localize(food.m_item.m_shared.m_name);
                    // The value is rounded up, so 61 s shows as 2 min and 30 s shows as 1 min; the
                    // notice never reads 0 min while time remains.
                    var minutes = Mathf.CeilToInt(remainingTime / 60f);
                    MessageHud.instance?.ShowMessage(
                        MessageHud.MessageType.Center,
                        $"{loc} expires in {minutes} min");
                    hasShown.Add(name);
                }

                if (autoEat.Value && remainingPercent <= autoEatPercent.Value)
                {
                    // The item is looked up by its shared name. If none is carried, or ConsumeItem
                    // fails, nothing changes and the attempt repeats on the next pass.
                    var item = inventory.GetItem(name);
                    if (item != null && humanoid.ConsumeItem(inventory, item))
                    {
                        // Clearing the expiry flag after a successful re-eat lets the next cycle
                        // of this food show its notice again.
                        hasShown.Remove(name);

                        if (autoEatNotify.Value)
                        {
                            var loc = Localization.instance.Localize(food.m_item.m_shared.m_name);
                            MessageHud.instance?.ShowMessage(
                                MessageHud.MessageType.Center,
                                $"{loc} automatically re-eaten");
                        }

                        // The low-supply warning is only checked after a successful auto-eat,
                        // never when the player eats manually.
                        if (lowSupplyNotify.Value
                            && lowSupplyCount.Value > 0
                            && !lowSupplyShown.Contains(name))
                        {
                            // The count is taken after consumption: 2 carried before eating leaves
                            // 1, which meets a threshold of 1 and shows "1 remaining".
                            var count = inventory.CountItems(name);
                            if (count <= lowSupplyCount.Value)
                            {
                                var loc = Localization.instance.Localize(
                                    food.m_item.m_shared.m_name);
                                MessageHud.instance?.ShowMessage(
                                    MessageHud.MessageType.Center,
                                    $"Low supply: {count} {loc} remaining");
                                lowSupplyShown.Add(name);
                            }
                        }
                    }
                }
            }
            // Drops flags for foods no longer active, so eating that food again later starts with
            // clean notices.
            hasShown.RemoveWhere(_notSeenThisTick);
            lowSupplyShown.RemoveWhere(_notSeenThisTick);
        }

        /// <summary>
        /// Passes the mod, auto-mead, health-threshold and optional enemy-hit gates in order. It
        /// then tries health meads from strongest to weakest and drinks the first one that
        /// succeeds.
        /// </summary>
        private void CheckMeads()
        {
            if (!modStatus.Value) return;
            if (!autoMead.Value) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            // The fraction is scaled to a percentage: 0.25 becomes 25, which is below a threshold
            // of 30.
            var healthPercent = player.GetHealthPercentage() * 100f;
            if (healthPercent >= autoMeadHealthPercent.Value) return;

            // With a 5 s window and a hit at t=100, the gate is still open at t=104 and closed at
            // t=106.
            if (autoMeadOnlyOnEnemyHit.Value
                && (Time.time - _lastEnemyHitTime) > autoMeadEnemyHitWindow.Value) return;

            var humanoid = (Humanoid)player;
            var inventory = humanoid.GetInventory();

            // GetHealthMeads sorts by healing, largest first, so the strongest eligible mead is
            // tried first.
            var meads = GetHealthMeads(inventory);
            var maxHealth = player.GetMaxHealth();
            var seMan = player.GetSEMan();
            foreach (var item in meads)
            {
                // Skip if this mead's status effect is already active — drinking it again
                // would extend the duration, wasting the item.
                var se = item.m_shared.m_consumeStatusEffect;
                if (se != null && seMan.HaveStatusEffect(se.NameHash())) continue;

                if (autoMeadRequireMaxHealth.Value)
                {
                    // The cast holds because GetHealthMeads only returns items whose effect is
                    // SE_Stats. With 100 max health, a mead healing 125 is skipped and the
                    // next-strongest is tried.
                    float healAmount = ((SE_Stats)(object)item.m_shared.m_consumeStatusEffect)
                                       .m_healthOverTime;
                    if (maxHealth < healAmount) continue;
                }

                // Stops after the first successful drink, so at most one health mead is consumed
                // per half-second tick.
                if (humanoid.ConsumeItem(inventory, item))
                {
                    if (autoMeadNotify.Value)
                    {
                        var loc = Localization.instance.Localize(item.m_shared.m_name);
                        MessageHud.instance?.ShowMessage(
                            MessageHud.MessageType.Center,
                            $"{loc} automatically consumed");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Matches only the station identified by that name key, within a fixed 20 m radius that
        /// isn't configurable.
        /// </summary>
        private static bool NearWorkbench(Player player) =>
            CraftingStation.FindClosestStationInRange(
                "$piece_workbench", player.transform.position, 20f) != null;

        /// <summary>
        /// Counts only while the player is attached to a ship.
        /// </summary>
        private static bool IsOnBoat(Player player) => player.IsAttachedToShip();

        /// <summary>
        /// Gathers characters within the largest enabled range and keeps the ones threatening the
        /// player. It marks poison or fire detection when a threatening enemy's prefab is known to
        /// deal that damage within that type's own range, then tries to drink one mead per detected
        /// type.
        /// </summary>
        private void CheckProximityResistMeads()
        {
            var poisonEnabled = modStatus.Value && autoPoisonMead.Value;
            var fireEnabled = modStatus.Value && autoFireMead.Value;
            if (!poisonEnabled && !fireEnabled) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            // For example, a poison range of 4 and a fire range of 15 give a scan radius of 15;
            // with fire disabled, the radius is 4.
            var maxRange = 0f;
            if (poisonEnabled) maxRange = Mathf.Max(maxRange, autoPoisonMeadRange.Value);
            if (fireEnabled) maxRange = Mathf.Max(maxRange, autoFireMeadRange.Value);

            var detectedPoison = false;
            var detectedFire = false;

            _nearbyCharacterBuffer.Clear();
            Character.GetCharactersInRange(player.transform.position, maxRange, _nearbyCharacterBuffer);

            // Both squares are computed, but each is only used behind its type's enabled flag.
            var poisonRangeSq = autoPoisonMeadRange.Value * autoPoisonMeadRange.Value;
            var fireRangeSq = autoFireMeadRange.Value * autoFireMeadRange.Value;

            foreach (var nearby in _nearbyCharacterBuffer)
            {
                // Null entries, players and dead characters are skipped before any distance or
                // threat check.
                if (nearby == null || nearby.IsPlayer() || nearby.IsDead()) continue;

                var distSq = (nearby.transform.position - player.transform.position).sqrMagnitude;
                var prefab = GetPrefabName(nearby);

                // Direct melee threat always qualifies regardless of which meads are enabled.
                // Ranged enemies further away are only counted if within the relevant range.
                if (!IsThreateningPlayer(nearby, player, distSq)) continue;

                // Only threatening enemies are scanned, so non-threatening prefabs are not added
                // to the caches until one of them threatens the player.
                EnsureCached(prefab, nearby);

                // Melee closeness alone isn't enough here: with a poison range of 1, an enemy at 2
                // m passes the threat check but is still not counted for poison.
                if (poisonEnabled && !detectedPoison
                    && distSq <= poisonRangeSq && _poisonEnemyPrefabs.Contains(prefab))
                    detectedPoison = true;

                if (fireEnabled && !detectedFire
                    && distSq <= fireRangeSq && _fireEnemyPrefabs.Contains(prefab))
                    detectedFire = true;

                // Once both types are found, further characters can't change the outcome.
                if (detectedPoison && detectedFire) break;
            }

            // Poison is handled before fire, and each call drinks at most one mead.
            if (detectedPoison)
                ConsumeResistMead(player, autoPoisonMeadNotify, HitData.DamageType.Poison);
            if (detectedFire)
                ConsumeResistMead(player, autoFireMeadNotify, HitData.DamageType.Fire);
        }

        // Returns true if this enemy is within melee range of the player or its
        // AI is currently targeting the player.
        private static bool IsThreateningPlayer(Character c, Player localPlayer, float distSq)
        {
            // Direct melee threat — always consider, regardless of enemy type
            if (distSq <= MeleeRangeSq) return true;

            // Characters without a MonsterAI component can only count as threats through the
            // melee-distance check above.
            var ai = c.GetComponent<MonsterAI>();
            return ai != null && ai.GetTargetCreature() == localPlayer;
        }

        /// <summary>
        /// Unity appends "(Clone)" to instantiated object names, so stripping it groups every
        /// instance of a prefab under one cache key.
        /// </summary>
        private static string GetPrefabName(Character c) =>
            c.gameObject.name.Replace("(Clone)", "").Trim();

        /// <summary>
        /// Marks a prefab as poison-capable or fire-capable if any carried item or the current
        /// weapon has positive damage of that type. The result is fixed per prefab name for the
        /// rest of the session, because later instances are never rescanned.
        /// </summary>
        private static void EnsureCached(string prefab, Character c)
        {
            if (_checkedPrefabs.Contains(prefab)) return;

            // A non-Humanoid character has no inventory or weapon to inspect, so its prefab is
            // recorded as checked with no threat.
            if (c is not Humanoid h)
            {
                _checkedPrefabs.Add(prefab);
                return;
            }

            foreach (var item in h.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_damages.m_poison > 0f) _poisonEnemyPrefabs.Add(prefab);
                if (item.m_shared.m_damages.m_fire > 0f) _fireEnemyPrefabs.Add(prefab);
            }

            // The equipped weapon is checked in addition to the inventory items.
            var weapon = h.GetCurrentWeapon();
            if (weapon != null)
            {
                if (weapon.m_shared.m_damages.m_poison > 0f) _poisonEnemyPrefabs.Add(prefab);
                if (weapon.m_shared.m_damages.m_fire > 0f) _fireEnemyPrefabs.Add(prefab);
            }

            _checkedPrefabs.Add(prefab);
        }

        /// <summary>
        /// Tries resist meads of the given damage type in inventory order. Unlike CheckMeads, it
        /// returns as soon as any matching mead's effect is already active, without trying the
        /// others.
        /// </summary>
        private void ConsumeResistMead(Player localPlayer,
                                       ConfigEntry<bool> notify,
                                       HitData.DamageType type)
        {
            var humanoid = (Humanoid)localPlayer;
            var inventory = humanoid.GetInventory();
            var seMan = localPlayer.GetSEMan();
            var meads = GetResistMeads(inventory, type);

            foreach (var item in meads)
            {
                // If this mead's status effect is already active, it was consumed earlier
                // and the player is still in the detection range.
                // Stop here rather than drinking another resist mead on top of it.
                var se = item.m_shared.m_consumeStatusEffect;
                if (se != null && seMan.HaveStatusEffect(se.NameHash())) return;

                // Breaks after the first successful drink, so one mead is consumed per type per
                // tick.
                if (humanoid.ConsumeItem(inventory, item))
                {
                    if (notify.Value)
                    {
                        var loc = Localization.instance.Localize(item.m_shared.m_name);
                        MessageHud.instance?.ShowMessage(
                            MessageHud.MessageType.Center,
                            $"{loc} automatically consumed");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Prunes old frost hits, then triggers on the game's Freezing effect or on enough recent
        /// hits. It drinks one frost resist mead, unless a matching effect is already active. The
        /// hit queue is cleared whenever it drinks or finds a matching effect already active.
        /// </summary>
        private void CheckFrostResistMeads()
        {
            if (!modStatus.Value || !autoFrostMead.Value) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            // Prune hits older than the window
            var cutoff = Time.time - autoFrostMeadTickWindow.Value;
            // With a 10 s window at t=50 the cutoff is 40: hits at 38, 42 and 47 leave two
            // entries, so a count of 3 is not met.
            while (_frostHitTimes.Count > 0 && _frostHitTimes.Peek() < cutoff)
                _frostHitTimes.Dequeue();

            var seMan = player.GetSEMan();
            // Trigger from either: the game's own "Freezing" status effect, or our
            // counted rapid-hit detection. Either is sufficient.
            var isFreezing = seMan.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Freezing"));
            // The comparison is inclusive, so with a count of 3, the third hit inside the window
            // is enough.
            var hasRapidHits = _frostHitTimes.Count >= autoFrostMeadTickCount.Value;
            if (!isFreezing && !hasRapidHits) return;

            var humanoid = (Humanoid)player;
            var inventory = humanoid.GetInventory();
            var meads = GetResistMeads(inventory, HitData.DamageType.Frost);

            foreach (var item in meads)
            {
                // If this mead's status effect is already active, the player just drank it
                // seconds ago; drinking another would extend the duration, wasting the item.
                var se = item.m_shared.m_consumeStatusEffect;
                if (se != null && seMan.HaveStatusEffect(se.NameHash()))
                {
                    // Clearing the queue means hits taken while the resist is active can't cause
                    // an immediate drink once the effect ends; the count must build up again.
                    _frostHitTimes.Clear();
                    return;
                }

                if (humanoid.ConsumeItem(inventory, item))
                {
                    // Clearing after drinking means the count starts fresh for the next trigger.
                    _frostHitTimes.Clear();
                    if (autoFrostMeadNotify.Value)
                    {
                        var loc = Localization.instance.Localize(item.m_shared.m_name);
                        MessageHud.instance?.ShowMessage(
                            MessageHud.MessageType.Center,
                            $"{loc} automatically consumed");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns consumables whose SE_Stats effect has at least one modifier of the given type
        /// that isn't Normal. The list keeps inventory enumeration order and is not ranked by
        /// strength.
        /// </summary>
        private static List<ItemDrop.ItemData> GetResistMeads(Inventory inventory,
            HitData.DamageType type)
        {
            var list = new List<ItemDrop.ItemData>();

            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                    continue;

                if (item.m_shared.m_consumeStatusEffect is not SE_Stats se) continue;

                // The mead counts as a resist mead if it has any non-normal damage mod
                // of the desired type.
                foreach (var mod in se.m_mods)
                {
                    if (mod.m_type != type) continue;
                    if (mod.m_modifier == HitData.DamageModifier.Normal) continue;
                    list.Add(item);
                    // Breaking after the first match adds each item at most once, even if several
                    // of its modifiers match.
                    break;
                }
            }

            return list;
        }

        /// <summary>
        /// Keeps consumables whose SE_Stats effect heals over time by more than zero, sorted so the
        /// largest healing comes first.
        /// </summary>
        private static List<ItemDrop.ItemData> GetHealthMeads(Inventory inventory)
        {
            var list = new List<ItemDrop.ItemData>();

            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                    continue;

                if (item.m_shared.m_consumeStatusEffect is not SE_Stats se) continue;
                if (se.m_healthOverTime <= 0f) continue;

                list.Add(item);
            }

            // Comparing b to a gives descending order: heal values 50, 125 and 75 become 125, 75,
            // 50.
            list.Sort((a, b) =>
            {
                var aHeal = ((SE_Stats)a.m_shared.m_consumeStatusEffect).m_healthOverTime;
                var bHeal = ((SE_Stats)b.m_shared.m_consumeStatusEffect).m_healthOverTime;
                return bHeal.CompareTo(aHeal);
            });

            return list;
        }

        /// <summary>
        /// Prevents Player.UpdateFood from decrementing food timers while the mod is
        /// actively applying its workbench/boat effect. Postfix adds back the same
        /// deltaTime that the original method subtracted, net effect is zero.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class Player_UpdateFood_Patch
        {
            /// <summary>
            /// Applies only to the local player while either flag is set. Because CheckFoods
            /// refreshes the flags once a second, the pause can start or end up to about a second
            /// late.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!_nearWorkbench && !_onBoat) return;
                if (__instance != Player.m_localPlayer) return;

                var dt = Time.deltaTime;
                foreach (var f in __instance.GetFoods())
                    if (f?.m_item != null)
                        f.m_time = Mathf.Min(f.m_time + dt, f.m_item.m_shared.m_foodBurnTime);
            }
        }

        /// <summary>
        /// Hooks into the game's own RPC_Damage method, which runs BEFORE damage is
        /// subtracted from health. This lets us:
        ///   (a) Record the time of the last hit from a non-player attacker
        ///   (b) Record the time of each hit that deals frost damage
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Patch
        {
            /// <summary>
            /// Only hits on the local player are recorded. A hit with no attacker, or with a player
            /// as attacker, does not open the enemy-hit window, but any hit with positive frost
            /// damage is queued regardless of its source.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance != Player.m_localPlayer) return;

                var attacker = hit.GetAttacker();
                if (attacker != null && !attacker.IsPlayer())
                    _lastEnemyHitTime = Time.time;

                if (hit.m_damage.m_frost > 0f)
                    _frostHitTimes.Enqueue(Time.time);
            }
        }
    }
}
