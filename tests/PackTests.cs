/*
 * Checks pack behaviour with wolves around one player. Six hunting wolves split into five inner
 * ring slots and one outer slot. Attack tokens go only to wolves behind the player until the
 * player is winded, after which every wolf holds one. Tamed wolves following a walking player stay
 * near and mostly behind, rest apart when it stops, and walk in single file in a narrow corridor.
 */
using System.Collections.Generic;
using System.Linq;
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 8: pack hunting; job 13: tamed pack animals following their player.</summary>
public class PackTests : World
{
    private readonly Player player;

    public PackTests() { player = Host.AddPlayer(At(0, 0)); }

    private List<MonsterAI> Wolves(int n, float radius, bool tamed)
    {
        List<MonsterAI> list = new List<MonsterAI>();
        for (int i = 0; i < n; i++)
        {
            // The wolves are spread evenly around the player, offset by 20 degrees. For six wolves
            // that gives bearings of 20, 80, 140, 200, 260 and 320 degrees, measured from +z
            // toward +x.
            float a = (i * 360f / n + 20f) * Mathf.Deg2Rad;
            MonsterAI ai = Host.AddMonster("Wolf", new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius, Host.Melee("Bite", damage: 0.1f));
            if (tamed)
            {
                ai.GetComponent<Character>().m_tamed = true;
                ai.SetFollowTarget(player.gameObject);
            }
            list.Add(ai);
        }
        return list;
    }

    private bool Behind(Character c)
    {
        Vector3 f = player.transform.forward;
        float facing = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        // A wolf counts as behind when its bearing from Brain.AngleAround differs from the
        // player's facing by more than 120 degrees either way. DeltaAngle gives the shortest
        // signed difference, from -180 to 180.
        return Mathf.Abs(Mathf.DeltaAngle(Brain.AngleAround(player.transform.position, c.transform.position), facing)) > 120f;
    }

    [Fact]
    public void APackTakesTwoRingsAndTokensGoBehindUntilTheTargetIsWinded()
    {
        // Six, so that one is left over for the outer ring past the inner five.
        List<MonsterAI> wolves = Wolves(6, 12f, tamed: false);
        Director.Fight fight = null;
        HashSet<Director.Member> held = new HashSet<Director.Member>();
        int grants = 0;
        Host.Run(8f, 0.05f, () =>
        {
            if (!Director.Fights.TryGetValue(player, out fight) || fight.Members.Count < 6) return;
            // A token goes to one, and past that only to those behind the player.
            foreach (Director.Member m in fight.Members.Where(m => m.Token && !held.Contains(m)))
            {
                grants++;
                // A newly granted token passes if its holder is behind the player, or if at most
                // one token holder in all is outside the rear arc.
                Assert.True(Behind(Acc.Char(m.Ai)) || fight.Members.Count(o => o.Token && !Behind(Acc.Char(o.Ai))) <= 1);
            }
            // Held is rebuilt every tick, so a token that is dropped and later granted again is
            // counted as a new grant.
            held = new HashSet<Director.Member>(fight.Members.Where(m => m.Token));
            // Before the player is winded, all six wolves may never hold tokens at once.
            Assert.True(held.Count < 6);
        });
        Assert.True(grants > 1);
        Assert.Equal(6, fight.Members.Count);
        Assert.Equal(5, fight.Members.Count(m => m.HasSlot && !m.Outer));
        Assert.Equal(1, fight.Members.Count(m => m.HasSlot && m.Outer));

        // Winded, though standing: the whole pack is let in.
        player.m_stamina = 10f;
        Host.Run(0.5f);
        Assert.All(fight.Members, m => Assert.True(m.Token));
    }

    [Fact]
    public void FollowersRoamBehindAWalkerAndRestApartWhenItStops()
    {
        List<MonsterAI> wolves = Wolves(2, 4f, tamed: true);
        player.SetMoveDir(Vector3.forward);
        int behind = 0, samples = 0;
        Host.Run(24f, 0.05f, () =>
        {
            // If the clock starts near zero, this skips the first 4 s, while the wolves close in
            // from their spawn points.
            if (Time.time % 100f < 4f) return;
            foreach (MonsterAI w in wolves)
            {
                Character c = w.GetComponent<Character>();
                float d = Utils.DistanceXZ(c.transform.position, player.transform.position);
                // Every wolf must stay between 0.9 and 14 m from the player at every sample.
                Assert.InRange(d, 0.9f, 14f);
                Vector3 rel = c.transform.position - player.transform.position;
                // The player walks along +z, so a negative relative z means the wolf is behind it.
                if (rel.z < 0f) behind++;
                samples++;
            }
        });
        Assert.True(behind > samples / 2);

        player.SetMoveDir(Vector3.zero);
        Host.Run(10f);
        Character a = wolves[0].GetComponent<Character>(), b = wolves[1].GetComponent<Character>();
        foreach (Character c in new[] { a, b })
        {
            // At rest each wolf must be 3 to 9.5 m from the player, which is the 8.5 m limit with
            // 1 m slack.
            Assert.InRange(Utils.DistanceXZ(c.transform.position, player.transform.position), 3f, 8.5f + 1f);
            Assert.True(c.GetVelocity().magnitude < 0.5f);
        }
        // The two wolves must rest at least 1.3 m apart, which is 1.6 m less 0.3 m slack.
        Assert.True(Utils.DistanceXZ(a.transform.position, b.transform.position) >= 1.6f - 0.3f);
    }

    [Fact]
    public void FollowersFileBehindInAClosedPlace()
    {
        // A corridor 5 m wide of 4 m wall sections: there are always four walls about the player.
        for (float z = -12f; z < 40f; z += 4f)
            foreach (float x in new[] { -2.75f, 2.75f })
                Host.AddBox("wall", new Vector3(x, 1.5f, z + 2f), new Vector3(0.5f, 3f, 4f));
        List<MonsterAI> wolves = new List<MonsterAI>
        {
            Host.AddMonster("Wolf", At(1.5f, -2f), Host.Melee("Bite")),
            Host.AddMonster("Wolf", At(-1.5f, -2f), Host.Melee("Bite")),
        };
        foreach (MonsterAI w in wolves)
        {
            w.GetComponent<Character>().m_tamed = true;
            w.SetFollowTarget(player.gameObject);
        }
        player.SetMoveDir(Vector3.forward);
        Host.Run(8f);
        List<float> back = wolves.Select(w => player.transform.position.z - w.transform.position.z).OrderBy(d => d).ToList();
        // In file along the trail: 2.5 m plus both radii behind, trailing the walker by a step or
        // two, and the next 2 m further.
        Assert.InRange(back[0], 3.5f - 1f, 3.5f + 3f);
        // The second wolf must trail the first by 1.5 to 3 m, which is the 2 m spacing with slack.
        Assert.InRange(back[1] - back[0], 1.5f, 3f);
        // Both wolves must end within 0.8 m of the centre line instead of side by side at their
        // ±1.5 m start.
        Assert.All(wolves, w => Assert.InRange(w.transform.position.x, -0.8f, 0.8f));
    }
}
