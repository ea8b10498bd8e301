/*
 * Loads the plugin once through the chainloader and gives each test a base class that resets what
 * it touched. PluginFixture deletes any saved config, creates the HUD and localization objects,
 * then loads the plugin while capturing console output into LoadLog. PluginTest clears the HUD's
 * shown messages when it is constructed and records each setting change and spawned object.
 * Dispose shuts down ZNet, destroys the objects, clears the local player and replays the undo
 * list. Parallel runs are disabled because these tests share static state such as
 * Player.m_localPlayer, MessageHud.instance and the plugin's config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JalvaLix.HungerPangs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaLix.HungerPangs.Tests
{
    /// <summary>
    /// Loads the plugin once per test process, as the game does: through the chainloader, with the
    /// HUD and localization that the host creates first.
    /// </summary>
    public sealed class PluginFixture
    {
        public const string CfgPath = "BepInEx/config/jalvalix.hungerpangs.cfg";
        public HungerPangs Plugin { get; private set; }
        public readonly string LoadLog;

        public PluginFixture()
        {
            // Removing the file means the plugin binds its entries from defaults rather than from
            // values saved by an earlier run.
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            // Both results are discarded, so the constructors are used only for their side
            // effects; PluginTest later reads MessageHud.instance.
            new MessageHud();
            new Localization();
            LoadLog = Capture(() => Plugin = (HungerPangs)Chainloader.LoadPlugin(typeof(HungerPangs)));
        }

        /// <summary>
        /// Console.Out is restored in the finally block even if the action throws, but then the
        /// exception propagates and no log is returned.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

    /// <summary>
    /// Each test gets its own world: what it creates is destroyed, and the settings it changes are
    /// set back, when it ends.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly PluginFixture Fixture;
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<GameObject> _objects = new List<GameObject>();

        protected PluginTest(PluginFixture fixture)
        {
            Fixture = fixture;
            MessageHud.instance.m_shown.Clear();
        }

        protected List<string> Hud => MessageHud.instance.m_shown;

        /// <summary>
        /// BepInEx's Bind returns the entry the plugin already bound under the same section and
        /// key, so default(T) and the empty description only matter if no such entry exists.
        /// </summary>
        protected ConfigEntry<T> Entry<T>(string section, string key) => Fixture.Plugin.Config.Bind(section, key, default(T), "");

        /// <summary>
        /// The old value is captured before the change. Dispose replays the undo list backwards, so
        /// setting one key twice still restores the first original: true, then Set false, then Set
        /// true restores false and then true.
        /// </summary>
        protected void Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry = Entry<T>(section, key);
            T old = entry.Value;
            _undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>
        /// The object sits on the x axis, so for a non-negative distance its distance from the
        /// origin equals the argument.
        /// </summary>
        protected T Spawn<T>(string name, float distance = 0f) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(distance, 0f, 0f);
            _objects.Add(go);
            return go.AddComponent<T>();
        }

        protected Player LocalPlayer()
        {
            Player player = Spawn<Player>("Player");
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>
        /// Every item is a consumable with fixed food values of 20, 10 and 5. Only the name, stack,
        /// burn time and status effect vary.
        /// </summary>
        protected static ItemDrop.ItemData Item(string name, int stack = 1, float burnTime = 0f, StatusEffect effect = null) => new ItemDrop.ItemData
        {
            m_stack = stack,
            m_shared =
            {
                m_name = name, m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_food = 20f, m_foodStamina = 10f,
                m_foodEitr = 5f, m_foodBurnTime = burnTime, m_consumeStatusEffect = effect,
            },
        };

        // Game seconds of frames, fast.
        protected static void Step(float seconds)
        {
            // The count is rounded. Step(1) runs 10 frames of 0.1 s, while Step(0.04) rounds to 0
            // and runs none.
            for (int i = 0; i < Math.Round(seconds / 0.1f); i++) Engine.Step(0.1f);
        }

        // Frames and the bare peers' calls, until the condition holds or five seconds pass.
        protected static bool Until(Func<bool> condition, params ZRpc[] bare) => Pump(5, condition, bare);

        // Long enough for anything still on its way to arrive.
        protected static void Settle(params ZRpc[] bare) => Pump(0.3, () => false, bare);

        /// <summary>
        /// The deadline is wall-clock time. Each pass advances the engine 0.02 game seconds,
        /// updates the bare peers' ZRpc objects (Pump updates them by hand), checks the condition
        /// and sleeps 2 ms. It returns false on timeout, and Settle's always-false condition makes
        /// it run the full 0.3 s.
        /// </summary>
        private static bool Pump(double seconds, Func<bool> condition, ZRpc[] bare)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(2))
            {
                Engine.Step(0.02f);
                foreach (ZRpc rpc in bare) rpc.Update();
                if (condition()) return true;
            }
            return false;
        }

        /// <summary>
        /// Settings are restored last, so each entry ends at the value it held before the test's
        /// first Set, after ZNet has shut down.
        /// </summary>
        public virtual void Dispose()
        {
            ZNet.instance?.Shutdown();
            foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
            Player.m_localPlayer = null;
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        }
    }
}
