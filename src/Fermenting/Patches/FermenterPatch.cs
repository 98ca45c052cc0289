/*
 * Harmony patches that tie a fermenter's output, duration, interaction and hover text to the local
 * player's Fermenting skill, which is looked up by the absolute stable hash of its name. A postfix
 * scales the produced item count of a conversion. A transpiler reroutes every read of the
 * fermentation duration inside GetStatus through a skill-based computation that also stores its
 * result in the fermenter's field, so the hover countdown built afterwards reads the same value.
 * The Interact prefix takes over interaction and sends a skill-raise RPC when an item is added or
 * a finished batch is tapped.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static Fermenter;
using static Skills;
using Fermenting.Utils;

namespace Fermenting.Patches;

/*
 * issue #4
 * fermenter produce amount
 */ 
[HarmonyPatch]
public class FermenterPatch
{ 
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fermenter), "GetItemConversion")]
    static void GetItemConversion_Postfix(ItemConversion __result)
    {
        // A configured output of zero or less leaves the game's own produced item count untouched.
        if (Plugin._productOutput.Value <= 0)
            return;

        // With no local player there is no skill to scale by, so the count stays as it is.
        if (Player.m_localPlayer == null)
            return;

        Dictionary<Skills.SkillType, Skills.Skill> playerSkills = Player.m_localPlayer.GetSkills().m_skillData;
        // If the skill is not registered, fermentingSkill stays null and the check below skips the
        // change.
        playerSkills.TryGetValue((SkillType)Mathf.Abs(nameof(Fermenting).GetStableHashCode()), out Skill fermentingSkill);

        int productOutput = Plugin._productOutput.Value;

        if(__result != null && fermentingSkill != null && fermentingSkill.m_level >= 0){
            // Output grows by the level taken as a percentage of the base and is floored: base 6
            // at level 25 gives 6 + 1.5 = 7.5, stored as 7, and level 100 doubles the base.
            __result.m_producedItems = Mathf.FloorToInt(productOutput + ((productOutput * fermentingSkill.m_level) / 100f));
        }
    }

    /*
     * issue #7
     * player skill not applies
     */
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetStatus))]
    public class GetStatusPatch
    {
        /// <summary>
        /// Field and method handles are resolved once and reused by the transpiler.
        /// </summary>
        static readonly FieldInfo _fieldInfo = AccessTools.Field(typeof(Fermenter), "m_fermentationDuration");
        static readonly MethodInfo _methodInfo = AccessTools.Method(typeof(GetStatusPatch), nameof(GetFermentationDuration));

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // ldfld pops the Fermenter reference and pushes a float, and a static call that takes
            // a Fermenter and returns a float has the same stack effect. Swapping opcode and
            // operand in place therefore keeps labels and the surrounding instructions valid.
            foreach (var ci in code.Where(t => t.LoadsField(_fieldInfo)))
            {
                ci.opcode = OpCodes.Call;
                ci.operand = _methodInfo;
            }

            return code;
        }

        public static float GetFermentationDuration(Fermenter fermenter)
        {
            // Falls back to the fermenter's own duration when there is no local player or the
            // skill is not registered.
            if (Player.m_localPlayer == null || !Player.m_localPlayer.GetSkills().m_skillData.ContainsKey((SkillType)Mathf.Abs(nameof(Fermenting).GetStableHashCode())))
                return fermenter.m_fermentationDuration;

            Player.m_localPlayer.GetSkills().m_skillData.TryGetValue((SkillType)Mathf.Abs(nameof(Fermenting).GetStableHashCode()), out var fermentingSkill);

            if (fermentingSkill != null)
            {
                // Shortens the configured production speed by the level percent: 2400 at level 25
                // gives 2400 - 600 = 1800, and level 100 gives zero. The assignment also stores
                // the value in the fermenter, and TimeLeft later reads it directly.
                return fermenter.m_fermentationDuration = Plugin._productionSpeed.Value -
                   (Plugin._productionSpeed.Value * fermentingSkill.m_level) / 100f;

            }
            return fermenter.m_fermentationDuration;
        }
    }

    /*
     * issue #8
     * exp only for adding item, or when tap was performed
     */
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
    public class InteractPatch
    {
        /// <summary>
        /// Every path returns false, so the original Interact never runs and the interaction result
        /// stays false. Holding the key does nothing, and a fermenting status falls through with no
        /// action.
        /// </summary>
        static bool Prefix(ref Fermenter __instance, Humanoid user, bool hold)
        {
            if (hold)
                return false;

            Fermenter.Status status = __instance.GetStatus();
            switch (status)
            {
                case Fermenter.Status.Empty:
                    if (__instance.m_exposed)
                    {
                        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$piece_fermenter_exposed"));
                        return false;
                    }

                    ItemDrop.ItemData itemData = __instance.FindCookableItem(user.GetInventory());
                    if (itemData == null)
                    {
                        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_noprocessableitems"));
                        return false;
                    }
                    __instance.AddItem(user, itemData);
                    // Each added item raises the skill by 1 through the handler registered in
                    // Player.Awake.
                    user.m_nview.InvokeRPC("Fermenting IncreaseSkill", 1);
                    // Returning false keeps the original Interact from adding a second item.
                    return false;
                case Fermenter.Status.Ready:
                    // The tap goes through the fermenter's own RPC, followed by the same single
                    // skill raise.
                    __instance.m_nview.InvokeRPC("Tap");
                    user.m_nview.InvokeRPC("Fermenting IncreaseSkill", 1);
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Marked as a prefix; when the network view is valid, it records the local player's skill
        /// factor on the fermenter's ZDO under its own key.
        /// </summary>
        [HarmonyPrefix]
        static void SkillLevel_Prefix(Fermenter __instance)
        {
            if (__instance.m_nview.IsValid())
            {
                __instance.m_nview.GetZDO().Set("Fermenting Skill Level", Player.m_localPlayer.GetSkillFactor("Fermenting"));
            }
        }
    }

    /*
     * issue #11
     * When time reaches #%
     */
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    public static class GetHoverTextPatch
    {
        /// <summary>
        /// Builds the hover text for every status and returns false, so the original text is never
        /// produced.
        /// </summary>
        static bool Prefix(ref Fermenter __instance, ref string __result)
        {
            // Without ward access, only the name and a no-access note are shown, and the status is
            // never checked.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0.0f, false, true))
            {
                __result = Localization.instance.Localize(__instance.m_name + "\n$piece_noaccess");
                return false;
            }

            switch (__instance.GetStatus())
            {
                case Fermenter.Status.Empty:
                    {
                        string text = "$piece_container_empty";
                        if (__instance.m_exposed)
                            text += ", $piece_fermenter_exposed";

                        __result = Localization.instance.Localize(
                            __instance.m_name + "\n( " + text + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");

                        return false;
                    }

                case Fermenter.Status.Fermenting:
                    {
                        string contentName = __instance.GetContentName();

                        if (__instance.m_exposed)
                        {
                            __result = Localization.instance.Localize(
                                __instance.m_name + "\n( " + contentName + ", $piece_fermenter_exposed"
                            );
                            return false;
                        }

                        // The countdown appears only when the setting is positive and the skill
                        // factor reaches the setting as a fraction: a setting of 50 needs a factor
                        // of at least 0.5.
                        if(Plugin._displayProductionTimeLevel.Value > 0 &&
                            Player.m_localPlayer.GetSkillFactor("Fermenting") 
                            >= (Plugin._displayProductionTimeLevel.Value / 100f))
                    {
                            __result = Localization.instance.Localize(__instance.m_name + " <color=orange>" + TimeLeft(__instance) +
                                "</color>" +
                                    "\n( $piece_fermenter_fermenting " + contentName + " )");
                            return false;
                        }

                            __result = Localization.instance.Localize(__instance.m_name + "\n( $piece_fermenter_fermenting " + contentName + " )");
                        return false;
                    }

                case Fermenter.Status.Ready:
                    {
                        string contentName = __instance.GetContentName();
                        __result =
                            Localization.instance.Localize(__instance.m_name + "\n( " + contentName + ", $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap");
                        return false;
                    }

                // Any other status shows only the name.
                default:
                    __result = __instance.m_name;
                    return false;
            }
        }

        /// <summary>
        /// Formats the remaining seconds as minutes and seconds after dropping the fraction: 125.7
        /// seconds becomes 125, then 2 and 5, shown as (02:05).
        /// </summary>
        static string TimeLeft(Fermenter fermenter)
        {
            // Reads the field directly, which holds the value stored by GetFermentationDuration
            // when GetStatus ran in the prefix.
            double timeLeft = fermenter.m_fermentationDuration - fermenter.GetFermentationTime();

            float minutes = Mathf.FloorToInt((int)timeLeft / 60);
            float seconds = Mathf.FloorToInt((int)timeLeft % 60);
            return string.Format("({0:00}:{1:00})", minutes, seconds);
        }
    }
}
