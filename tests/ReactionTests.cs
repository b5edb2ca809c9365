/*
 * Checks how monsters react, with the plug-in's chance and style settings pinned to fixed values.
 * A heavy hit makes a monster step out, mostly sideways and a little back. A drawn bow aimed at it
 * makes it dodge, and a target behind it is turned to before it moves. A block leaves it to the
 * game after half a second, and a defender stays on its radius around its post.
 */
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 6: reactions to hits, bows, a target behind, blocks, and the styles.</summary>
public class ReactionTests : World
{
    private readonly Player player;

    public ReactionTests() { player = Host.AddPlayer(At(0, 0)); }

    [Fact]
    public void AHeavyHitSendsItOnAStepBack()
    {
        // The chance is fixed at 1 so that the step back does not rest on a random roll.
        Plugin.RetreatChance = new Plugin.Fixed<float>(1f);
        // With more monsters than tokens, the token it gives up on the step goes to another.
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 5), Host.Melee("Club"));
        Host.AddMonster("Goblin", At(5, 0), Host.Melee("Club"));
        Host.AddMonster("Goblin", At(-5, 0), Host.Melee("Club"));
        Character me = ai.GetComponent<Character>();
        Host.Run(0.3f);
        me.Damage(13f, player);
        Host.Run(0.1f);
        Assert.NotEqual(2, Brain.States[ai].AfterKind);
        me.Damage(16f, player);
        // Nothing runs between the damage and this check, so AfterKind 2 must be set during the
        // second Damage call itself. The earlier 13-point hit did not set it.
        Assert.Equal(2, Brain.States[ai].AfterKind);
        Host.Run(0.5f);
        // Mostly sideways and a little back.
        Assert.Equal("step_out", Mode(ai));
        Vector3 v = me.GetVelocity(), line = (me.transform.position - player.transform.position).normalized;
        float back = Vector3.Dot(v, line);
        Assert.True(back > 0f);
        // Back is the velocity along the line away from the player, and the sideways remainder
        // must be more than twice it. For example, 1 m/s back needs over 2 m/s sideways.
        Assert.True((v - line * back).magnitude > 2f * back);
    }

    [Fact]
    public void ABowDrawnAtItMakesItDodgeSideways()
    {
        Plugin.DodgeChance = new Plugin.Fixed<float>(1f);
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 12), Host.Melee("Club"));
        Character me = ai.GetComponent<Character>();
        Host.Run(0.3f);
        Assert.NotEqual("dodge", Mode(ai));
        player.m_drawPercentage = 0.8f;
        // The bow is held at 0.8 draw and aimed from the player's eye at the goblin's centre.
        player.SetLookDir(me.GetCenterPoint() - player.m_eye.position);
        Vector3 from = me.transform.position;
        Host.Run(0.1f);
        Assert.Equal("dodge", Mode(ai));
        Host.Run(0.5f);
        Vector3 moved = me.transform.position - from;
        // The goblin stands on the z axis, so moving more than 0.5 m in x is a sideways dodge.
        Assert.True(Mathf.Abs(moved.x) > 0.5f);
    }

    [Fact]
    public void ATargetBehindIsFacedFirst()
    {
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 3), Host.Melee("Club"));
        Character me = ai.GetComponent<Character>();
        // Facing +z from z 3 turns the goblin's back to the player at the origin.
        me.transform.rotation = Quaternion.LookRotation(Vector3.forward);
        Host.Run(0.1f);
        Assert.Equal("turn", Mode(ai));
        // The horizontal velocity must be zero while it turns, and only y may be non-zero.
        Assert.Equal(Vector3.zero, me.GetVelocity() - new Vector3(0f, me.GetVelocity().y, 0f));
        Host.Run(1f);
        // A dot product over 0.9 means it faces within about 26 degrees of the player.
        Assert.True(Vector3.Dot(me.transform.forward, (player.transform.position - me.transform.position).normalized) > 0.9f);
    }

    [Fact]
    public void ABlockLeavesItToTheGameAfterHalfASecond()
    {
        MonsterAI ai = Host.AddMonster("Goblin", At(0, 6), Host.Melee("Club"));
        Host.Run(1f);
        player.m_blocking = true;
        Host.Run(0.4f);
        // LastActive within 0.06 s of now means the plug-in is still acting 0.4 s into the block.
        Assert.True(Time.time - Brain.States[ai].LastActive < 0.06f);
        Host.Run(0.2f);
        float last = Brain.States[ai].LastActive;
        Host.Run(1f);
        // LastActive is unchanged from 0.6 s onward, so the plug-in has stopped acting after the
        // half second.
        Assert.Equal(last, Brain.States[ai].LastActive);
    }

    [Fact]
    public void ADefenderHoldsAPostOnItsRadius()
    {
        Plugin.Styles = new Plugin.Fixed<string>("Warden=defend");
        MonsterAI ai = Host.AddMonster("Warden", At(0, 25), Host.Melee("Club"));
        Character me = ai.GetComponent<Character>();
        Host.Run(10f);
        Assert.Equal("defend", Mode(ai));
        // The distance from the post must be within 1 m of DefendRadius, and x within 1 m of 0
        // rules out other points on that circle.
        Assert.InRange(Utils.DistanceXZ(me.transform.position, At(0, 25)), Plugin.DefendRadius.Value - 1f, Plugin.DefendRadius.Value + 1f);
        Assert.InRange(me.transform.position.x, -1f, 1f);
    }
}
