/*
 * Drives the plug-in loaded in this process through World's helpers: config loading, how axe chops
 * are scaled by weapon and target, the stump, combo and lunge changes, and the tree health bar.
 * Values set on config entries are not saved, and World's Dispose reloads the file as written at
 * load, so each test starts from the defaults.
 */
using System.Diagnostics;
using UnityEngine;
using Xunit;
using static NoCapLumber.NoCapLumberPlugin;

namespace NoCapLumber.Tests;

public class PluginTests : World
{
    private static readonly Color Mid = new Color(0.90f, 0.76f, 0.16f, 0.25f);

    [Fact]
    public void LoadWritesTheElevenEntriesAndKeepsValuesInRange()
    {
        // Description lines start with "## ", one per entry, and each ends in a tag saying whether
        // the server syncs it.
        string[] descriptions = WrittenAtLoad.Split('\n').Where(line => line.StartsWith("## ")).ToArray();
        Assert.Equal(11, descriptions.Length);
        Assert.Equal(7, descriptions.Count(line => line.EndsWith(" [Synced with Server]")));
        Assert.Equal(4, descriptions.Count(line => line.EndsWith(" [Not Synced with Server]")));
        // 5 is clamped to the top of the range, 2.
        WriteConfig("Battle Axe Tree Chop Damage Multiplier", "5");
        Plugin.Config.Reload();
        Assert.Equal(2f, _battleAxeTreeChopDamageMultiplier.Value);
    }

    [Fact]
    public void EditedFileIsReloadedThroughTheWatcher()
    {
        // Written again until the watcher takes it: the plug-in ignores events just after its own
        // save at load.
        for (Stopwatch clock = Stopwatch.StartNew(); _battleAxeTreeChopDamageMultiplier.Value != 0.5f && clock.Elapsed.TotalSeconds < 8;)
        {
            // Waits 300 ms and runs a frame per pass; after 8 s it gives up and the assert fails.
            WriteConfig("Battle Axe Tree Chop Damage Multiplier", "0.5");
            Thread.Sleep(300);
            Engine.RunFrame();
        }

        Assert.Equal(0.5f, _battleAxeTreeChopDamageMultiplier.Value);
    }

    [Fact]
    public void AxeChopsOnWoodAreScaledByTheirMultiplier()
    {
        // Default multipliers read off these numbers: battle axe 60 × 0.7 = 42 on a tree, axe 40 ×
        // 0.85 = 34 on a log, dual axes 50 × 0.55 = 27.5, compared to three decimals.
        Assert.Equal(42f, Swing(BattleAxe, Target<TreeBase>("Tree")).attack.m_lastHit!.m_damage.m_chop);
        Assert.Equal(34f, Swing(Axe, Target<TreeLog>("Log")).attack.m_lastHit!.m_damage.m_chop);
        Assert.Equal(27.5f, Swing(Weapon(ItemDrop.ItemData.AnimationState.DualAxes, 50f, 25f), Target<TreeBase>("Tree")).attack.m_lastHit!.m_damage.m_chop, 3);
        // A rock is no wood target and a Clubs weapon is no axe, so both chops stay whole.
        Assert.Equal(60f, Swing(BattleAxe, Target<Destructible>("Rock(Clone)")).attack.m_lastHit!.m_damage.m_chop);
        Assert.Equal(40f, Swing(Weapon(ItemDrop.ItemData.AnimationState.OneHanded, 40f, 0f, Skills.SkillType.Clubs), Target<TreeBase>("Tree")).attack.m_lastHit!.m_damage.m_chop);
    }

    [Fact]
    public void OnlyPlayerAxeChopsOnWoodcuttingTargetsAreScaled()
    {
        // Hit deals chop 40: the axe's 0.85 makes 34, while an enemy's hit, a hit with no attacker
        // and a WearNTear target stay at 40.
        player.m_rightItem = Axe;
        Humanoid troll = new GameObject("Troll").AddComponent<Humanoid>();
        troll.m_rightItem = Axe;
        Assert.Equal(40f, Hit(Target<TreeBase>("Tree"), troll, HitData.HitType.EnemyHit).m_damage.m_chop);
        Assert.Equal(40f, Hit(Target<TreeBase>("Tree"), null).m_damage.m_chop);
        Assert.Equal(0f, Hit(Target<TreeBase>("Tree"), player, chop: 0f).m_damage.m_chop);
        Assert.Equal(40f, Hit(Target<WearNTear>("wood_wall"), player).m_damage.m_chop);
        // A bush typed Tree and a stump with StaticPhysics are scaled; once renamed, the stump is
        // not, so the name counts.
        Destructible bush = Target<Destructible>("Bush(Clone)");
        bush.m_destructibleType = DestructibleType.Tree;
        Assert.Equal(34f, Hit(bush, player).m_damage.m_chop);

        Destructible stump = Target<Destructible>("Birch_Stub(Clone)");
        stump.gameObject.AddComponent<StaticPhysics>();
        Assert.Equal(34f, Hit(stump, player).m_damage.m_chop);
        stump.gameObject.name = "Boulder(Clone)";
        Assert.Equal(40f, Hit(stump, player).m_damage.m_chop);
    }

