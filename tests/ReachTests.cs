/*
 * Checks the plug-in's learned reach. One finished swing must record its windup and reach for that
 * monster and weapon. A temporary Harmony postfix then logs every DoAttack call, its result, and
 * the gap to the target's edge. Calls must fail while that gap is beyond the blade's real reach,
 * and the ordinary club must still succeed.
 */
using System.Collections.Generic;
using HarmonyLib;
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 4: reach learned from the monster's own swings, and swings held until in reach.</summary>
public class ReachTests : World
{
    private class Call
    {
        public MonsterAI Ai;
        public bool Result;
        public float Gap;
    }

    /// <summary>
    /// The list is static because the postfix Seen is static and has no instance to write to. The
    /// list is cleared before each use.
    /// </summary>
    private static readonly List<Call> calls = new List<Call>();

    /// <summary>
    /// Harmony fills __instance and __result by name. The gap is the horizontal distance less the
    /// target's radius.
    /// </summary>
    private static void Seen(MonsterAI __instance, Character target, bool __result)
    {
        float gap = Utils.DistanceXZ(__instance.transform.position, target.transform.position) - target.GetRadius();
        calls.Add(new Call { Ai = __instance, Result = __result, Gap = gap });
    }

    [Fact]
    public void FirstSwingTeachesReachAndWindup()
    {
        Host.AddPlayer(At(0, 0));
        ItemDrop.ItemData club = Host.Melee("LearnClub", windup: 0.6f);
        MonsterAI ai = Host.AddMonster("Learner", At(0, 1.8f), club);
        Humanoid h = ai.GetComponent<Humanoid>();
        Host.Run(0.05f);
        Assert.True(h.InAttack());
        // No swing is counted while the first is still mid-attack. One is counted once it has
        // ended.
        Assert.Equal(0, Reach.Get(h, club).N);
        Host.Run(1f);
        Reach.Info info = Reach.Get(h, club);
        Assert.Equal(1, info.N);
        Assert.Equal(0.6f, info.Windup, 2);
        // The hand sits 0.5 m ahead; the swing sweeps its range and width past it.
        Assert.Equal(0.5f + 1.5f + 0.2f, info.Reach, 1);
    }

    [Fact]
    public void DoAttackFailsUntilTheGapIsInsideReach()
    {
        Player player = Host.AddPlayer(At(0, 0));
        // The game would swing from 3 m off, but the blade reaches 1.7 m from the body.
        ItemDrop.ItemData blade = Host.Melee("ShortBlade", range: 3f);
        blade.m_shared.m_attack.m_attackRange = 1f;
        MonsterAI far = Host.AddMonster("Fencer", At(0, 3.8f), blade);
        MonsterAI near = Host.AddMonster("Fencer", At(0, -2.7f), Host.Melee("Club"));
        Harmony observe = new Harmony("tests.observe");
        observe.Patch(AccessTools.Method(typeof(MonsterAI), "DoAttack"), postfix: new HarmonyMethod(typeof(ReachTests), nameof(Seen)));
        calls.Clear();
        // The finally block removes the observer even if the run throws, so later tests never call
        // Seen.
        try { Host.Run(1.5f); }
        finally { observe.UnpatchAll("tests.observe"); }
        Assert.Contains(calls, c => c.Ai == far && !c.Result && c.Gap > 1.7f);
        // No call may succeed while the gap is over 1.6 m, which is the 1.7 m reach less 0.15 m,
        // plus 0.05 m slack.
        Assert.DoesNotContain(calls, c => c.Ai == far && c.Result && c.Gap > 1.7f - 0.15f + 0.05f);
        Assert.Contains(calls, c => c.Ai == near && c.Result);
    }
}
