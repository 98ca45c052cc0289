/*
 * These Player patches provide the receiving end of the skill-raise RPC that fermenter
 * interactions send. They also keep the local player's Fermenting skill factor published on the
 * player's ZDO.
 */
using HarmonyLib;
using SkillManager;

namespace Fermenting.Patches
{
    [HarmonyPatch]
    public class PlayerPatch
    {
        /*
         * issue #8
         * exp only for adding item, or when tap was performed
         */
        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        [HarmonyPostfix]
        static void Awake_Postfix(Player __instance) =>
            __instance.m_nview.Register("Fermenting IncreaseSkill", (long _, int factor) =>
            {
                // Raises the Fermenting skill by the factor carried in the RPC; the sender id is
                // ignored.
                __instance.RaiseSkill("Fermenting", factor);
            });

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        static void Update_Postfix(Player __instance)
        {
            // Only the local player's instance writes the factor, and it does so on each update,
            // so the ZDO value stays current.
            if (__instance == Player.m_localPlayer)
                __instance.m_nview.GetZDO().Set("Fermenting Skill Factor", __instance.GetSkillFactor(Skill.fromName("Fermenting")));
        }
    }
}
