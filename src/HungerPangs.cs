/*
 * Runs as a BepInEx plugin that binds its settings, hands the server-lockable ones to
 * ServerConfig, applies Harmony patches and then starts two repeating coroutines. The one-second
 * food loop refreshes the workbench and boat pause flags, shows expiry and low-supply messages and
 * re-eats foods. The half-second loop drinks health, poison-resist, fire-resist and frost-resist
 * meads. Static patches on Player and Character share state with those loops: the UpdateFood
 * postfix reads the cached pause flags, and the RPC_Damage prefix records the enemy-hit and
 * frost-hit times that the mead checks read. The other patches rescale fresh food timers, keep
 * food at full strength and restore the food list after death.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JalvaLix.HungerPangs
{
    /// <summary>
    /// The soft dependency lets the plugin load when TimeControl is absent.
    /// GetTimeControlMultiplier looks TimeControl up by this same GUID at runtime.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(TimeControlGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class HungerPangs : BaseUnityPlugin
    {
        public const string PluginGuid    = "jalvalix.hungerpangs";
        public const string PluginName    = "Hunger Pangs";
        public const string PluginVersion = "1.4.0";

        // General
        private ConfigEntry<bool> modStatus;
        /// <summary>
        /// Unlocked entries such as autoEat's companions below are read straight from these fields.
        /// The locked ones are handed to ServerConfig in Awake and read through its ...Value
        /// properties.
        /// </summary>
        private ConfigEntry<bool> autoEat;
        private ConfigEntry<bool> foodExpiryNotify;
        private ConfigEntry<int>  autoEatPercent;
        private ConfigEntry<int>  foodExpiryPercent;
        private ConfigEntry<bool> autoEatNotify;
        private ConfigEntry<bool> lowSupplyNotify;
        private ConfigEntry<int>  lowSupplyCount;

        // Auto Health Mead
        private ConfigEntry<bool>  autoMead;
        private ConfigEntry<int>   autoMeadHealthPercent;
        private ConfigEntry<bool>  autoMeadOnlyOnEnemyHit;
        private ConfigEntry<float> autoMeadEnemyHitWindow;
        private ConfigEntry<bool>  autoMeadRequireMaxHealth;
        private ConfigEntry<bool>  autoMeadNotify;

        // Auto Poison Resist Mead
        private ConfigEntry<bool>  autoPoisonMead;
        private ConfigEntry<float> autoPoisonMeadRange;
        private ConfigEntry<bool>  autoPoisonMeadNotify;

        // Auto Fire Resist Mead
        private ConfigEntry<bool>  autoFireMead;
        private ConfigEntry<float> autoFireMeadRange;
        private ConfigEntry<bool>  autoFireMeadNotify;

        // Auto Frost Resist Mead
        private ConfigEntry<bool>  autoFrostMead;
        private ConfigEntry<int>   autoFrostMeadTickCount;
        private ConfigEntry<float> autoFrostMeadTickWindow;
        private ConfigEntry<bool>  autoFrostMeadNotify;

        // Food Behaviour
        private ConfigEntry<bool> pauseFoodNearWorkbench;
        private ConfigEntry<bool> pauseFoodOnBoat;
        private ConfigEntry<bool> keepFoodOnDeath;
        private ConfigEntry<bool> scaleWithTimeControl;
        private ConfigEntry<bool> noFoodDegradation;

        /// <summary>
        /// Names of foods whose expiry message has already been shown in the current eligible
        /// period. An entry is removed when the food is back above 50%, after it is auto-eaten, or
        /// when it is no longer active, so each period shows the message once.
        /// </summary>
        private readonly HashSet<string> hasShown = new HashSet<string>();
        /// <summary>
        /// Names of the foods active in the current CheckFoods pass. At the end of the pass,
        /// entries for foods that are no longer eaten are pruned from the other two sets using this
        /// one.
        /// </summary>
        private readonly HashSet<string> seenThisTick  = new HashSet<string>();
        /// <summary>
        /// Names already given a low-supply message. A successful re-eat puts the food back above
        /// 50%, and the next pass removes the name. So the warning can appear again on every later
        /// auto-eat while the count stays low.
        /// </summary>
        private readonly HashSet<string> lowSupplyShown = new HashSet<string>();

        /// <summary>
        /// Both logger fields receive the plugin's logger in Awake. The static helpers and patches
        /// write through _log and skip logging while it is null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private static BepInEx.Logging.ManualLogSource _log;
        // Cached for the static Harmony patches, which have no MonoBehaviour reference.
        private static ConfigEntry<bool> s_scaleWithTimeControl;
        private static ConfigEntry<bool> s_noFoodDegradation;

        // Reflection cache for the TimeControl soft dependency so the mod runs
        // (with scaling silently disabled) when TimeControl is not installed.
        private const string TimeControlGuid = "jalvalix.time_control";
        /// <summary>
        /// Set on the first lookup whether or not it succeeds, so detection runs once per session.
        /// A failed lookup leaves the multiplier at 1 from then on.
        /// </summary>
        private static bool _tcResolved;
        /// <summary>
        /// Getter of TimeControl's static EffectiveMultiplier property, or null when TimeControl is
        /// absent or the property was not found.
        /// </summary>
        private static System.Reflection.MethodInfo _tcEffectiveMultiplierGetter;

        // Cached from FoodCheckLoop (1s cadence) and read by the static UpdateFood
        // postfix, which refunds the elapsed food time while either is active.
        private static bool _nearWorkbench;
        private static bool _onBoat;

        // Game.m_foodRate is a private static field whose exact name/availability can
        // vary by Valheim build, so resolve it once and cache it.
        private static bool _foodRateResolved;
        /// <summary>
        /// Null when the field was not found or reading it threw; GetFoodRate then returns 1.
        /// </summary>
        private static AccessTools.FieldRef<float> _foodRateRef;

        /// <summary>
        /// Binds every setting, connects the sync callbacks, stores the static references, applies
        /// the patches and starts both loops.
        /// </summary>
        private void Awake()
        {
            modStatus = Config.Bind("General", "01. Mod Status", true,
                new ConfigDescription(
                    "Master toggle for the entire mod. When disabled, no auto-eating or notifications occur.",
                    null, ServerConfig.NewLock()));

            autoEat = Config.Bind("General", "02. Auto-Eat", true,
                new ConfigDescription(
                    "Automatically re-eat food before it expires. When disabled, the mod will only show " +
                    "notifications if NotificationsEnabled is on, allowing you to eat manually on cue.",
                    null, ServerConfig.NewLock()));

            autoEatPercent = Config.Bind("General", "03. Auto-Eat Percent", 5,
                new ConfigDescription(
                    "Percentage of a food's total duration remaining when it is automatically re-eaten. " +
                    "Food becomes eligible to re-eat at 50% remaining (when it starts blinking), so this is your window. " +
                    "Lower values eat later and waste less food; higher values re-eat sooner after becoming eligible. " +
                    "Example: 5 = eat when 5% remains (e.g. ~1.5 min of a 30-min food). Requires Auto-Eat Enabled.",
                    new AcceptableValueRange<int>(1, 49)));

            autoEatNotify = Config.Bind("General", "04. Auto-Eat Notify", true,
                "Show a HUD notification when a food item is automatically eaten. Requires AutomaticallyEat.");

            foodExpiryNotify = Config.Bind("General", "05. Food Expiry Notify", true,
                "Show a HUD notification when a food item nears its expiry threshold. Useful on its own " +
                "when Auto-Eat is Disabled,as a manual reminder to eat.");

            // Its range reaches 50, one above autoEatPercent's cap of 49. So the message can be
            // set to appear as early as the moment the food starts blinking.
            foodExpiryPercent = Config.Bind("General", "06. Food Expiry Percent", 30,
                new ConfigDescription(
                    "Percentage of a food's total duration remaining when the HUD notification appears. Food becomes " +
                    "eligible to re-eat at 50% remaining (when it starts blinking). Set this higher than Auto-Eat " +
                    "Percent so the notification fires before auto-eat. Example: 30 = notify when 30% remains " +
                    "(e.g. ~9 min of a 30-min food). Requires Notifications.",
                    new AcceptableValueRange<int>(1, 50)));

            lowSupplyNotify = Config.Bind("General", "07. Low Supply Notify", true,
                "Show a HUD notification when AutomaticallyEat is enabled, a food item is consumed and the remaining count in " +
                "your inventory is at or below the LowSupplyThreshold.");

            // No range is set here. A value of 0 or below disables the warning, because CheckFoods
            // requires the count to be greater than zero.
            lowSupplyCount = Config.Bind("General", "08. Low Supply Count", 1,
                "The number of food items in your inventory for the LowSupplyNotification to appear.");

            pauseFoodNearWorkbench = Config.Bind("General", "09. Pause Near Workbench", true,
                new ConfigDescription(
                    "Pause food expiry timers when within range of a workbench. Food effects (health and stamina " +
                    "regen) continue normally — only the countdown is paused.",
                    null, ServerConfig.NewLock()));

            pauseFoodOnBoat = Config.Bind("General", "10. Pause On Boat", true,
                new ConfigDescription(
                    "Pause food expiry timers while sailing on a boat. Food effects (health and stamina regen) " +
                    "continue normally — only the countdown is paused.",
                    null, ServerConfig.NewLock()));

            keepFoodOnDeath = Config.Bind("General", "11. Keep Food On Death", false,
                new ConfigDescription(
                    "When enabled, the food you have eaten is preserved when you die — you respawn with the " +
                    "same active food buffs and their remaining timers, instead of losing all food on death. " +
                    "Disabled by default, as this removes a normal death penalty.",
                    null, ServerConfig.NewLock()));

            scaleWithTimeControl = Config.Bind("General", "12. Scale With TimeControl", true,
                "Scale food expiry timers by the TimeControl mod's day/night multiplier so food lasts " +
                "proportionally longer when days are longer. Example: if TimeControl is set to 4x, food lasts " +
                "~4x longer. Uses TimeControl's effective multiplier, so on a server that pushes its own value " +
                "everyone's food scales with the shared clock. Has no effect if TimeControl is not installed.");

            noFoodDegradation = Config.Bind("General", "13. No Food Degradation", false,
                "Eaten food keeps its full health, stamina and eitr bonus until it expires, instead of " +
                "weakening as its timer runs down. The timer itself is unchanged, so food still expires, " +
                "auto-eats and warns as normal. Client-side: each player chooses this for themselves.");

            autoMead = Config.Bind("Health Mead", "01. Auto Health Mead", true,
                new ConfigDescription(
                    "Automatically drink a health mead when your health drops below the configured threshold.",
                    null, ServerConfig.NewLock()));

            // CheckMeads compares with a strict less-than. With 30 and a max of 200, health 59
            // (29.5%) drinks, but health 60 (exactly 30%) does not.
            autoMeadHealthPercent = Config.Bind("Health Mead", "02. Health Threshold", 30,
                new ConfigDescription(
                    "Health percentage below which a health mead will be automatically consumed. " +
                    "Example: 40 = drink when health drops below 40% of your maximum.",
                    new AcceptableValueRange<int>(1, 99)));

            autoMeadOnlyOnEnemyHit = Config.Bind("Health Mead", "03. Only On Enemy Hit", true,
                "Only auto-drink when the health drop was caused by an enemy. Prevents wasting meads on " +
                "fall damage, lava, or other environmental hazards when not in combat.");

            // CheckMeads compares this to the seconds since the RPC_Damage prefix last stamped an
            // enemy hit.
            autoMeadEnemyHitWindow = Config.Bind("Health Mead", "04. Enemy Hit Window", 5f,
                new ConfigDescription(
                    "Seconds after the last enemy hit during which the mead trigger remains active. " +
                    "Requires Only On Enemy Hit. Example: 5 = the mead can fire within 5 seconds of being struck.",
                    new AcceptableValueRange<float>(1f, 30f)));

            autoMeadRequireMaxHealth = Config.Bind("Health Mead", "05. Require Sufficient Max Health", false,
                "Only drink a mead if your maximum health is at least equal to the mead's total healing value. " +
                "Prevents drinking a mead that heals more than your health cap, which would waste the excess. " +
                "Meads that exceed your max health are skipped; the next-strongest eligible mead is tried instead.");

            autoMeadNotify = Config.Bind("Health Mead", "06. Notify", true,
                "Show a HUD notification when a health mead is automatically consumed.");

            autoPoisonMead = Config.Bind("Poison Resist Mead", "01. Auto Poison Mead", true,
                new ConfigDescription(
                    "Automatically drink a poison resist mead when a nearby enemy can deal poison damage.",
                    null, ServerConfig.NewLock()));

            autoPoisonMeadRange = Config.Bind("Poison Resist Mead", "02. Detection Range", 4f,
                new ConfigDescription(
                    "Radius in meters to scan for poison-capable enemies.",
                    new AcceptableValueRange<float>(1f, 50f)));

            autoPoisonMeadNotify = Config.Bind("Poison Resist Mead", "03. Notify", true,
                "Show a HUD notification when a poison resist mead is automatically consumed.");

            autoFireMead = Config.Bind("Fire Resist Mead", "01. Auto Fire Mead", true,
                new ConfigDescription(
                    "Automatically drink a fire resist mead when a nearby enemy can deal fire damage.",
                    null, ServerConfig.NewLock()));

            autoFireMeadRange = Config.Bind("Fire Resist Mead", "02. Detection Range", 15f,
                new ConfigDescription(
                    "Radius in meters to scan for fire-capable enemies.",
                    new AcceptableValueRange<float>(1f, 50f)));

            autoFireMeadNotify = Config.Bind("Fire Resist Mead", "03. Notify", true,
                "Show a HUD notification when a fire resist mead is automatically consumed.");

            autoFrostMead = Config.Bind("Frost Resist Mead", "01. Auto Frost Mead", true,
                new ConfigDescription(
                    "Automatically drink a frost resist mead after receiving repeated frost damage hits.",
                    null, ServerConfig.NewLock()));

            autoFrostMeadTickCount = Config.Bind("Frost Resist Mead", "02. Frost Tick Count", 3,
                new ConfigDescription(
                    "Number of frost damage hits within the time window required to trigger auto-consume.",
                    new AcceptableValueRange<int>(1, 10)));

            autoFrostMeadTickWindow = Config.Bind("Frost Resist Mead", "03. Frost Tick Window", 10f,
                new ConfigDescription(
                    "Seconds over which frost hits are counted toward the trigger threshold.",
                    new AcceptableValueRange<float>(2f, 60f)));

            autoFrostMeadNotify = Config.Bind("Frost Resist Mead", "04. Notify", true,
                "Show a HUD notification when a frost resist mead is automatically consumed.");

            // Built once and reused by both RemoveWhere calls in CheckFoods, so no new delegate is
            // made each second. It reads seenThisTick at call time, so it always sees the current
            // pass's names.
            _notSeenThisTick = key => !seenThisTick.Contains(key);

            _log = Logger;
            Log  = Logger;
            // Exactly the entries bound with ServerConfig.NewLock are passed on here. The checks
            // read these through ServerConfig rather than the local fields.
            ServerConfig.ModStatus         = modStatus;
            ServerConfig.AutoEat           = autoEat;
            ServerConfig.PauseNearWorkbench = pauseFoodNearWorkbench;
            ServerConfig.PauseOnBoat       = pauseFoodOnBoat;
            ServerConfig.KeepFoodOnDeath   = keepFoodOnDeath;
            ServerConfig.AutoMead          = autoMead;
            ServerConfig.AutoPoisonMead    = autoPoisonMead;
            ServerConfig.AutoFireMead      = autoFireMead;
            ServerConfig.AutoFrostMead     = autoFrostMead;
            // Copied to statics because the Harmony patch classes are static and cannot reach this
            // instance's fields.
            s_scaleWithTimeControl = scaleWithTimeControl;
            s_noFoodDegradation    = noFoodDegradation;

            // Each connection that VersionGate accepts is immediately sent the current ConfigSync
            // and AdminSync state.
            VersionGate.OnPeerValidated = rpc => { ConfigSync.PushTo(rpc); AdminSync.PushTo(rpc); };

            // Re-evaluate the admin-only config lock whenever admin status changes.
            AdminSync.OnAdminStatusChanged = ServerConfig.RefreshLockState;

            ConfigSync.HookConfigWatch(Config);
            // Applies the [HarmonyPatch] classes nested below, using the plugin GUID as the
            // Harmony id.
            ResilientPatcher.ApplyAll(
                new Harmony(Info.Metadata.GUID), typeof(HungerPangs).Assembly, Logger);
            // Both loops run on this component and stop with it. They are started after the static
            // references are set, since their checks read them.
            StartCoroutine(FoodCheckLoop());
            StartCoroutine(MeadCheckLoop());
        }

        /// <summary>
        /// Runs once per second and walks every active food in a single pass. It shows the expiry
        /// message, re-eats from inventory and warns on low supply. It then prunes the tracking
        /// sets to the foods still active.
        /// </summary>
        private void CheckFoods()
        {
            Player player = Player.m_localPlayer;
            // Computing this first lets the pause flags below be cleared before the early returns.
            // Otherwise a stale true would keep refunding food time while the mod is off or no
            // player exists.
            bool active = ServerConfig.ModStatusValue && player != null;

            // Cache proximity flags before the early returns so they are cleared
            // whenever the mod is disabled or no player is loaded.
            _nearWorkbench = active && ServerConfig.PauseNearWorkbenchValue && NearWorkbench(player);
            _onBoat        = active && ServerConfig.PauseOnBoatValue        && IsOnBoat(player);

            if (!ServerConfig.ModStatusValue) return;
            if (player == null) return;

            var humanoid = (Humanoid)player;
            Inventory inventory = player.GetInventory();
            List<Player.Food> foods = player.GetFoods();
            // Emptied each pass so that only foods active right now count toward the pruning at
            // the end.
            this.seenThisTick.Clear();

            // CanEatAgain() (< 50% remaining) is the game's own threshold for a food
            // blinking in the food bar and becoming eligible to re-eat. Notifications
            // and auto-eat only happen once a food has passed it.
            //
            //  50%/CanEatAgain  food starts blinking
            //  --foodExpiryPercent%  "expires in X min" HUD
            //  --autoEatPercent%  auto-re-eat fires
            //   0%  food expires
            float foodRate = GetFoodRate();
            // A food eaten with TimeControl scaling runs for its burn time x the multiplier (see the
            // EatFood postfix), so its share is taken of that, with the same multipliers ignored.
            float timeScale = scaleWithTimeControl.Value ? GetTimeControlMultiplier() : 1f;
            if (timeScale <= 0f || Mathf.Abs(timeScale - 1f) <= 0.001f) timeScale = 1f;
            for (int i = 0; i < foods.Count; i++)
            {
                Player.Food food = foods[i];
                string itemName = food.m_item.m_shared.m_name;
                this.seenThisTick.Add(itemName);

                float remainingTime           = food.m_time;
                float totalDuration           = food.m_item.m_shared.m_foodBurnTime * timeScale;
                // Example: 270 s left of an 1800 s food gives 15%. A food with no burn time reads
                // as 0%, so once eligible it meets both thresholds at once.
                float percentRemaining = totalDuration > 0f ? (remainingTime / totalDuration) * 100f : 0f;

                // A food not yet below half is skipped. Clearing its names here is what re-arms
                // both messages after the food has been refreshed.
                if (!food.CanEatAgain())
                {
                    this.hasShown.Remove(itemName);
                    this.lowSupplyShown.Remove(itemName);
                    continue;
                }

                if (foodExpiryNotify.Value && !this.hasShown.Contains(itemName)
                    && percentRemaining <= foodExpiryPercent.Value)
                {
                    string displayName = Localization.instance.Localize(food.m_item.m_shared.m_name);
                    // Game time is divided by the food rate to get real minutes, rounded up.
                    // Example: 540 s left at rate 1 gives 9 min; at rate 2, 4.5 rounds up to 5
                    // min.
                    int minutesLeft    = Mathf.CeilToInt(remainingTime / foodRate / 60f);
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        string.Format("{0} expires in {1} min", displayName, minutesLeft));
                    this.hasShown.Add(itemName);
                }

                // This is checked independently of the expiry message. With 30 and 5, a food at 4%
                // that was never warned shows the expiry message and is re-eaten in the same pass.
                if (ServerConfig.AutoEatValue && percentRemaining <= this.autoEatPercent.Value)
                {
                    // The eaten food's item is looked up by shared name to find a stack in the
                    // inventory. If there is none, or ConsumeItem fails, nothing changes and the
                    // next pass tries again each second until the food expires.
                    ItemDrop.ItemData liveItem = inventory.GetItem(itemName);
                    if (liveItem is not null && humanoid.ConsumeItem(inventory, liveItem))
                    {
                        // The re-eaten food starts a new period, so its expiry message is allowed
                        // to show again.
                        this.hasShown.Remove(itemName);
                        if (autoEatNotify.Value)
                        {
                            string displayName = Localization.instance.Localize(food.m_item.m_shared.m_name);
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                                displayName + " automatically re-eaten");
                        }

                        // The count is taken after the consume, so it reflects what is left.
                        // Example: with a threshold of 1 and two items, eating one leaves 1, which
                        // triggers the warning.
                        if (lowSupplyNotify.Value && lowSupplyCount.Value > 0
                            && !this.lowSupplyShown.Contains(itemName))
                        {
                            int remainingCount = inventory.CountItems(itemName);
                            if (remainingCount <= lowSupplyCount.Value)
                            {
                                string displayName = Localization.instance.Localize(food.m_item.m_shared.m_name);
                                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                                    $"Low supply: {remainingCount} {displayName} remaining");
                                this.lowSupplyShown.Add(itemName);
                            }
                        }
                    }
                }
            }

            // Names of foods that expired or vanished since their message are dropped, so the sets
            // only hold foods that are still active.
            hasShown.RemoveWhere(_notSeenThisTick);
            lowSupplyShown.RemoveWhere(_notSeenThisTick);
        }

        /// <summary>
        /// Runs every half second and drinks at most one healing mead, trying the strongest first.
        /// It acts only below the health threshold and, optionally, only within the window after an
        /// enemy hit.
        /// </summary>
        private void CheckMeads()
        {
            if (!ServerConfig.ModStatusValue) return;
            if (!ServerConfig.AutoMeadValue) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            float healthPercent = player.GetHealthPercentage() * 100f;
            if (healthPercent >= autoMeadHealthPercent.Value) return;

            // _lastEnemyHitTime starts at float.MinValue, so the elapsed time is huge and this
            // returns until the first enemy hit is recorded.
            if (autoMeadOnlyOnEnemyHit.Value && (Time.time - _lastEnemyHitTime) > autoMeadEnemyHitWindow.Value) return;

            var humanoid = (Humanoid)player;
            Inventory inventory = player.GetInventory();
            // Sorted by total healing, strongest first. With the max-health option, a mead that is
            // too strong is passed over for the next weaker one.
            List<ItemDrop.ItemData> healthMeads = GetHealthMeads(inventory);

            float playerMaxHealth = player.GetMaxHealth();
            SEMan seman = player.GetSEMan();

            foreach (ItemDrop.ItemData mead in healthMeads)
            {
                StatusEffect effect = mead.m_shared.m_consumeStatusEffect;
                // A mead whose effect is already running is skipped, and the loop moves on to
                // meads with a different effect.
                if (effect is not null && seman.HaveStatusEffect(effect.NameHash())) continue;

                if (autoMeadRequireMaxHealth.Value)
                {
                    // Probe the effect's total heal before consuming - once it's in, the
                    // status effect owns its lifetime and we can't undo it cleanly.
                    float totalHeal = ((SE_Stats)mead.m_shared.m_consumeStatusEffect).m_healthOverTime;
                    // Example: with max health 150, a mead healing 175 in total is skipped, while
                    // one healing 125 can be drunk.
                    if (playerMaxHealth < totalHeal) continue;
                }

                if (humanoid.ConsumeItem(inventory, mead))
                {
                    if (autoMeadNotify.Value)
                    {
                        string displayName = Localization.instance.Localize(mead.m_shared.m_name);
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            displayName + " automatically consumed");
                    }
                    // One successful drink ends the pass; the next pass re-checks health first.
                    break;
                }
            }
        }

        /// <summary>
        /// A workbench counts only within 20 m and only if found by its station name. Other
        /// crafting stations do not pause food.
        /// </summary>
        private static bool NearWorkbench(Player player)
        {
            return CraftingStation.FindClosestStationInRange(
                "$piece_workbench", player.transform.position, 20f) != null;
        }

        /// <summary>
        /// True while the player is attached to a ship.
        /// </summary>
        private static bool IsOnBoat(Player player)
        {
            return player.IsAttachedToShip();
        }

        /// <summary>
        /// Returns the game's food rate, or 1 when the field is missing, unreadable or not
        /// positive. Using 1 keeps the minutes division in CheckFoods and the refund in the
        /// UpdateFood postfix finite and non-zero.
        /// </summary>
        private static float GetFoodRate()
        {
            if (!_foodRateResolved)
            {
                _foodRateResolved = true;
                try
                {
                    var f = AccessTools.Field(typeof(Game), "m_foodRate");
                    if (f != null) _foodRateRef = AccessTools.StaticFieldRefAccess<float>(f);
                    if (_foodRateRef == null) _log?.LogInfo("[HungerPangs] Game.m_foodRate not present; food rate treated as 1.0.");
                }
                catch (System.Exception e) { _foodRateRef = null; _log?.LogWarning("[HungerPangs] resolving Game.m_foodRate failed: " + e.Message); }
            }
            if (_foodRateRef == null) return 1f;
            // A read that throws clears the reference, so every later call returns 1 without
            // touching the field again.
            try { float r = _foodRateRef(); return r > 0f ? r : 1f; }
            catch (System.Exception e) { _foodRateRef = null; _log?.LogWarning("[HungerPangs] reading Game.m_foodRate failed: " + e.Message); return 1f; }
        }

        /// <summary>
        /// Current TimeControl day/night multiplier, or 1 when TimeControl is not
        /// installed or its multiplier cannot be read. Reflection is used so that
        /// TimeControl remains a fully optional dependency.
        /// </summary>
        private static float GetTimeControlMultiplier()
        {
            if (!_tcResolved)
            {
                _tcResolved = true;
                try
                {
                    // BepInEx's loaded-plugin table is keyed by GUID, so this tells whether
                    // TimeControl is present without referencing its assembly.
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(TimeControlGuid))
                    {
                        // "EffectiveMultiplier" returns the server-pushed value while one is active,
                        // falling back to the local OffsetMinutes-derived value otherwise - so food
                        // scales against whatever day length the player is actually experiencing.
                        var cfgType = AccessTools.TypeByName("TimeControl.TimeControlConfig");
                        if (cfgType != null)
                            _tcEffectiveMultiplierGetter = AccessTools.PropertyGetter(cfgType, "EffectiveMultiplier");
                        _log?.LogInfo(_tcEffectiveMultiplierGetter != null
                            ? "[HungerPangs] TimeControl detected; food duration will scale with its multiplier."
                            : "[HungerPangs] TimeControl detected but EffectiveMultiplier could not be resolved; food scaling disabled.");
                    }
                }
                catch (System.Exception e) { _tcEffectiveMultiplierGetter = null; _log?.LogWarning("[HungerPangs] TimeControl detection failed: " + e.Message); }
            }

            if (_tcEffectiveMultiplierGetter == null) return 1f;
            // Invoked as a static getter. Unlike the food rate, a failed read keeps the getter, so
            // later calls read it again and return 1 on each failure.
            try { return (float)_tcEffectiveMultiplierGetter.Invoke(null, null); }
            catch (System.Exception e) { _log?.LogWarning("[HungerPangs] reading TimeControl multiplier failed: " + e.Message); return 1f; }
        }

        /// <summary>
        /// Scans once for nearby non-player characters that are threatening the player and can deal
        /// poison or fire damage, then drinks a matching resist mead for each type found. Each type
        /// has its own range, and the scan covers the larger of the two.
        /// </summary>
        private void CheckProximityResistMeads()
        {
            bool poisonMeadActive = ServerConfig.ModStatusValue && ServerConfig.AutoPoisonMeadValue;
            bool fireMeadActive   = ServerConfig.ModStatusValue && ServerConfig.AutoFireMeadValue;
            if (!poisonMeadActive && !fireMeadActive) return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            // Example: with poison at 4 m and fire at 15 m, the scan covers 15 m. An enemy at 10 m
            // (distSq 100) falls inside fire's 225 but outside poison's 16, so it counts only for
            // fire.
            float scanRange = 0f;
            if (poisonMeadActive) scanRange = Mathf.Max(scanRange, autoPoisonMeadRange.Value);
            if (fireMeadActive)   scanRange = Mathf.Max(scanRange, autoFireMeadRange.Value);

            bool hasPoisonEnemy = false;
            bool hasFireEnemy   = false;

            // The shared buffer is cleared and refilled instead of allocating a new list every
            // half second.
            _nearbyCharacterBuffer.Clear();
            Character.GetCharactersInRange(localPlayer.transform.position, scanRange, _nearbyCharacterBuffer);

            float poisonThresholdSq = autoPoisonMeadRange.Value * autoPoisonMeadRange.Value;
            float fireThresholdSq   = autoFireMeadRange.Value * autoFireMeadRange.Value;

            foreach (Character character in _nearbyCharacterBuffer)
            {
                if (character == null) continue;
                if (character.IsPlayer()) continue;
                if (character.IsDead()) continue;

                float distSq = (character.transform.position - localPlayer.transform.position).sqrMagnitude;

                // The threat test runs before the prefab lookup, so only characters that are close
                // or targeting the player are ever probed and cached.
                if (!IsThreateningPlayer(character, localPlayer, distSq)) continue;

                string prefabName = GetPrefabName(character);
                EnsureCached(prefabName, character);

                if (poisonMeadActive && !hasPoisonEnemy && distSq <= poisonThresholdSq && _poisonEnemyPrefabs.Contains(prefabName))
                    hasPoisonEnemy = true;

                if (fireMeadActive && !hasFireEnemy && distSq <= fireThresholdSq && _fireEnemyPrefabs.Contains(prefabName))
                    hasFireEnemy = true;

                // Once both types are found, further characters cannot change the result.
                if (hasPoisonEnemy && hasFireEnemy) break;
            }

            // Each damage type is handled by its own call, so both meads can be drunk in the same
            // pass.
            if (hasPoisonEnemy)
                ConsumeResistMead(localPlayer, autoPoisonMeadNotify, HitData.DamageType.Poison);

            if (hasFireEnemy)
                ConsumeResistMead(localPlayer, autoFireMeadNotify, HitData.DamageType.Fire);
        }

        /// <summary>
        /// Anything within 3 m counts as a threat whatever its AI state. Further out, a character
        /// counts only if its MonsterAI is currently targeting the local player.
        /// </summary>
        private static bool IsThreateningPlayer(Character c, Player localPlayer, float distSq)
        {
            if (distSq <= MeleeRangeSq) return true;
            var ai = c.GetComponent<MonsterAI>();
            return ai != null && ai.GetTargetCreature() == localPlayer;
        }

        private static string GetPrefabName(Character c)
        {
            // Spawned copies carry a "(Clone)" suffix. Removing it gives every instance of a
            // prefab the same cache key.
            return c.gameObject.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Probes one character per prefab name for poison or fire damage in its carried items and
        /// current weapon, then records the result in the static sets. The sets are never cleared,
        /// so the first instance seen decides for every later instance with that name for the rest
        /// of the session.
        /// </summary>
        private static void EnsureCached(string prefab, Character c)
        {
            if (_checkedPrefabs.Contains(prefab)) return;

            // Characters that are not Humanoid have no inventory to probe. They are marked checked
            // with no damage type, so they never trigger a mead.
            if (c is not Humanoid humanoid)
            {
                _checkedPrefabs.Add(prefab);
                return;
            }

            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_damages.m_poison > 0f)
                    _poisonEnemyPrefabs.Add(prefab);
                if (item.m_shared.m_damages.m_fire > 0f)
                    _fireEnemyPrefabs.Add(prefab);
            }

            // The current weapon is checked as well and adds to the same sets as the inventory
            // items.
            ItemDrop.ItemData current = humanoid.GetCurrentWeapon();
            if (current is not null)
            {
                if (current.m_shared.m_damages.m_poison > 0f)
                    _poisonEnemyPrefabs.Add(prefab);
                if (current.m_shared.m_damages.m_fire > 0f)
                    _fireEnemyPrefabs.Add(prefab);
            }

            _checkedPrefabs.Add(prefab);
        }

        /// <summary>
        /// Tries the resist meads for one damage type in inventory order and drinks the first that
        /// succeeds. If any of them already has its effect running, it returns at once, so a second
        /// resist mead is never stacked on an active one.
        /// </summary>
        private void ConsumeResistMead(Player localPlayer, ConfigEntry<bool> notify, HitData.DamageType type)
        {
            var humanoid = (Humanoid)localPlayer;
            Inventory inventory = localPlayer.GetInventory();
            SEMan seman = localPlayer.GetSEMan();

            foreach (ItemDrop.ItemData mead in GetResistMeads(inventory, type))
            {
                StatusEffect effect = mead.m_shared.m_consumeStatusEffect;
                if (effect is not null && seman.HaveStatusEffect(effect.NameHash())) return;

                if (humanoid.ConsumeItem(inventory, mead))
                {
                    if (notify.Value)
                    {
                        string displayName = Localization.instance.Localize(mead.m_shared.m_name);
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            displayName + " automatically consumed");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Drinks a frost resist mead when the player is already Freezing, or when enough frost
        /// hits landed within the rolling window. Hit times come from the RPC_Damage prefix.
        /// </summary>
        private void CheckFrostResistMeads()
        {
            if (!ServerConfig.ModStatusValue) return;
            if (!ServerConfig.AutoFrostMeadValue) return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            // Evict hits outside the rolling window.
            float cutoff = Time.time - autoFrostMeadTickWindow.Value;
            // Example: with a 10 s window and a count of 3, hits at 1, 4 and 8 trigger at time 9.
            // At time 12 the cutoff is 2, so the hit at 1 is dropped and only 2 remain.
            while (_frostHitTimes.Count > 0 && _frostHitTimes.Peek() < cutoff)
                _frostHitTimes.Dequeue();

            SEMan seman = localPlayer.GetSEMan();
            // This lets the check fire on an already active freeze even when too few hits were
            // recorded.
            bool alreadyFrozen   = seman.HaveStatusEffect("Freezing".GetStableHashCode());
            bool hitRateExceeded = _frostHitTimes.Count >= autoFrostMeadTickCount.Value;

            if (!alreadyFrozen && !hitRateExceeded) return;

            var humanoid = (Humanoid)localPlayer;
            Inventory inventory = localPlayer.GetInventory();

            foreach (ItemDrop.ItemData mead in GetResistMeads(inventory, HitData.DamageType.Frost))
            {
                StatusEffect effect = mead.m_shared.m_consumeStatusEffect;
                if (effect is not null && seman.HaveStatusEffect(effect.NameHash()))
                {
                    // Clearing here stops the old hits from triggering again as soon as the
                    // running effect ends.
                    _frostHitTimes.Clear();
                    return;
                }

                if (humanoid.ConsumeItem(inventory, mead))
                {
                    // Emptying the queue means a fresh set of hits is needed before the next
                    // drink.
                    _frostHitTimes.Clear();
                    if (autoFrostMeadNotify.Value)
                    {
                        string displayName = Localization.instance.Localize(mead.m_shared.m_name);
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            displayName + " automatically consumed");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Collects consumables whose stats effect carries a modifier other than Normal for the
        /// given damage type. Results keep inventory order, and an item is added once even if
        /// several modifiers match.
        /// </summary>
        private static List<ItemDrop.ItemData> GetResistMeads(Inventory inventory, HitData.DamageType type)
        {
            var result = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (item.m_shared.m_consumeStatusEffect is not SE_Stats se) continue;
                foreach (HitData.DamageModPair mod in se.m_mods)
                {
                    if (mod.m_type == type && mod.m_modifier != HitData.DamageModifier.Normal)
                    {
                        result.Add(item);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects consumables whose stats effect heals over time, sorted by total healing from
        /// highest to lowest. Every item kept has an SE_Stats effect, which is why the casts in the
        /// sort and in CheckMeads hold.
        /// </summary>
        private static List<ItemDrop.ItemData> GetHealthMeads(Inventory inventory)
        {
            var meads = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (item.m_shared.m_consumeStatusEffect is not SE_Stats stats) continue;
                if (stats.m_healthOverTime <= 0f) continue;
                meads.Add(item);
            }

            meads.Sort((a, b) =>
            {
                float ha = ((SE_Stats)a.m_shared.m_consumeStatusEffect).m_healthOverTime;
                float hb = ((SE_Stats)b.m_shared.m_consumeStatusEffect).m_healthOverTime;
                return hb.CompareTo(ha); // descending
            });

            return meads;
        }

        /// <summary>
        /// The patch targets the UpdateFood overload taking a float and a bool. It affects only the
        /// local player and only while a pause flag cached by CheckFoods is set.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateFood", new System.Type[] { typeof(float), typeof(bool) })]
        private static class Player_UpdateFood_Patch
        {
            // Runs after the original UpdateFood and adds back the frame's elapsed
            // food time while a pause condition is active.
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (!_nearWorkbench && !_onBoat) return;
                    // Local player only.
                    if (__instance != Player.m_localPlayer) return;

                    // The refund is Time.deltaTime scaled by the food rate and is added to every
                    // active food's timer.
                    float amount = Time.deltaTime * GetFoodRate();
                    foreach (Player.Food f in __instance.GetFoods())
                    {
                        if (f?.m_item == null) continue;
                        f.m_time += amount;
                    }
                }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] UpdateFood postfix failed: {e}"); }
            }
        }

        /// <summary>
        /// Matches the GetTotalFoodValue overload with three out float parameters; the ArgumentType
        /// array marks them as out.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue", new System.Type[] { typeof(float), typeof(float), typeof(float) },
            new ArgumentType[] { ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
        private static class Player_GetTotalFoodValue_Patch
        {
            // Restores each eaten food's health / stamina / eitr to the item's full
            // values before the original sums them up.
            private static void Prefix(Player __instance)
            {
                try
                {
                    if (!ServerConfig.ModStatusValue) return;
                    if (s_noFoodDegradation == null || !s_noFoodDegradation.Value) return;
                    // Only the local player's foods are touched.
                    if (__instance != Player.m_localPlayer) return;

                    var foods = __instance.GetFoods();
                    for (int i = 0; i < foods.Count; i++)
                    {
                        var food = foods[i];
                        var shared = food?.m_item?.m_shared;
                        if (shared == null) continue;
                        // The stored food entries are overwritten, not copies, so every caller
                        // that reads these fields sees the full values. This happens on each call
                        // while the setting is on.
                        food.m_health  = shared.m_food;
                        food.m_stamina = shared.m_foodStamina;
                        food.m_eitr    = shared.m_foodEitr;
                    }
                }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] GetTotalFoodValue prefix failed: {e}"); }
            }
        }

        /// <summary>
        /// Keeps the local player's food through death when both the mod and the keep-food setting
        /// are on. Prefix and Postfix share the snapshot through Harmony's __state.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath", new System.Type[] { })]
        private static class Player_OnDeath_Patch
        {
            // Prefix snapshots the food list before the original runs; Postfix
            // restores it afterwards.
            private static void Prefix(Player __instance, out List<Player.Food> __state)
            {
                // State starts as null so the Postfix does nothing whenever the Prefix bails out
                // or throws.
                __state = null;
                try
                {
                    if (!ServerConfig.ModStatusValue) return;
                    if (!ServerConfig.KeepFoodOnDeathValue) return;
                    // Only the local player's food is preserved.
                    if (__instance != Player.m_localPlayer) return;
                    var foods = __instance.GetFoods();
                    // The snapshot is a new list holding the same entries. An empty food list
                    // leaves the state null.
                    if (foods != null && foods.Count > 0)
                        __state = new List<Player.Food>(foods);
                }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] OnDeath prefix failed: {e}"); }
            }

            private static void Postfix(Player __instance, List<Player.Food> __state)
            {
                try
                {
                    if (__state == null || __state.Count == 0) return;
                    var foods = __instance.GetFoods();
                    if (foods == null) return;
                    // The list is emptied and refilled in place, so the player keeps the same list
                    // object with the snapshot's entries, order and timers.
                    foods.Clear();
                    foods.AddRange(__state);
                }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] OnDeath postfix failed: {e}"); }
            }
        }

        /// <summary>
        /// After a successful eat by the local player, the matching food's timer is rescaled by
        /// TimeControl's multiplier when scaling is enabled.
        /// </summary>
        [HarmonyPatch(typeof(Player), "EatFood", new System.Type[] { typeof(ItemDrop.ItemData) })]
        private static class Player_EatFood_Patch
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    if (!__result || item?.m_shared == null) return;
                    if (!ServerConfig.ModStatusValue) return;
                    if (s_scaleWithTimeControl == null || !s_scaleWithTimeControl.Value) return;
                    // Only the local player's food timers are rescaled.
                    if (__instance != Player.m_localPlayer) return;

                    float mult = GetTimeControlMultiplier();
                    // Non-positive multipliers are ignored, and so is anything within 0.001 of 1,
                    // since no rescale is needed there.
                    if (mult <= 0f || Mathf.Abs(mult - 1f) <= 0.001f) return;

                    var foods = __instance.GetFoods();
                    string name = item.m_shared.m_name;
                    for (int i = 0; i < foods.Count; i++)
                    {
                        var f = foods[i];
                        if (f?.m_item?.m_shared != null && f.m_item.m_shared.m_name == name)
                        {
                            // The timer is set from the full burn time rather than multiplied in
                            // place. Example: an 1800 s food at 4x becomes 7200 s. Only the first
                            // entry with the eaten item's name is changed.
                            f.m_time = f.m_item.m_shared.m_foodBurnTime * mult;
                            break;
                        }
                    }
                }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] EatFood postfix failed: {e}"); }
            }
        }

        /// <summary>
        /// Records damage landing on the local player: a time stamp for any non-player attacker,
        /// and a queued time for each hit carrying frost damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage", new System.Type[] { typeof(long), typeof(HitData) })]
        private static class Character_RPC_Damage_Patch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance != Player.m_localPlayer) return;

                    Character attacker = hit.GetAttacker();
                    // Hits with no attacker or a player attacker do not open the health-mead
                    // window.
                    if (attacker != null && !attacker.IsPlayer())
                        _lastEnemyHitTime = Time.time;

                    // Frost is recorded whatever the source, so hits with no attacker count toward
                    // the frost trigger too.
                    if (hit.m_damage.m_frost > 0f)
                        _frostHitTimes.Enqueue(Time.time);
                }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] RPC_Damage prefix failed: {e}"); }
            }
        }

        /// <summary>
        /// Runs CheckFoods every second for the plugin's lifetime. The catch keeps one failing pass
        /// from ending the loop. The yield sits outside the try because C# does not allow yield
        /// return inside a try that has a catch.
        /// </summary>
        private IEnumerator FoodCheckLoop()
        {
            while (true)
            {
                try { CheckFoods(); }
                catch (System.Exception e) { _log?.LogError($"[HungerPangs] CheckFoods failed: {e}"); }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// The three mead checks share one try block, so an exception in one skips the checks after
        /// it for that pass only.
        /// </summary>
        private IEnumerator MeadCheckLoop()
        {
            while (true)
            {
                try
                {
                    CheckMeads();
                    CheckProximityResistMeads();
                    CheckFrostResistMeads();
                }
                catch (System.Exception e)
                {
                    _log?.LogError($"[HungerPangs] MeadCheckLoop failed: {e}");
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Time.time of the last non-player hit on the local player. float.MinValue means no hit
        /// has happened yet.
        /// </summary>
        private static float _lastEnemyHitTime = float.MinValue;
        private static readonly List<Character> _nearbyCharacterBuffer = new List<Character>();
        /// <summary>
        /// Times are enqueued in rising order, so the front is always the oldest. This is what lets
        /// CheckFrostResistMeads evict from the front only.
        /// </summary>
        private static readonly Queue<float> _frostHitTimes = new Queue<float>();
        /// <summary>
        /// Prefab names known to carry poison damage. It is filled by EnsureCached and never
        /// cleared.
        /// </summary>
        private static readonly HashSet<string> _poisonEnemyPrefabs = new HashSet<string>();
        private static readonly HashSet<string> _fireEnemyPrefabs   = new HashSet<string>();
        /// <summary>
        /// Every prefab name already probed, whatever the result, so each is probed once.
        /// </summary>
        private static readonly HashSet<string> _checkedPrefabs     = new HashSet<string>();
        /// <summary>
        /// Set once in Awake and used by CheckFoods to prune names that were not seen this pass.
        /// </summary>
        private System.Predicate<string> _notSeenThisTick;

        /// <summary>
        /// Within this distance a character counts as threatening even without targeting the
        /// player. The squared form below is compared with sqrMagnitude, which avoids a square
        /// root: 3 m gives 9.
        /// </summary>
        private const float MeleeRange   = 3f;
        private const float MeleeRangeSq = MeleeRange * MeleeRange;
    }
}
