// Replacement for the SkillManager library (not served): defines a custom skill for the game. It joins the
// game through the Harmony patches below, which the plugin's PatchAll applies, as they are compiled into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkillManager
{
    public class Skill
    {
        internal static readonly Dictionary<Skills.SkillType, Skill> skills = new();

        internal readonly Skills.SkillDef skillDef;
        public readonly LocalizeKey Description;
        public bool Configurable = true;
        public float SkillGainFactor = 1f; // multiplies each raise of this skill
        public float SkillLoss = 5f; // percent of its level lost on death, instead of the game's own loss

        // The icon is read from the calling plugin's embedded resource whose name ends with iconFileName.
        public Skill(string englishName, string iconFileName)
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            using Stream icon = plugin.GetManifestResourceStream(plugin.GetManifestResourceNames().Single(name => name.EndsWith(iconFileName)))!;
            byte[] png = new byte[icon.Length];
            icon.ReadExactly(png);
            skillDef = new Skills.SkillDef { m_skill = fromName(englishName), m_icon = new Sprite { name = englishName, texture = png }, m_increseStep = 1f };
            Description = new LocalizeKey(skillDef);
            skills[skillDef.m_skill] = this;
        }

        public static Skills.SkillType fromName(string englishName) => (Skills.SkillType)Math.Abs(englishName.GetStableHashCode());
    }

    public class LocalizeKey
    {
        private readonly Skills.SkillDef skillDef;

        public LocalizeKey(Skills.SkillDef skillDef) => this.skillDef = skillDef;

        public void English(string text) => skillDef.m_description = text;
    }

    [HarmonyPatch]
    internal static class SkillsPatches
    {
        [HarmonyPatch(typeof(Skills), "GetSkillDef"), HarmonyPostfix]
        private static void GetSkillDef_Postfix(Skills.SkillType type, ref Skills.SkillDef? __result) =>
            __result ??= Skill.skills.TryGetValue(type, out Skill skill) ? skill.skillDef : null;

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill)), HarmonyPrefix]
        private static void RaiseSkill_Prefix(Skills.SkillType skillType, ref float factor)
        {
            if (Skill.skills.TryGetValue(skillType, out Skill skill))
                factor *= skill.SkillGainFactor;
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath)), HarmonyPrefix]
        private static void OnDeath_Prefix(Skills __instance, out Dictionary<Skills.Skill, float> __state) =>
            __state = __instance.m_skillData.Values.Where(skill => Skill.skills.ContainsKey(skill.m_info.m_skill)).ToDictionary(skill => skill, skill => skill.m_level);

        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath)), HarmonyPostfix]
        private static void OnDeath_Postfix(Dictionary<Skills.Skill, float> __state)
        {
            foreach ((Skills.Skill skill, float level) in __state)
                skill.m_level = level - level * Skill.skills[skill.m_info.m_skill].SkillLoss / 100f;
        }
    }
}

// The string forms, in the global namespace so that callers need no using of SkillManager.
public static class SkillExtensions
{
    public static float GetSkillFactor(this Character character, string name) => character.GetSkillFactor(SkillManager.Skill.fromName(name));

    public static void RaiseSkill(this Character character, string name, float value = 1f) => character.RaiseSkill(SkillManager.Skill.fromName(name), value);
}