    [Fact]
    public void AxeHitsOnStumpsLoseTheirSlashWhileTheToggleIsOn()
    {
        // With the toggle on, the stump takes no slash; with it off, the axe's full 20.
        Destructible stump = Target<Destructible>("Pine_Stump(Clone)", 80f);
        stump.gameObject.AddComponent<StaticPhysics>();
        HitData hit = Swing(Axe, stump).attack.m_lastHit!;
        Assert.Equal((34f, 0f), (hit.m_damage.m_chop, hit.m_damage.m_slash));
        _blockAxeSlashOnStumpTargets.Value = Toggle.Off;
        Assert.Equal(20f, Swing(Axe, stump).attack.m_lastHit!.m_damage.m_slash);
    }

    [Fact]
    public void AxeCombosGoOnThroughTreeHitsWhileTheToggleIsOn()
    {
        // 1000 health keeps the tree standing; though the axe resets its chain on tree hits,
        // swings 0.2 s apart climb 0, 1, 2.
        TreeBase tree = Target<TreeBase>("Tree", 1000f);
        Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(_ => Swing(Axe, tree).attack.m_currentAttackCainLevel));
        _enableAxeComboOnTrees.Value = Toggle.Off;
        Assert.Equal(new[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(_ => Swing(Axe, tree, 3f).attack.m_currentAttackCainLevel));
    }

    [Fact]
    public void TheComboSwingAfterAChopHasNoLunge()
    {
        TreeBase tree = Target<TreeBase>("Tree", 1000f);
        // A first swing keeps the 0.5 of root motion Swing adds; the combo swing after a chop gets
        // none and a speed factor of 0.
        Assert.Equal(0.5f, Swing(Axe, tree).lunge);
        (Attack attack, float lunge) = Swing(Axe, tree);
        Assert.Equal((1, 0f, 0f), (attack.m_currentAttackCainLevel, attack.m_speedFactor, lunge));
        Assert.Equal(0.5f, Swing(Axe, tree, 2f).lunge);
        _enableNextSwingLungeSuppressionAfterTreeChop.Value = Toggle.Off;
        Swing(Axe, tree, 3f);
        Assert.Equal(0.5f, Swing(Axe, tree).lunge);
    }

    [Fact]
    public void LungeStaysWhenTheChopIsBehindOrOld()
    {
        TreeBase tree = Target<TreeBase>("Tree", 1000f);
        Swing(Axe, tree);
        // With no target, Swing leaves the tree in front of the old facing, so turning round puts
        // the chop behind.
        player.transform.forward = new Vector3(0f, 0f, -1f);
        Assert.Equal(0.5f, Swing(Axe, null).lunge);
        player.transform.forward = new Vector3(0f, 0f, 1f);

        Swing(Axe, tree, 3f);
        // Without a frame, the clock moves 1.4 s past the chop while Start is told only 0.1 s
        // since the last swing.
        Time.time += 1.3f;
        Assert.Equal(0.5f, Swing(Axe, tree, 0.1f).lunge);

        // Levels 0, 1, 2 and back to 0: the wrap within 1.5 s is a combo swing too.
        Swing(Axe, tree, 3f);
        Swing(Axe, tree);
        Swing(Axe, tree);
        (Attack wrapped, float lunge) = Swing(Axe, tree);
        Assert.Equal((0, 0f), (wrapped.m_currentAttackCainLevel, lunge));
    }

    [Fact]
    public void ChopShowsTheHealthBarForASecond()
    {
        Swing(BattleAxe, Target<TreeBase>("Tree"));
        Assert.Equal((48f, Mid), Bar());
        // Past the second, a frame lets the overlay hide the bar.
        Time.time += 1.1f;
        Engine.RunFrame();
        Assert.Null(Bar());
        _treeHealthUiMode.Value = TreeHealthUiMode.Off;
        Swing(BattleAxe, Target<TreeBase>("Tree"));
        Assert.Null(Bar());
    }

    [Fact]
    public void OnlyTheLocalPlayersChopsShowTheBar()
    {
        // Only World's local player shows the bar; a hit with no attacker shows it too.
        Player other = new GameObject("Other").AddComponent<Player>();
        other.m_rightItem = Axe;
        Hit(Target<TreeBase>("Tree"), other);
        Engine.RunFrame();
        Assert.Null(Bar());
        Hit(Target<TreeBase>("Tree"), null);
        Engine.RunFrame();
        Assert.NotNull(Bar());
    }

    [Fact]
    public void BarColourFollowsTheThirdsOfHealthLeft()
    {
        // Show is called directly with 300 as the maximum, and a full bar is 75 wide.
        TreeBase tree = Target<TreeBase>("Tree", 300f);
        TreeHealthOverlay.Show(tree.m_nview, 300f);
        Engine.RunFrame();
        Assert.Equal(75f, Bar()!.Value.width);
        // Each frame reads the health in the tree's ZDO: exactly two thirds gives the high colour,
        // and exactly one third the middle one.
        tree.m_nview.GetZDO().Set(ZDOVars.s_health, 200f);
        Engine.RunFrame();
        Assert.Equal(_treeHealthHighHpColor.Value, Bar()!.Value.colour);
        tree.m_nview.GetZDO().Set(ZDOVars.s_health, 100f);
        Engine.RunFrame();
        Assert.Equal(Mid, Bar()!.Value.colour);
    }
}
