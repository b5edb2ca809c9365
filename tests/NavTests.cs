/*
 * Builds small scenes of boxes and checks the plug-in's navigation. A flyer whose line to the
 * player is blocked flies around it low, while one with a clear line keeps the game's own mode. A
 * thin beam across a gap gets one navmesh link per agent type until it is destroyed, and gets none
 * when it is wide enough for the navmesh to cover. Monsters walk onto the beam or mount it to
 * cross the gap, and stair pieces are kept off the navmesh while a floor of the same shape is not.
 */
using System.Collections.Generic;
using System.Linq;
using Instinct;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

/// <summary>Job 9: flyers round what blocks them; job 10: bridges and beams; job 11: no-climb.</summary>
public class NavTests : World
{
    private static MonsterAI Flyer(Vector3 at)
    {
        MonsterAI ai = Host.AddMonster("Bat", at, Host.Melee("Bite", damage: 0.1f));
        Character me = ai.GetComponent<Character>();
        me.m_flying = true;
        me.m_height = 0.8f;
        // At 30 m, the hearing range is twice the 15 m these tests start the flyer from.
        ai.m_hearRange = 30f;
        return ai;
    }

    [Fact]
    public void ABlockedFlyerFollowsTheGroundPathLow()
    {
        Player player = Host.AddPlayer(At(0, 0));
        // An overhang: the line from up high is blocked, the ground beneath it is open.
        Host.AddBox("overhang", new Vector3(0f, 4.1f, 5f), new Vector3(12f, 3.8f, 2f));
        // The box spans y 2.2 to 6 and z 4 to 6, so a flyer starting at height 5 and z 15 meets it
        // head on, while everything below 2.2 m is open.
        MonsterAI ai = Flyer(new Vector3(0f, 5f, 15f));
        Character me = ai.GetComponent<Character>();
        List<float> under = new List<float>();
        Host.Run(8f, 0.05f, () =>
        {
            Vector3 p = me.transform.position;
            // Samples are taken only while the plug-in reports fly_around and the flyer has passed
            // z 6, the overhang's near face.
            if (Mode(ai) == "fly_around" && p.z < 6f) under.Add(p.y);
        });
        Assert.NotEmpty(under);
        // Heights must stay between 1.0 and 1.7 m, which is the 1.1 to 1.6 band with 0.1 m slack
        // and well under the overhang's 2.2 m underside.
        Assert.All(under, y => Assert.InRange(y, 1.1f - 0.1f, 1.6f + 0.1f));
        Assert.True(Utils.DistanceXZ(me.transform.position, player.transform.position) < 3f);
    }

    [Fact]
    public void AFlyerWithAClearLineIsLeftToTheGame()
    {
        Host.AddPlayer(At(0, 0));
        MonsterAI ai = Flyer(new Vector3(0f, 5f, 15f));
        HashSet<string> modes = new HashSet<string>();
        Host.Run(3f, 0.05f, () => modes.Add(Mode(ai)));
        // Empty mode readings are dropped, so the set must hold fly_vanilla and nothing else.
        modes.Remove("");
        Assert.Equal(new[] { "fly_vanilla" }, modes);
    }

    /// <summary>Two cliffs 4 m high with a 4 m gap, and a beam across it level with their tops.</summary>
    private static GameObject Gap(float width = 0.4f)
    {
        // The cliffs span x -22 to -2 and 2 to 22, leaving a 4 m gap. The beam runs from x -3 to 3
        // with its top at 4.0, so it rests 1 m onto each cliff top.
        Host.AddBox("cliff", new Vector3(-12f, 2f, 0f), new Vector3(20f, 4f, 20f));
        Host.AddBox("cliff", new Vector3(12f, 2f, 0f), new Vector3(20f, 4f, 20f));
        return Host.AddBox("beam", new Vector3(0f, 3.9f, 0f), new Vector3(6f, 0.2f, width), layer: "piece", piece: true);
    }

