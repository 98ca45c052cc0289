// Stand-in for the game (not to be had here), as single player: only what the plugin, SkillManager and the
// host call. There is no network: an RPC reaches the handlers registered on the same view at once. The host
// (example/, the tests) creates the objects, calls Awake and Update, advances the clock and counts the drops.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same for a string in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        // Gives the same result for a string in every run, but the game uses its own hash, so ids
        // made with this one, such as SkillManager's skill types, differ from the game's.
        uint hash = 2166136261;
        foreach (char c in str)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    public void Set(string name, float value) => m_floats[name] = value;

    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float value) ? value : defaultValue;
}

public class ZNetView
{
    private readonly ZDO m_zdo = new ZDO();
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    /// <summary>
    /// Always true in this stub, as the ZDO is created with the view, while in the game a view
    /// turns invalid once its ZDO is gone.
    /// </summary>
    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(parameters.Prepend(0L).ToArray()); // sent by this peer, id 0
    }
}

public class ZNet
{
    public static readonly ZNet instance = new ZNet();

    public DateTime m_time = new DateTime(2000, 1, 1); // the game's clock: the host advances it

    public DateTime GetTime() => m_time;
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    public string Localize(string text) => text; // no language files here: keys stay as they are
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static readonly MessageHud instance = new MessageHud();

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[{type}] {text}" + (icon == null ? "" : $" (icon: {icon.name})"));
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>(); // the wards the host placed

    public float m_radius = 10f;

    /// <summary>
    /// In this stub any listed ward in reach denies access to everyone, and flash and wardCheck are
    /// ignored, while the game lets players permitted on the ward through.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Exists(area => Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>(); // what lies in the world

    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public string m_name;
        public int m_stack = 1;
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(item => item.m_name == name);

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
            m_inventory.Remove(item);
    }
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview = new ZNetView();
    protected Skills m_skills;

    public Skills GetSkills() => m_skills;

    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public void Awake() => m_skills = new Skills { m_player = this };

    /// <summary>
    /// Empty in this stub, unlike the game's per-frame player update.
    /// </summary>
    public void Update()
    {
    }

    public void OnDeath() => m_skills.OnDeath();
}

public class Skills
{
    public enum SkillType { None }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        public float GetNextLevelRequirement() => (m_level + 1f) * 2f;

        public void Raise(float factor)
        {
            if (m_level >= 100f)
                return;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator >= GetNextLevelRequirement())
            {
                m_level++;
                m_accumulator = 0f;
            }
        }
    }

    public Player m_player;
    public readonly List<SkillDef> m_skills = new List<SkillDef>(); // the game's own skills
    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public float m_deathLowerFactor = 0.25f;

    public void RaiseSkill(SkillType skillType, float factor = 1f) => GetSkill(skillType)?.Raise(factor);

    public float GetSkillFactor(SkillType skillType) => (GetSkill(skillType)?.m_level ?? 0f) / 100f;

    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_deathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    // A skill the game knows of gets its entry the first time it is used.
    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill))
            return skill;
        SkillDef skillDef = GetSkillDef(skillType);
        return skillDef == null ? null : m_skillData[skillType] = new Skill(skillDef);
    }

    private SkillDef GetSkillDef(SkillType type) => m_skills.Find(skillDef => skillDef.m_skill == type);
}

public class Fermenter : MonoBehaviour
{
    /// <summary>
    /// The game's Status also has Exposed, and the game's Interact and hover text check exposure
    /// and ward access and show messages, while this stub's do none of that.
    /// </summary>
    public enum Status { Empty, Fermenting, Ready }

    public class ItemConversion
    {
        public string m_from;
        public string m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public bool m_exposed;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview = new ZNetView();
    private string m_content = "";
    private DateTime m_startTime;

    public void Awake()
    {
        m_nview.Register<string>("AddItem", (_, name) =>
        {
            m_content = name;
            m_startTime = ZNet.instance.GetTime();
        });
        m_nview.Register("Tap", _ => RPC_Tap());
    }

    // The game's own use: add what the user carries when empty, tap when ready.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        if (GetStatus() == Status.Ready)
            m_nview.InvokeRPC("Tap");
        else if (FindCookableItem(user.GetInventory()) is ItemDrop.ItemData item)
            return AddItem(user, item);
        return false;
    }

    public string GetHoverText() => m_name;

    public Status GetStatus()
    {
        if (m_content == "")
            return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty)
            return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("AddItem", item.m_name);
        return true;
    }

    // The game's item check: the first item that has a conversion.
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        inventory.m_inventory.Find(item => GetItemConversion(item.m_name) != null);

    public string GetContentName() => m_content;

    public double GetFermentationTime() => (ZNet.instance.GetTime() - m_startTime).TotalSeconds;

    private ItemConversion GetItemConversion(string itemName) => m_conversion.Find(conversion => conversion.m_from == itemName);

    // The products drop into the world.
    private void RPC_Tap()
    {
        if (GetStatus() != Status.Ready)
            return;
        ItemConversion conversion = GetItemConversion(m_content);
        for (int i = 0; i < conversion.m_producedItems; i++)
            ItemDrop.s_instances.Add(new ItemDrop { m_itemData = { m_name = conversion.m_to } });
        m_content = "";
    }
}
