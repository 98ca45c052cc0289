/*
 * After any skill rises, and if the exp display setting is on, shows the player a top-left message
 * with the Fermenting level and the progress toward the next level.
 */
using Fermenting.Utils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fermenting.Patches
{
    [HarmonyPatch]
    public class SkillsPatch
    {
        /*
         * issue #7
         * level showing
         */
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        [HarmonyPostfix]
        private static void RaiseSkill_Postfix(Skills __instance, Skills.SkillType skillType)
        {
            if (!Plugin._displayExpGained.Value.Equals(Toggle.On))
                return;

            Dictionary<Skills.SkillType, Skills.Skill> playerSkills = __instance.m_player.GetSkills().m_skillData;
            // If the skill is absent, fermentingSkill is null, the null-conditional comparison
            // below is false, and no message is shown.
            playerSkills.TryGetValue((Skills.SkillType)Mathf.Abs(nameof(Fermenting).GetStableHashCode()), out Skills.Skill fermentingSkill);

            if (skillType == fermentingSkill?.m_info.m_skill)
            {
                // Any exception while building or showing the message is swallowed; the raise has
                // already happened by then.
                try
                {
                    // No message is shown once level 100 is reached.
                    if (fermentingSkill.m_level < 100)
                    {
                        // Dividing the accumulator by one hundredth of the next requirement gives
                        // a percentage: 15 accumulated of 60 needed is 15 / 0.6 = 25%.
                        var progressPercent = (fermentingSkill.m_accumulator / (fermentingSkill.GetNextLevelRequirement() / 100));

                        __instance.m_player.Message(MessageHud.MessageType.TopLeft, string.Format(
                            "Level {0} {1} [{2}/{3}] ({4}%)",
                            Helper.TruncateFloat(fermentingSkill.m_level), nameof(Fermenting),
                            Helper.TruncateFloat(fermentingSkill.m_accumulator, 2),
                            Helper.TruncateFloat(fermentingSkill.GetNextLevelRequirement(), 2),
                            Helper.TruncateFloat(progressPercent, 2)
                        ), 0, fermentingSkill.m_info.m_icon);
                    }
                }
                catch { }
            }
        }
    }
}
