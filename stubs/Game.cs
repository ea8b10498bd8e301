/*
 * Stand-in for the game's own types that the plugin uses: characters with health and status
 * effects, the player with its inventory and food, items, hits, crafting stations, the HUD and
 * localization. It is not the game; it keeps only the rules that the plugin's jobs run on: food
 * timers that run down and weaken, eating and drinking from the inventory, damage and death, and
 * effects that run for a while. The host builds the world from these types.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A stable 32-bit FNV-1a hash of the string's characters, the same in every run.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class Game
{
    // How fast food timers run down; 1 unless set.
    internal static float m_foodRate = 1f;
}

public class StatusEffect
{
    public string m_name = "";
    public float m_ttl = 10f;

    public int NameHash() => m_name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    // Health given back over the effect's m_ttl seconds.
    public float m_healthOverTime;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<(StatusEffect effect, float until)> m_effects = new List<(StatusEffect, float)>();

    public SEMan(Character character) { m_character = character; }

    public bool HaveStatusEffect(int nameHash)
        => m_effects.Exists(e => e.effect.NameHash() == nameHash && e.until > Time.time);

    // Adding an effect that runs already starts it again.
    public void AddStatusEffect(StatusEffect effect)
    {
        m_effects.RemoveAll(e => e.effect.NameHash() == effect.NameHash());
        m_effects.Add((effect, Time.time + effect.m_ttl));
    }

    internal void Update(float dt)
    {
        m_effects.RemoveAll(e => e.until <= Time.time);
        foreach (var (effect, _) in m_effects)
            if (effect is SE_Stats stats && stats.m_healthOverTime > 0f)
                m_character.Heal(stats.m_healthOverTime * dt / stats.m_ttl);
    }
}

public class HitData
{
    public enum DamageType { Blunt, Fire, Frost, Poison }
    public enum DamageModifier { Normal, Resistant }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_fire;
        public float m_frost;
        public float m_poison;

        public float GetTotalDamage() => m_blunt + m_fire + m_frost + m_poison;
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { None, Consumable, OneHandedWeapon }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public HitData.DamageTypes m_damages;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(i => i.m_shared.m_name == name);

    // Counts every stack of that name.
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    protected float m_maxHealth = 100f;
    private SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if ((c.transform.position - point).sqrMagnitude <= radius * radius)
                characters.Add(c);
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman;
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; m_health = Mathf.Min(m_health, health); }
    public float GetHealthPercentage() => m_health / m_maxHealth;
    public void Heal(float hp) => m_health = Mathf.Min(m_health + hp, m_maxHealth);

    // The hit's damage comes off health; at 0 the character dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_health = 0f;
            OnDeath();
        }
    }

    protected virtual void OnDeath() { }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_currentWeapon;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;

    // A food is eaten through Player.EatFood, a consumable with an effect gets that effect; one is
    // taken from the stack only when that succeeds.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool consumed = false;
        if (shared.m_foodBurnTime > 0f)
            consumed = this is Player player && player.EatFood(item);
        else if (shared.m_consumeStatusEffect != null)
        {
            GetSEMan().AddStatusEffect(shared.m_consumeStatusEffect);
            consumed = true;
        }
        if (consumed) inventory.RemoveOneItem(item);
        return consumed;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public float m_baseHP = 25f;
    // Set by the host while the player rides a ship.
    public bool m_attachedToShip;
    private readonly List<Food> m_foods = new List<Food>();

    public override bool IsPlayer() => true;
    public List<Food> GetFoods() => m_foods;
    public bool IsAttachedToShip() => m_attachedToShip;

    protected override void Update()
    {
        base.Update();
        UpdateFood(Time.deltaTime, false);
    }

    // Runs every food timer down, weakens each food as its timer runs down, drops a food at 0 and
    // sets max health to the base plus the foods' health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt * Game.m_foodRate;
            if (food.m_time <= 0f) { m_foods.RemoveAt(i); continue; }
            ItemDrop.ItemData.SharedData shared = food.m_item.m_shared;
            float left = Mathf.Min(food.m_time / shared.m_foodBurnTime, 1f);
            food.m_health = shared.m_food * left;
            food.m_stamina = shared.m_foodStamina * left;
            food.m_eitr = shared.m_foodEitr * left;
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(m_baseHP + hp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = stamina = eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // A new food starts at its full burn time and values; the same food again only once it can
    // be eaten again; no more than three foods at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            food = new Food();
            m_foods.Add(food);
        }
        else if (!food.CanEatAgain()) return false;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        return true;
    }

    // The death penalty: every food is lost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => m_foods.Clear();
}

public class MonsterAI : MonoBehaviour
{
    public Character m_targetCreature;

    public Character GetTargetCreature() => m_targetCreature;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_stations = new List<CraftingStation>();

    public string m_name = "";

    private void Awake() => s_stations.Add(this);
    private void OnDestroy() => s_stations.Remove(this);

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation closest = null;
        float best = range * range;
        foreach (CraftingStation s in s_stations)
        {
            float d = (s.transform.position - point).sqrMagnitude;
            if (s.m_name == name && d <= best) { closest = s; best = d; }
        }
        return closest;
    }
}

public class MessageHud
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    public MessageHud() { instance = this; }

    // The screen is the console.
    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(text);
        System.Console.WriteLine($"[HUD {Time.time,7:0.0}s] {text}");
    }
}

public class Localization
{
    public static Localization instance;

    public Localization() { instance = this; }

    public string Localize(string text) => text;
}
