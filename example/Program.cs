/*
 * The host's part, on the stand-ins: loads the plugin as BepInEx does and runs the game's frames.
 *   (no mode) [--timecontrol N]  a local world: the player with two foods, meads and a short game
 *                                played fast, each HUD line printed; N loads TimeControl at N x.
 *   server PORT                  a dedicated server on this machine's loopback.
 *   client HOST PORT ID          a client that joins it as ID, then leaves.
 * Each role plays its own game install, so server and client run in folders of their own (server/,
 * client-ID/) under the current one, each with its BepInEx/config; the world runs in this one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JalvaLix.HungerPangs;
using UnityEngine;

/// <summary>
/// Drives the plugin from a command-line host in one of three roles chosen by Main. The world role
/// loads the plugin and gives the player foods and meads. It then steps the engine for 10200 frames
/// of 0.1 s, running the script entry for each whole second and printing foods and health every 60
/// s. Server and client each move into a folder of their own before loading the plugin, so its
/// ConfigFile reads and writes a separate BepInEx/config there. The client connects, prints the
/// bound settings and whether they are read-only, stays about two seconds, shuts down and prints
/// them again.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Game seconds per world frame; ten frames make the whole second on which the world loop
    /// checks its script.
    /// </summary>
    private const float Frame = 0.1f;

    /// <summary>
    /// The nine bool settings the client reports, as (section, key) pairs; each key opens with a
    /// two-digit number and ". ", which Settings cuts off with Substring(4).
    /// </summary>
    private static readonly (string section, string key)[] Lockable =
    {
        ("General", "01. Mod Status"), ("General", "02. Auto-Eat"), ("General", "09. Pause Near Workbench"),
        ("General", "10. Pause On Boat"), ("General", "11. Keep Food On Death"), ("Health Mead", "01. Auto Health Mead"),
        ("Poison Resist Mead", "01. Auto Poison Mead"), ("Fire Resist Mead", "01. Auto Fire Mead"),
        ("Frost Resist Mead", "01. Auto Frost Mead"),
    };

    private static int Main(string[] args)
    {
        // A port that is not a whole number makes int.Parse throw before any role starts.
        if (args.Length == 2 && args[0] == "server") return Server(int.Parse(args[1]));
        if (args.Length == 4 && args[0] == "client") return Client(args[1], int.Parse(args[2]), args[3]);
        if (args.Length == 2 && args[0] == "--timecontrol")
        {
            // Parsed with the invariant culture, so "2.5" means two and a half whatever the
            // machine's locale.
            TimeControl.TimeControlConfig.EffectiveMultiplier = float.Parse(args[1], CultureInfo.InvariantCulture);
            // The flag only adds this load; control then falls through to World below, as with no
            // arguments.
            Chainloader.LoadPlugin(typeof(TimeControl.TimeControlPlugin));
        }
        else if (args.Length != 0)
        {
            // Any other argument shape prints the usage and exits with code 2 without running a
            // role.
            Console.Error.WriteLine("usage: [--timecontrol N] | server PORT | client HOST PORT ID");
            return 2;
        }
        World();
        return 0;
    }

    // ---------------------------------------------------------------- the local world

    private static void World()
    {
        // Both constructors set their class's static instance, so the HUD and localization exist
        // before LoadPlugin runs the plugin's Awake.
        new MessageHud();
        new Localization();
        Chainloader.LoadPlugin(typeof(HungerPangs));

        var player = new GameObject("Player").AddComponent<Player>();
        // Enemy reads this field to aim a MonsterAI at the player, so it is set before any enemy
        // is made.
        Player.m_localPlayer = player;
        Inventory inv = player.GetInventory();
        // Each food gives half its health as stamina: meat 30 hp and 15 stamina for 900 s, honey 8
        // hp and 4 stamina for 600 s, three of each.
        ItemDrop.ItemData meat = Food("Cooked meat", 30f, 900f, 3), honey = Food("Honey", 8f, 600f, 3);
        inv.AddItem(meat);
        inv.AddItem(honey);
        inv.AddItem(Mead("Minor healing mead", new SE_Stats { m_name = "Healing", m_healthOverTime = 50f, m_ttl = 2f }));
        inv.AddItem(Mead("Medium healing mead", new SE_Stats { m_name = "Healing II", m_healthOverTime = 75f, m_ttl = 2f }));
        inv.AddItem(Mead("Poison resist mead", Resist("Poison resist", HitData.DamageType.Poison)));
        inv.AddItem(Mead("Fire resist mead", Resist("Fire resist", HitData.DamageType.Fire)));
        inv.AddItem(Mead("Frost resist mead", Resist("Frost resist", HitData.DamageType.Frost)));
        var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        bench.transform.position = new Vector3(40f, 0f, 0f);

        // ConsumeItem takes one from a stack only when EatFood succeeds, so the counts printed
        // next are 2 and 2.
        player.ConsumeItem(inv, meat);
        player.ConsumeItem(inv, honey);
        Say($"the player eats {meat.m_shared.m_name} and {honey.m_shared.m_name}; {inv.CountItems("Cooked meat")} and " +
            $"{inv.CountItems("Honey")} left; a workbench stands 40 m off");
        // 0.33 × 600 = 198 s left, under half the burn time (300 s), so CanEatAgain lets honey be
        // eaten again from here on.
        player.GetFoods().Find(f => f.m_item == honey).m_time = 0.33f * honey.m_shared.m_foodBurnTime;
        Say("the Honey eaten earlier is near its expiry");

        // Holds the current enemy so that a later script step can destroy it with Gone before
        // making the next one.
        Character enemy = null;
        // Keys are whole game seconds; at 400 s the fall's damage is health minus a fifth of max
        // health, which leaves the player at 20% of max health.
        var script = new Dictionary<int, Action>
        {
            [60] = () => { player.transform.position = new Vector3(35f, 0f, 0f); Say("the player walks up to the workbench"); },
            [120] = () => { player.transform.position = new Vector3(0f, 0f, 0f); player.m_attachedToShip = true; Say("the player leaves it and boards a ship"); },
            [180] = () => { player.m_attachedToShip = false; Say("the player goes ashore"); },
            [400] = () => Hurt(player, null, player.m_health - 0.2f * player.GetMaxHealth(), 0f, "a fall"),
            [405] = () => Hurt(player, enemy = Enemy("Greydwarf", 20f, null, false), 2f, 0f, "a Greydwarf's hit"),
            [420] = () => { Gone(enemy); enemy = Enemy("Blob", 2f, new HitData.DamageTypes { m_poison = 10f }, false); Say("a poisonous Blob creeps up 2 m away"); },
            [440] = () => { Gone(enemy); enemy = Enemy("Surtling", 10f, new HitData.DamageTypes { m_fire = 10f }, true); Say("a Surtling 10 m away turns on the player"); },
            [460] = () => { Gone(enemy); Hurt(player, null, 0f, 1f, "frost"); },
            [462] = () => Hurt(player, null, 0f, 1f, "frost"),
            [464] = () => Hurt(player, null, 0f, 1f, "frost"),
            [1000] = () =>
            {
                // 1000 blunt damage takes health to 0 and Player.OnDeath clears every food, so the
                // next line reports no food.
                Hurt(player, Enemy("Troll", 3f, null, false), 1000f, 0f, "a Troll's blow");
                Say("after death the player has " + Foods(player) + "; the player respawns");
                // Health is set back to the maximum by hand to stand for the respawn.
                player.m_health = player.GetMaxHealth();
            },
        };

        // 10200 frames of 0.1 s make 1020 s, past the last event at 1000 s and up to a final
        // status line at 1020 s.
        for (int frame = 1; frame <= 10200; frame++)
        {
            Engine.Step(Frame);
            // Nine of ten frames only step the engine; the script and the status print run on
            // whole seconds alone.
            if (frame % 10 != 0) continue;
            int second = frame / 10;
            if (script.TryGetValue(second, out Action step)) step();
            // Every 60th second, e.g. seconds 60, 120 and 180, prints the foods with their time
            // left and the health.
            if (second % 60 == 0)
                Say($"{Foods(player)}; health {player.m_health:0}/{player.GetMaxHealth():0}");
        }
    }

    private static ItemDrop.ItemData Food(string name, float health, float burnTime, int stack) => new ItemDrop.ItemData
    {
        m_stack = stack,
        m_shared = { m_name = name, m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_food = health, m_foodStamina = health / 2f, m_foodBurnTime = burnTime },
    };

    /// <summary>
    /// With no burn time a mead is not food: ConsumeItem gives its status effect instead and takes
    /// one of the two from the stack.
    /// </summary>
    private static ItemDrop.ItemData Mead(string name, StatusEffect effect) => new ItemDrop.ItemData
    {
        m_stack = 2,
        m_shared = { m_name = name, m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_consumeStatusEffect = effect },
    };

    /// <summary>
    /// A 300 s effect whose one mod marks the given damage type Resistant.
    /// </summary>
    private static SE_Stats Resist(string name, HitData.DamageType type) => new SE_Stats
    {
        m_name = name,
        m_ttl = 300f,
        m_mods = { new HitData.DamageModPair { m_type = type, m_modifier = HitData.DamageModifier.Resistant } },
    };

    /// <summary>
    /// Places the enemy on the x axis at the given distance, so with the player at the origin that
    /// is its range to the player; a weapon is given only when damage types are passed, and
    /// targetsPlayer adds a MonsterAI aimed at Player.m_localPlayer.
    /// </summary>
    private static Humanoid Enemy(string prefab, float distance, HitData.DamageTypes? weapon, bool targetsPlayer)
    {
        var go = new GameObject(prefab + "(Clone)");
        go.transform.position = new Vector3(distance, 0f, 0f);
        var enemy = go.AddComponent<Humanoid>();
        if (weapon != null) enemy.m_currentWeapon = new ItemDrop.ItemData { m_shared = { m_name = prefab + " attack", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_damages = weapon.Value } };
        if (targetsPlayer) go.AddComponent<MonsterAI>().m_targetCreature = Player.m_localPlayer;
        return enemy;
    }

    private static void Gone(Character c) => UnityEngine.Object.Destroy(c.gameObject);

    /// <summary>
    /// The damage goes in as blunt and the frost as frost, with 0 as sender; RPC_Damage ignores
    /// hits on a dead player and stops health at 0.
    /// </summary>
    private static void Hurt(Player player, Character attacker, float damage, float frost, string what)
    {
        player.RPC_Damage(0L, new HitData { m_attacker = attacker, m_damage = { m_blunt = damage, m_frost = frost } });
        Say($"{what} hurts the player: health {player.m_health:0}/{player.GetMaxHealth():0}");
    }

    /// <summary>
    /// Each food shows its seconds left and its current, weakened health, e.g. "Honey 198s (3 hp)",
    /// since UpdateFood scales 8 hp by 198/600.
    /// </summary>
    private static string Foods(Player player) => player.GetFoods().Count == 0 ? "no food"
        : string.Join(", ", player.GetFoods().Select(f => $"{f.m_item.m_shared.m_name} {f.m_time:0}s ({f.m_health:0} hp)"));

    /// <summary>
    /// Prefixes the game time in whole seconds, right-aligned in five places.
    /// </summary>
    private static void Say(string text) => Console.WriteLine($"[world {Time.time,5:0}s] {text}");

    // ---------------------------------------------------------------- server and client

    private static int Server(int port)
    {
        // Entering the folder first puts the plugin's BepInEx/config and the admin list path under
        // server/; the loop after the message never exits, so Server never returns.
        Enter("server");
        Chainloader.LoadPlugin(typeof(HungerPangs));
        var znet = new GameObject("ZNet").AddComponent<ZNet>();
        znet.StartServer(port);
        Console.WriteLine($"[server] listening on port {znet.GetPort()}; admins are read from {Path.GetFullPath("adminlist.txt")}");
        while (true) Run(1f);
    }

    private static int Client(string host, int port, string id)
    {
        Enter("client-" + id);
        // The plugin binds its own settings here, read from the config file under client-ID/.
        var plugin = Chainloader.LoadPlugin(typeof(HungerPangs));
        Console.WriteLine("[client] own settings: " + Settings(plugin.Config));
        var znet = new GameObject("ZNet").AddComponent<ZNet>();
        znet.Connect(host, port, id);
        // Polls at most 30 times, about 0.1 s each, so about 3 s, stopping early once the status
        // passes Connected.
        for (int i = 0; i < 30 && ZNet.GetConnectionStatus() <= ZNet.ConnectionStatus.Connected; i++) Run(0.1f);

        // Any other status counts as a failed join: the network shuts down, FejdStartup shows its
        // connect error and the client exits with 1.
        if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
        {
            znet.Shutdown();
            var startup = new FejdStartup();
            startup.ShowConnectError();
            Console.WriteLine("[client] connect error: " + startup.m_connectionFailedError.text);
            return 1;
        }
        Console.WriteLine("[client] connected as " + id + "; settings now: " + Settings(plugin.Config));
        Console.WriteLine($"[client] admin: {AdminSync.IsAdmin}; the nine server settings read-only: {ReadOnly(plugin.Config)}");
        // Stays connected about two seconds before leaving, so the settings are printed once more
        // after shutdown.
        Run(2f);
        znet.Shutdown();
        Console.WriteLine("[client] left the server; settings now: " + Settings(plugin.Config));
        Console.WriteLine($"[client] the nine server settings read-only: {ReadOnly(plugin.Config)}");
        return 0;
    }

    /// <summary>
    /// Relative paths, including the plugin's BepInEx/config, then resolve inside this folder;
    /// CreateDirectory does nothing if the folder exists.
    /// </summary>
    private static void Enter(string folder)
    {
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
    }

    // Real-time frames, as a networked game runs.
    private static void Run(float seconds)
    {
        // seconds / 0.05 steps of 0.05 s, each followed by a 50 ms sleep, so game time keeps pace
        // with the clock: Run(2f) makes about 40 steps.
        for (int i = 0; i < seconds / 0.05f; i++)
        {
            Engine.Step(0.05f);
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Bind hands back the entry the plugin bound first for the same section and key, so this reads
    /// the plugin's live settings; a key the plugin never bound would be bound here as false and
    /// written to its file.
    /// </summary>
    private static IEnumerable<ConfigEntry<bool>> Entries(ConfigFile config)
        => Lockable.Select(s => config.Bind(s.section, s.key, false, ""));

    /// <summary>
    /// Key "02. Auto-Eat" prints as "Auto-Eat=true".
    /// </summary>
    private static string Settings(ConfigFile config)
        => string.Join(", ", Entries(config).Select(e => $"{e.Key.Substring(4)}={e.Value}"));

    /// <summary>
    /// An entry passes only if every ConfigurationManagerAttributes tag it carries has ReadOnly
    /// equal to true; an entry with no such tag passes as well.
    /// </summary>
    private static bool ReadOnly(ConfigFile config)
        => Entries(config).All(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().All(a => a.ReadOnly == true));
}
