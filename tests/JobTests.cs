using System;
using System.Collections.Generic;
using System.Linq;
using ChiikawaCompany;
using UnityEngine;
using Xunit;

// The stand-in world is one static scene, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests {
    /// <summary>
    /// These are the values currentBehaviourStateIndex reports, under the tests' own names;
    /// Chiikawa's flight after a hit also shows up as Chase.
    /// </summary>
    const int Friendly = 0, Angry = 1, Chase = 2, Attack = 3;

    /// <summary>
    /// Runs frames with a player who stands still until the condition holds or the time is up.
    /// </summary>
    static bool RunUntil(Func<bool> condition, float seconds) {
        // The condition is checked before each step, so a condition already true returns at once
        // without advancing time. The final check after the loop covers the step that crossed the
        // deadline.
        for(float end = Time.time + seconds; Time.time < end; Engine.Step(Scene.FrameTime)) if(condition()) return true;
        return condition();
    }
    /// <summary>
    /// The condition never holds, so this always steps for the full time.
    /// </summary>
    static void Run(float seconds) => RunUntil(() => false, seconds);
    /// <summary>
    /// Counting the PlushItem objects the scene finds is how the tests detect a drop.
    /// </summary>
    static PlushItem[] Plushes() => UnityEngine.Object.FindObjectsOfType<PlushItem>();

    [Fact]
    public void ChiikawaGuidesToTheMostValuableReachableScrap() {
        var scene = new Scene(ChiikawaAI.Character.Chiikawa);
        var chiikawa = scene.enemy; var goldBar = scene.scrap[1];
        // Reaching Angry is how the test sees Chiikawa arrive at the scrap it guides to.
        Assert.True(RunUntil(() => chiikawa.currentBehaviourStateIndex == Angry, 5f));
        Vector3 toItem = goldBar.transform.position - chiikawa.transform.position;
        // The creature must stop within 1.25 units of the bar and face it to within 1 degree.
        Assert.True(toItem.magnitude <= 1.25f);
        Assert.True(Vector3.Angle(chiikawa.transform.forward, toItem) < 1f);
        Assert.Equal("Chiikawa_Happy", Assert.Single(chiikawa.creatureVoice.played).name);
        Assert.Equal("Gold bar ($90)", chiikawa.GuideDescription);
    }

    [Fact]
    public void ChiikawaFleesFromItsAttackerFor12Seconds() {
        var scene = new Scene(ChiikawaAI.Character.Chiikawa);
        var chiikawa = scene.enemy;
        Run(0.5f);
        float before = Vector3.Distance(chiikawa.transform.position, scene.player.transform.position);
        chiikawa.HitEnemy(1, scene.player);
        Assert.Equal("Chiikawa_Original_Fear_Squeal", chiikawa.creatureVoice.played.Last().name);
        Run(3f);
        Assert.Equal(Chase, chiikawa.currentBehaviourStateIndex);
        Assert.True(Vector3.Distance(chiikawa.transform.position, scene.player.transform.position) > before + 3f);
        // Three seconds have already passed, so no return by 11.5 s and a return within the next
        // second puts the switch between 11.5 and 12.5 s after the hit.
        Assert.False(RunUntil(() => chiikawa.currentBehaviourStateIndex == Friendly, 8.5f));
        Assert.True(RunUntil(() => chiikawa.currentBehaviourStateIndex == Friendly, 1f));
    }

    [Fact]
    public void UsagiSeesThePlayerChasesAndAttacksFor30() {
        var scene = new Scene(ChiikawaAI.Character.Usagi);
        var usagi = scene.enemy;
        Assert.True(RunUntil(() => usagi.currentBehaviourStateIndex == Angry, 1f));
        Assert.True(RunUntil(() => usagi.currentBehaviourStateIndex == Chase, 2.5f));
        // Each stage has its own bound: Angry within 1 s, then Chase within 2.5 s, then Attack
        // within 3 s.
        Assert.True(RunUntil(() => usagi.currentBehaviourStateIndex == Attack, 3f));
        Run(1f);
        // One second of attacking takes 100 down to 70, so exactly one hit of 30 lands.
        Assert.Equal(70, scene.player.health);
    }

    [Fact]
    public void HachiwareShowsBehindItsPlayerAndAfterThreeNoticedVisitsAttacksFor40() {
        var scene = new Scene(ChiikawaAI.Character.Hachiware);
        var hachiware = scene.enemy; var renderer = hachiware.GetComponent<Renderer>();
        // A single frame is enough for Hachiware to hide its renderer and collider and to mute its
        // voice.
        Engine.Step(Scene.FrameTime);
        Assert.False(renderer.enabled);
        Assert.False(hachiware.GetComponent<Collider>().enabled);
        Assert.True(hachiware.creatureVoice.mute);
        Assert.True(RunUntil(() => renderer.enabled, 7f));
        // It appears at a point the player cannot see with these arguments, that is, behind them.
        Assert.False(scene.player.HasLineOfSightToPosition(hachiware.transform.position + Vector3.up * 0.4f, 70f, 25));
        // From here the player turns to look at each visit, as the example's player does.
        int visits = 0;
        // scene.Play() steps a frame with the player turning to look. The loop stops at 60 s of
        // game time or at the first damage.
        for(bool shown = true; Time.time < 60f && scene.player.health == 100; scene.Play()) {
            // Only hidden-to-shown changes count. Because shown starts true, the visit already on
            // screen is not counted, so 2 counted visits plus that one make three, and 100 - 40 =
            // 60.
            if(renderer.enabled && !shown) visits++;
            shown = renderer.enabled;
        }
        Assert.Equal(60, scene.player.health);
        Assert.Equal(2, visits);
    }

    [Fact]
    public void AnimationFollowsMovementHitsAndDeath() {
        var scene = new Scene(ChiikawaAI.Character.Chiikawa);
        var animator = scene.enemy.creatureAnimator;
        Assert.True(RunUntil(() => animator.state == "Walk", 1f));
        scene.enemy.HitEnemy(1, scene.player);
        Engine.Step(Scene.FrameTime);
        // Chiikawa has 2 HP, so the first hit of 1 gives Hit and the second gives Die.
        Assert.Equal("Hit", animator.state);
        scene.enemy.HitEnemy(1, scene.player);
        Engine.Step(Scene.FrameTime);
        Assert.Equal("Die", animator.state);
    }

    [Fact]
    public void AKilledCreatureTurnsIntoItsOwnPlush() {
        var scene = new Scene(ChiikawaAI.Character.Usagi);
        Engine.Step(Scene.FrameTime);
        // A force of 2 empties Usagi's health in one hit.
        scene.enemy.HitEnemy(2, scene.player);
        Assert.True(scene.enemy.isEnemyDead);
        Run(1.8f);
        Assert.Empty(Plushes());
        // The plush must appear between 1.8 and 1.9 s after the kill.
        Run(0.1f);
        var plush = Assert.Single(Plushes());
        // Entry 2 of PlushDrops is Usagi's; the later test removes it with Take(2).
        Assert.Same(ChiikawaAI.PlushDrops[2], plush.itemProperties);
        Assert.InRange(plush.scrapValue, 30, 60);
        Assert.Equal(0.15f, plush.transform.position.y, 3);
        Assert.True(plush.IsSpawned && plush.isInFactory);
        Assert.False(scene.enemy.gameObject.activeInHierarchy);
    }

    [Fact]
    public void AStunnedUsagiInAttackRangeDealsNoDamageAndStandsStill() {
        var scene = new Scene(ChiikawaAI.Character.Usagi);
        var usagi = scene.enemy;
        usagi.transform.position = new Vector3(0f, 0f, 1f);
        // A nonzero stunnedIndefinitely counts as stunned even while in Attack.
        usagi.stunnedIndefinitely = 1;
        usagi.SwitchToBehaviourState(Attack);
        Run(1.5f);
        Assert.Equal(100, scene.player.health);
        // z staying at 1 shows it did not move toward the player.
        Assert.Equal(1f, usagi.transform.position.z, 3);
    }

    [Fact]
    public void GuidingSkipsHeldAndShipScrapAndNeedsAPlayerNear() {
        var scene = new Scene(ChiikawaAI.Character.Chiikawa);
        // Scrap in the ship room is skipped, so the gold bar loses to the brass bell.
        scene.scrap[1].isInShipRoom = true;
        Run(0.3f);
        Assert.Equal("Brass bell ($40)", scene.enemy.GuideDescription);
        // Picking the target up makes it rescan at once, not after 3 s.
        scene.scrap[0].isHeld = true;
        // The half-second bound is what proves the rescan is immediate and not the 3 s one.
        Assert.True(RunUntil(() => scene.enemy.GuideDescription == "Sin objetivo accesible", 0.5f));

        scene = new Scene(ChiikawaAI.Character.Chiikawa);
        // At z -8 the player is too far away, so there is no target and Chiikawa stays at its
        // start, z 3.
        scene.player.transform.position = new Vector3(0f, 0f, -8f);
        Run(2f);
        Assert.Equal("Sin objetivo accesible", scene.enemy.GuideDescription);
        Assert.Equal(3f, scene.enemy.transform.position.z, 3);
    }

    [Fact]
    public void TheHappySoundComesOncePer15SecondsAndCanBeReplaced() {
        var scene = new Scene(ChiikawaAI.Character.Chiikawa);
        Assert.True(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Angry, 5f));
        // A second arrival, at the brass bell, within 15 s stays silent.
        scene.scrap[1].isHeld = true;
        Assert.True(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Friendly, 0.5f));
        Assert.True(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Angry, 8f));
        // Both arrivals fall within 15 s, so only the first happy clip plays.
        Assert.Single(scene.enemy.creatureVoice.played);

        scene = new Scene(ChiikawaAI.Character.Chiikawa);
        // When the override is set, it replaces the happy clip for the next arrival.
        ChiikawaAI.HappySoundOverride = AudioClip.Create("override", 1, 1, 22050, false);
        Assert.True(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Angry, 5f));
        Assert.Same(ChiikawaAI.HappySoundOverride, Assert.Single(scene.enemy.creatureVoice.played));
    }

    [Fact]
    public void UsagiGivesUpFiveSecondsAfterLosingSight() {
        var scene = new Scene(ChiikawaAI.Character.Usagi);
        Assert.True(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Chase, 2.5f));
        // At z -14.5 the player is out of sight, so Usagi must give up between 4.7 and 5.3 s.
        scene.player.transform.position = new Vector3(0f, 0f, -14.5f);
        Assert.False(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Friendly, 4.7f));
        Assert.True(RunUntil(() => scene.enemy.currentBehaviourStateIndex == Friendly, 0.6f));
    }

    [Fact]
    public void HachiwareOwnedByARemotePlayerCanStayHiddenHere() {
        var scene = new Scene(ChiikawaAI.Character.Hachiware);
        scene.player.actualClientId = 1;
        ChiikawaAI.HachiwareVisibleToEveryone = false;
        Run(0.5f);
        Assert.Equal(1ul, scene.enemy.OwnerClientId);
        // The remote owner's AI shows it; its state reaches this client.
        scene.enemy.SwitchToBehaviourState(Angry);
        Engine.Step(Scene.FrameTime);
        // With the flag off, a state reached through the owner does not show Hachiware on this
        // client; turning the flag on shows it on the next frame.
        Assert.False(scene.enemy.GetComponent<Renderer>().enabled);
        ChiikawaAI.HachiwareVisibleToEveryone = true;
        Engine.Step(Scene.FrameTime);
        Assert.True(scene.enemy.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void AHitOfForceZeroChangesNothing() {
        var scene = new Scene(ChiikawaAI.Character.Chiikawa);
        Run(0.5f);
        // A force of 0 must leave HP, state, voice and animation untouched.
        scene.enemy.HitEnemy(0, scene.player);
        Engine.Step(Scene.FrameTime);
        Assert.Equal(2, scene.enemy.enemyHP);
        Assert.Equal(Friendly, scene.enemy.currentBehaviourStateIndex);
        Assert.Empty(scene.enemy.creatureVoice.played);
        Assert.NotEqual("Hit", scene.enemy.creatureAnimator.state);
    }

    [Fact]
    public void PlushDropsFailSafelyAndComeAtOnceOnADestroyKill() {
        // A missing definition logs an error and leaves the body.
        var scene = new Scene(ChiikawaAI.Character.Usagi);
        var errors = new List<string>();
        // The handler collects only error-level log lines, so the check below sees exactly one.
        Application.logMessageReceived += (line, stackTrace, type) => { if(type == LogType.Error) errors.Add(line); };
        // Keeping only the first two entries removes Usagi's definition.
        ChiikawaAI.PlushDrops = ChiikawaAI.PlushDrops.Take(2).ToArray();
        Engine.Step(Scene.FrameTime);
        scene.enemy.HitEnemy(2, scene.player);
        Run(2f);
        Assert.Contains("missing plush drop definition for Usagi", Assert.Single(errors));
        // With no definition, the body stays active in the hierarchy.
        Assert.True(scene.enemy.gameObject.activeInHierarchy);

        // Nothing drops in the ship phase.
        scene = new Scene(ChiikawaAI.Character.Usagi);
        // In the ship phase a kill drops no plush at all.
        StartOfRound.Instance.inShipPhase = true;
        Engine.Step(Scene.FrameTime);
        scene.enemy.HitEnemy(2, scene.player);
        Run(2f);
        Assert.Empty(Plushes());

        // A destroy-kill drops at once, before the body goes.
        scene = new Scene(ChiikawaAI.Character.Usagi);
        scene.enemy.enemyHP = 0;
        // Passing true to KillEnemy makes it drop at once, with no delay, before the body is
        // deactivated.
        scene.enemy.KillEnemy(true);
        Assert.Single(Plushes());
        Assert.False(scene.enemy.gameObject.activeInHierarchy);
    }
}