    [Fact]
    public void ABeamGetsALinkPerAgentTypeUntilItIsRemoved()
    {
        GameObject beam = Gap();
        // The walkway box comes after a small peg box inside it on the same piece.
        BoxCollider peg = beam.GetComponent<BoxCollider>();
        // The full-size box is added second and the first box then shrinks to a 0.4 m peg, so the
        // walkway has to be found even though it is not the first BoxCollider.
        beam.AddComponent<BoxCollider>().size = peg.size;
        peg.size = new Vector3(0.4f, 0.2f, 0.4f);
        Host.AddPlayer(new Vector3(8f, 4f, 0f));
        Host.AddMonster("Goblin", new Vector3(-8f, 4f, 3f), Host.Melee("Club"));
        // The Wolf agent type adds a second agent type, which is why two links are expected.
        Host.AddMonster("Greyling", new Vector3(-8f, 4f, -3f), Host.Melee("Club")).m_pathAgentType = Pathfinding.AgentType.Wolf;
        Host.Run(6f);
        Assert.Single(NavLinks.Beams);
        List<NavMeshLinkData> links = NavMesh.Links;
        Assert.Equal(2, links.Count);
        Assert.Equal(2, links.Select(l => l.agentTypeID).Distinct().Count());
        // Each link must cross the gap, so its ends have x values of opposite sign, and both ends
        // must sit near the 4 m tops, above 3.5.
        Assert.All(links, l => Assert.True(l.startPosition.x * l.endPosition.x < 0f && l.startPosition.y > 3.5f && l.endPosition.y > 3.5f));

        Object.Destroy(beam);
        Host.Run(6f);
        Assert.Empty(NavMesh.Links);
        Assert.Empty(NavLinks.Beams);
    }

    [Fact]
    public void NoLinkWhereTheGroundAlreadyWalks()
    {
        // A beam wider than an agent: the navmesh walks along its top.
        Gap(width: 1f);
        Host.AddPlayer(new Vector3(8f, 4f, 0f));
        Host.AddMonster("Goblin", new Vector3(-8f, 4f, 3f), Host.Melee("Club"));
        Host.Run(6f);
        Assert.Single(NavLinks.Beams);
        Assert.Empty(NavMesh.Links);
    }

    [Fact]
    public void MonstersWalkAndMountTheBeamTowardTheirTarget()
    {
        Gap();
        Host.AddPlayer(new Vector3(8f, 4f, 0f));
        // The walker starts at x -1, already over the gap on the beam. The mounter starts on the
        // left cliff, 1.5 m to the side of the beam's line, so only it has to get on first.
        MonsterAI walker = Host.AddMonster("Goblin", new Vector3(-1f, 4f, 0f), Host.Melee("Club"));
        MonsterAI mounter = Host.AddMonster("Goblin", new Vector3(-6f, 4f, 1.5f), Host.Melee("Club"));
        HashSet<string> walked = new HashSet<string>(), mounted = new HashSet<string>();
        Host.Run(6f, 0.05f, () => { walked.Add(Mode(walker)); mounted.Add(Mode(mounter)); });
        Assert.Contains("beam", walked);
        Assert.Contains("mount", mounted);
        Assert.Contains("beam", mounted);
        foreach (MonsterAI m in new[] { walker, mounter })
        {
            // An x past 2 puts each monster on the right cliff, and a y above 3.5 shows it did not
            // drop into the gap.
            Assert.True(m.transform.position.x > 2f);
            Assert.True(m.transform.position.y > 3.5f);
        }
    }

    [Fact]
    public void StairTopsAreLeftOffTheNavmesh()
    {
        // Both boxes are the same 2 m by 1 m block with its top at y 1 and differ only by name, so
        // the results below turn on the stair name.
        Host.AddBox("stair_wood", new Vector3(5f, 0.5f, 0f), new Vector3(2f, 1f, 2f), layer: "piece", piece: true);
        Host.AddBox("floor_2x2", new Vector3(-5f, 0.5f, 0f), new Vector3(2f, 1f, 2f), layer: "piece", piece: true);
        Host.Run(0.05f);
        NavMeshQueryFilter f = new NavMeshQueryFilter { areaMask = NavMesh.AllAreas };
        Assert.False(NavMesh.SamplePosition(new Vector3(5f, 1f, 0f), out _, 0.3f, f));
        Assert.True(NavMesh.SamplePosition(new Vector3(-5f, 1f, 0f), out NavMeshHit hit, 0.3f, f));
        Assert.Equal(1f, hit.position.y, 2);
    }
}
