/*
 * Exercises the plugin through the host's game objects: a player whose Fermenting level is set
 * directly, a fermenter that turns Base into Mead, and then Interact, RaiseSkill, OnDeath or an
 * edit of the config file. Each test then checks stacks, skill accumulators, drops, hover text,
 * ZDO values or printed messages. The game clock, the drop and ward lists, Console.Out and the
 * plugin's config entries are static and shared by every test, so parallel runs are turned off for
 * the assembly. Printed text is captured by swapping Console.Out, and effects that show up later
 * are polled for with WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using Fermenting.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fermenting.Tests;

// The plugin is started once, as the loader does, its cfg in a temporary folder; each test makes its own
// player and fermenter, and puts back any setting it changes.
public class JobTests
{
    /// <summary>
    /// Must be where BaseUnityPlugin writes the config, Paths.ConfigPath plus the plugin's GUID and
    /// .cfg, because the tests read, edit and restore this file directly.
    /// </summary>
    private static readonly string ConfigPath;
    private static Plugin plugin = null!;

    static JobTests()
    {
        // Paths.ConfigPath follows the current directory, so moving into a new temporary folder
        // before Start gives each run a config file that doesn't exist yet and is written with
        // defaults.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("fermenting").FullName);
        ConfigPath = Path.Combine(BepInEx.Paths.ConfigPath, "seltetor.Fermenting.cfg");
        Start();
    }

    private static void Start() => (plugin = new Plugin()).Awake();

    /// <summary>
    /// Reads a non-public static config entry of Plugin by field name. A wrong name fails with a
    /// null reference, and a wrong T fails with an invalid cast.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(string field) =>
        (ConfigEntry<T>)typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static Player NewPlayer(float level, int items = 1)
    {
        var player = new Player();
        player.Awake();
        Player.m_localPlayer = player;
        // Skills makes a skill's entry only on first use, and only once its definition is found,
        // so FermentingSkill's dictionary lookup would throw without this call.
        player.GetSkillFactor("Fermenting"); // makes the skill's entry
        FermentingSkill(player).m_level = level;
        if (items > 0)
            player.GetInventory().m_inventory.Add(new ItemDrop.ItemData { m_name = "Base", m_stack = items });
        return player;
    }

    private static Skills.Skill FermentingSkill(Player player) => player.GetSkills().m_skillData[SkillManager.Skill.fromName("Fermenting")];

    private static Fermenter NewFermenter()
    {
        var fermenter = new Fermenter { m_conversion = { new Fermenter.ItemConversion { m_from = "Base", m_to = "Mead" } } };
        fermenter.Awake();
        return fermenter;
    }

    private static Fermenter ReadyFermenter(Player player)
    {
        Fermenter fermenter = NewFermenter();
        fermenter.Interact(player, false, false);
        // 2401 s is past the fermenter's 2400 s default duration. GetStatus needs strictly more
        // time than the duration, so waiting exactly 2400 s would not do at that length.
        Wait(2401);
        return fermenter;
    }

    private static void Wait(double seconds) => ZNet.instance.m_time = ZNet.instance.m_time.AddSeconds(seconds);

    private static void WaitFor(Func<bool> done)
    {
        // Polls at most 100 times, 50 ms apart, about five seconds in all; the final Assert
        // reports a timeout as a test failure.
        for (int i = 0; i < 100 && !done(); i++)
            Thread.Sleep(50);
        Assert.True(done());
    }

    // What is printed while act runs, and until the text waited for appears.
    private static string Output(Action act, string waitFor = "")
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // The writer is synchronized because text may be written from another thread while WaitFor
        // polls. With the default empty waitFor the wait ends at once, since every string contains
        // the empty one.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            act();
            WaitFor(() => output.ToString().Contains(waitFor));
            return output.ToString();
        }
        finally
        {
            // Restored in finally, so a failing act or wait doesn't leave later tests writing into
            // this StringWriter.
            Console.SetOut(console);
        }
    }

    [Fact]
    public void Start_WritesConfigDefinesSkillAndPatches()
    {
        string[] lines = File.ReadAllLines(ConfigPath);
        // Save writes one [section] line per section and one key = value line per entry, so these
        // counts mean three sections and seven entries. Each entry has a description whose last
        // line ends in the synced mark.
        Assert.Equal(3, lines.Count(line => line.StartsWith("[")));
        Assert.Equal(7, lines.Count(line => line.Contains(" = ")));
        Assert.Equal(7, lines.Count(line => line.EndsWith(" [Synced with Server]")));
        Skills.SkillDef skill = FermentingSkill(NewPlayer(0)).m_info;
        Assert.Equal("Increase production speed and product output of Fermenters.", skill.m_description);
        Assert.NotEmpty(skill.m_icon.texture);
        // The host's Fermenter gives only its name, so the add prompt shows the plugin's hover
        // patch is in place.
        Assert.Contains("$piece_fermenter_add", NewFermenter().GetHoverText());
    }

    [Fact]
    public void Add_TakesOneItemFermentsAndRaisesSkillOnce()
    {
        Player player = NewPlayer(10, items: 3);
        Fermenter fermenter = NewFermenter();
        fermenter.Interact(player, false, false);
        Assert.Equal(2, player.GetInventory().GetItem("Base").m_stack);
        Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());
        // This is one raise of step 1 at gain factor 1. Level 10 needs (10 + 1) × 2 = 22 to level
        // up, so no level-up resets the accumulator.
        Assert.Equal(1f, FermentingSkill(player).m_accumulator);
        // Owned by another peer: the add goes there, and here the fermenter stays empty for now.
        Fermenter remote = NewFermenter();
        // Registering again under the same name replaces the fermenter's own handler, so the add
        // reaches nothing and the content stays empty. The item is still taken, and the stack goes
        // from 2 to 1.
        remote.m_nview.Register<string>("AddItem", (_, _) => { });
        remote.Interact(player, false, false);
        Assert.Equal(1, player.GetInventory().GetItem("Base")?.m_stack);
    }

    [Fact]
    public void Add_RefusesWithoutItemWhenExposedAndOnHold()
    {
        Fermenter fermenter = NewFermenter();
        Player stranger = NewPlayer(10, items: 0);
        stranger.GetInventory().m_inventory.Add(new ItemDrop.ItemData { m_name = "Stone" }); // nothing to ferment
        Assert.Contains("[Center] $msg_noprocessableitems", Output(() => fermenter.Interact(stranger, false, false)));
        Player player = NewPlayer(10);
        fermenter.m_exposed = true;
        Assert.Contains("[Center] $piece_fermenter_exposed", Output(() => fermenter.Interact(player, false, false)));
        fermenter.m_exposed = false;
        Assert.Empty(Output(() => fermenter.Interact(player, true, false)));
        Assert.Equal(Fermenter.Status.Empty, fermenter.GetStatus());
        Assert.Equal(1, player.GetInventory().GetItem("Base").m_stack);
        Assert.Equal(0f, FermentingSkill(player).m_accumulator);
    }

    [Fact]
    public void Tap_EmptiesAndRaisesSkillOnce()
    {
        Player player = NewPlayer(10);
        Fermenter fermenter = ReadyFermenter(player);
        fermenter.Interact(player, false, false);
        Assert.Equal(Fermenter.Status.Empty, fermenter.GetStatus());
        Assert.Equal(2f, FermentingSkill(player).m_accumulator); // one from the add, one from the tap
    }

    [Fact]
    public void Output_GrowsWithSkillLevel()
    {
        Plugin._productOutput.Value = 6;
        Player player = NewPlayer(50);
        Fermenter fermenter = ReadyFermenter(player);
        // ItemDrop.s_instances is static and keeps drops from earlier tests, so only the growth is
        // counted: an output of 6 at level 50 gives 9.
        int before = ItemDrop.s_instances.Count;
        fermenter.Interact(player, false, false);
        Assert.Equal(9, ItemDrop.s_instances.Count - before);
    }

    [Fact]
    public void Duration_ShrinksWithSkillLevel()
    {
        // The two waits bracket 1800 s, which fits 2400 × (1 − 25 / 100). The hover test's 2280 s
        // at level 5 fits the same rule, 2400 × 0.95.
        Plugin._productionSpeed.Value = 2400f;
        Player player = NewPlayer(25);
        Fermenter fermenter = NewFermenter();
        fermenter.Interact(player, false, false);
        Wait(1790);
        Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());
        Wait(20);
        Assert.Equal(Fermenter.Status.Ready, fermenter.GetStatus());
    }

    [Fact]
    public void HoverText_ShowsEachStatus()
    {
        Plugin._displayProductionTimeLevel.Value = 5;
        Player player = NewPlayer(4);
        Fermenter fermenter = NewFermenter();
        Assert.Equal("$piece_fermenter\n( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add", fermenter.GetHoverText());
        fermenter.m_exposed = true;
        Assert.StartsWith("$piece_fermenter\n( $piece_container_empty, $piece_fermenter_exposed )", fermenter.GetHoverText());
        fermenter.m_exposed = false;
        fermenter.Interact(player, false, false);
        Wait(1000);
        Assert.Equal("$piece_fermenter\n( $piece_fermenter_fermenting Base )", fermenter.GetHoverText());
        FermentingSkill(player).m_level = 5; // 2280 s in all, 1280 s left
        // 1280 s left is 21 min 20 s, shown as 21:20.
        Assert.Equal("$piece_fermenter <color=orange>(21:20)</color>\n( $piece_fermenter_fermenting Base )", fermenter.GetHoverText());
        fermenter.m_exposed = true;
        Assert.Equal("$piece_fermenter\n( Base, $piece_fermenter_exposed", fermenter.GetHoverText());
        Wait(2000);
        Assert.Equal("$piece_fermenter\n( Base, $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap", fermenter.GetHoverText());
        // The new ward and the fermenter both sit at the origin, within the default 10 m radius,
        // so CheckAccess denies access. The ward list is static, so the ward is removed in
        // finally.
        var ward = new PrivateArea();
        PrivateArea.m_allAreas.Add(ward);
        try
        {
            Assert.Equal("$piece_fermenter\n$piece_noaccess", fermenter.GetHoverText());
        }
        finally
        {
            PrivateArea.m_allAreas.Remove(ward);
        }
    }

    [Fact]
    public void ExpMessage_ShowsProgressWithIcon()
    {
        Player player = NewPlayer(3);
        // At level 3 the next level needs (3 + 1) × 2 = 8, so one raise gives 1 of 8, which is
        // 12.5%.
        Assert.Contains("[TopLeft] Level 3 Fermenting [1/8] (12.5%) (icon: Fermenting)", Output(() => player.RaiseSkill("Fermenting")));
    }

    [Fact]
    public void ExpMessage_NotWhenOffAtLevel100OrForAnotherSkill()
    {
        Player player = NewPlayer(100);
        Assert.DoesNotContain("[TopLeft]", Output(() => player.RaiseSkill("Fermenting")));
        FermentingSkill(player).m_level = 3;
        // SkillType.None has no definition, so GetSkill returns null and the raise does nothing.
        Assert.DoesNotContain("[TopLeft]", Output(() => player.RaiseSkill(Skills.SkillType.None)));
        Plugin._displayExpGained.Value = Toggle.Off;
        try
        {
            Assert.DoesNotContain("[TopLeft]", Output(() => player.RaiseSkill("Fermenting")));
        }
        finally
        {
            Plugin._displayExpGained.Value = Toggle.On;
        }
    }

    [Fact]
    public void ExpGainFactor_ScalesEachRaise()
    {
        Entry<float>("_expGainFactor").Value = 0.5f;
        try
        {
            Player player = NewPlayer(10);
            player.RaiseSkill("Fermenting");
            Assert.Equal(0.5f, FermentingSkill(player).m_accumulator);
        }
        finally
        {
            Entry<float>("_expGainFactor").Value = 1f;
        }
    }

    [Fact]
    public void ExpLoss_TakesItsPercentOnDeath()
    {
        // With a 50% loss, level 50 falls to 25. The game's own factor of 0.25 would give 37.5, so
        // the skill's loss takes the place of the game's.
        Entry<int>("_expLoss").Value = 50;
        try
        {
            Player player = NewPlayer(50);
            player.OnDeath();
            Assert.Equal(25f, FermentingSkill(player).m_level);
        }
        finally
        {
            Entry<int>("_expLoss").Value = 0;
        }
    }

    [Fact]
    public void LiveConfig_AppliesEditsClampsAndLogsBadValues()
    {
        string original = File.ReadAllText(ConfigPath);
        try
        {
            File.WriteAllText(ConfigPath, original.Replace("Production Speed = 2400", "Production Speed = 10")
                .Replace("Exp Gain Factor = 1", "Exp Gain Factor = 0.5").Replace("Exp Loss = 0", "Exp Loss = 50"));
            // The edits take effect only once the plugin rereads the file, so the new values are
            // polled for; the speed written as 10 is expected back as 60.
            WaitFor(() => Plugin._productionSpeed.Value == 60f && Entry<float>("_expGainFactor").Value == 0.5f && Entry<int>("_expLoss").Value == 50);

            string output = Output(() => File.WriteAllText(ConfigPath, original.Replace("Exp Loss = 0", "Exp Loss = lots")), "Please check");
            Assert.Contains("[Error  :Fermenting] There was an issue loading your seltetor.Fermenting.cfg", output);
            Assert.Contains("[Error  :Fermenting] Please check your config entries for spelling and format!", output);
        }
        finally
        {
            File.WriteAllText(ConfigPath, original);
            // The file is put back and the values awaited, so later tests start from the defaults.
            WaitFor(() => Plugin._productionSpeed.Value == 2400f && Entry<int>("_expLoss").Value == 0 && Entry<float>("_expGainFactor").Value == 1f);
        }
    }

    [Fact]
    public void PublishedFactor_WrittenByLocalPlayerAndInteraction()
    {
        var other = new Player();
        other.Awake();
        Player player = NewPlayer(30);
        // NewPlayer made player Player.m_localPlayer, so after Update its ZDO holds 30 / 100 =
        // 0.3, while other's ZDO has nothing and gives the fallback -1.
        player.Update();
        other.Update();
        Assert.Equal(0.3f, player.m_nview.GetZDO().GetFloat("Fermenting Skill Factor", -1f));
        Assert.Equal(-1f, other.m_nview.GetZDO().GetFloat("Fermenting Skill Factor", -1f));
        Fermenter fermenter = NewFermenter();
        fermenter.Interact(player, false, false);
        Assert.Equal(0.3f, fermenter.m_nview.GetZDO().GetFloat("Fermenting Skill Level", -1f));
    }

    [Fact]
    public void Stop_SavesConfigAndRemovesEveryPatch()
    {
        Plugin._productOutput.Value = 7;
        MonoBehaviour.Destroy(plugin);
        try
        {
            Assert.Contains("Product Output = 7", File.ReadAllText(ConfigPath));
            Assert.Equal("$piece_fermenter", NewFermenter().GetHoverText());
            // No patched method keeps any owner, so every patch was removed.
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), method => HarmonyLib.Harmony.GetPatchInfo(method).Owners.Count > 0);
        }
        finally
        {
            Plugin._productOutput.Value = 6;
            // Writes the default back to the file before Start, because the new ConfigFile reads
            // its values from there.
            plugin.Config.Save();
            Start();
        }
    }

    [Fact]
    public void ServerSync_RegistersEachEntryAndTheLock()
    {
        var configSync = (ServerSync.ConfigSync)typeof(Plugin).GetField("_configSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var entries = typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Select(field => field.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        Assert.Equal(7, entries.Count);
        // Each entry is registered with ServerSync and marked for syncing.
        Assert.All(entries, entry => Assert.Contains(configSync.allConfigs, synced => synced.BaseConfig == entry && synced.SynchronizedConfig));
        Assert.Same(Entry<Toggle>("_serverConfigLocked"), configSync.lockedConfig);
    }
}
