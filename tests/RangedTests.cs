using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Instinct;
using UnityEngine;
using Xunit;

/// <summary>Job 7: ranged fighters, harass, the suppressor, and flushing out a hidden target.</summary>
public class RangedTests : World
{
    private readonly Player player;

    public RangedTests() { player = Host.AddPlayer(At(0, 0)); }

    private bool Clear(Character c) => !Physics.Linecast(c.m_eye.position, player.GetCenterPoint(), LayerMask.GetMask("Default", "static_solid"));

    private static MonsterAI Fighter(Vector3 at, out ItemDrop.ItemData club, out ItemDrop.ItemData bow)
    {
        club = Host.Melee("Club", damage: 0.1f);
        bow = Host.Bow("Bow");
        return Host.AddMonster("Goblin", at, club, bow);
    }

    [Fact]
    public void ArchersKeepTheirRingsAndShootFromThem()
    {
        Plugin.Harass = new Plugin.Fixed<bool>(false);
        // The default style's ring is 0.6 of range; the far style's 0.85, held inside the 0.8 it may loose from.
        MonsterAI[] archers = { Host.AddMonster("Archer", At(0, 30), Host.Bow("Bow")), Host.AddMonster("GoblinArcher", At(0, -30), Host.Bow("Bow")) };
        float[] rings = { Mathf.Clamp(20f * 0.6f, 3f + 2f, 20f * 0.8f - 1f), Mathf.Clamp(20f * 0.85f, 3f + 2f, 20f * 0.8f - 1f) };
        int[] shots = new int[2];
        bool[] was = new bool[2];
        List<float>[] waiting = { new List<float>(), new List<float>() };
        Host.Run(20f, 0.05f, () =>
        {
            for (int i = 0; i < 2; i++)
            {
                Humanoid me = archers[i].GetComponent<Humanoid>();
                if (me.InAttack() && !was[i]) shots[i]++;
                was[i] = me.InAttack();
                if (Time.time % 100f > 10f && Mode(archers[i]) == "wait") waiting[i].Add(Utils.DistanceXZ(me.transform.position, player.transform.position));
            }
        });
        Assert.True(player.GetHealth() < player.GetMaxHealth());
        Assert.All(shots, n => Assert.True(n >= 3));
        for (int i = 0; i < 2; i++)
        {
            Assert.NotEmpty(waiting[i]);
            // It closed from 30 m to shoot, and keeps working in toward its ring between shots.
            float ring = rings[i] + player.GetRadius();
            Assert.All(waiting[i], d => Assert.InRange(d, ring - 1f, ring + 2f));
        }
    }

    /// <summary>The weapon the game's loop works with, each monster's last pick.</summary>
    private static readonly Dictionary<MonsterAI, ItemDrop.ItemData> picked = new Dictionary<MonsterAI, ItemDrop.ItemData>();

    private static void Picked(MonsterAI __instance, ItemDrop.ItemData __result) { picked[__instance] = __result; }

    [Fact]
    public void BenchedMembersHarassFromTheirSlots()
    {
        // A ring inside 8 m, where the game's own pick would be the club.
        Plugin.HarassRing = new Plugin.Fixed<float>(0.3f);
        Harmony observe = new Harmony("tests.observe");
        observe.Patch(AccessTools.Method(typeof(MonsterAI), "SelectBestAttack"), postfix: new HarmonyMethod(typeof(RangedTests), nameof(Picked)));
        picked.Clear();
        List<MonsterAI> all = new List<MonsterAI>();
        Dictionary<MonsterAI, ItemDrop.ItemData> bows = new Dictionary<MonsterAI, ItemDrop.ItemData>();
        for (int i = 0; i < 4; i++)
        {
            float a = i * 90f * Mathf.Deg2Rad;
            MonsterAI ai = Fighter(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * (12f + i), out _, out ItemDrop.ItemData bow);
            all.Add(ai);
            bows[ai] = bow;
        }
        Dictionary<MonsterAI, bool> was = all.ToDictionary(m => m, m => false);
        Dictionary<MonsterAI, float> heldAt = all.ToDictionary(m => m, m => -1000f);
        int throws = 0, benched = 0, held = 0;
        List<float> standOff = new List<float>();
        try
        {
            Host.Run(20f, 0.05f, () =>
            {
                foreach (MonsterAI ai in all)
                {
                    Humanoid me = ai.GetComponent<Humanoid>();
                    Director.Member m = MemberOf(player, ai);
                    bool now = me.InAttack(), start = now && !was[ai];
                    was[ai] = now;
                    // While harass holds the bow, the game's loop works with it too.
                    if (Time.time - heldAt[ai] <= 0.5f) { Assert.Same(bows[ai], picked[ai]); held++; }
                    heldAt[ai] = Brain.States.TryGetValue(ai, out Brain.State st) ? st.HarassAt : -1000f;
                    if (m == null || m.Engaged || !Mode(ai).StartsWith("harass")) continue;
                    benched++;
                    Assert.Same(bows[ai], me.GetCurrentWeapon());
                    if (Mode(ai) == "harass" && Time.time % 100f > 10f) standOff.Add(Utils.DistanceXZ(me.transform.position, player.transform.position));
                    if (!start) continue;
                    throws++;
                    Assert.True(Mathf.Abs(Mathf.DeltaAngle(Brain.AngleAround(player.transform.position, me.transform.position), m.Slot)) < 50f);
                    Assert.True(Clear(me));
                }
            });
        }
        finally { observe.UnpatchAll("tests.observe"); }
        Assert.True(Director.Fights[player].Members.Count(m => m.Engaged) == Plugin.Tokens.Value);
        Assert.True(benched > 0);
        Assert.True(held > 0);
        Assert.True(throws > 0);
        // Once closed in, the harass ring: melee reach and gap, at least min(9 m, 0.3 of range), held to within 3 m.
        float ring = Mathf.Max(2f + Plugin.RingGap.Value, Mathf.Min(9f, 20f * Plugin.HarassRing.Value)) + player.GetRadius();
        Assert.InRange(standOff.Average(), ring - 3f, ring + 3f);
    }

    [Fact]
    public void TheSuppressorShoutsOnceIn6Seconds()
    {
        List<MonsterAI> all = new List<MonsterAI>();
        for (int i = 0; i < 3; i++)
        {
            MonsterAI ai = Fighter(At(12f * (i - 1), 12f), out _, out _);
            ai.m_alertedEffects.m_effectPrefabs = new[] { "shout" + i };
            all.Add(ai);
        }
        Dictionary<int, List<float>> shouts = Enumerable.Range(0, 3).ToDictionary(i => i, i => new List<float>());
        MonsterAI firstSup = null;
        Host.Run(20f, 0.05f, () =>
        {
            // Once one is picked, the pick is made anew every frame: it falls to the same one again.
            if (firstSup != null) Director.Fights[player].Sup = null;
            for (int i = 0; i < 3; i++)
                for (GameObject fx = GameObject.Find("shout" + i); fx != null; fx = GameObject.Find("shout" + i))
                {
                    shouts[i].Add(Time.time);
                    if (firstSup == null) firstSup = Director.Fights[player].Sup;
                    Object.Destroy(fx);
                }
        });
        Assert.NotNull(firstSup);
        Assert.Equal(firstSup, all[shouts.First(s => s.Value.Count > 0).Key]);
        Assert.True(shouts[all.IndexOf(firstSup)].Count >= 2);
        foreach (List<float> times in shouts.Values)
            for (int k = 1; k < times.Count; k++) Assert.True(times[k] - times[k - 1] >= 6f - 0.01f);
    }

    [Fact]
    public void MeleeIsBackInHandWhenRangedIsNotAllowed()
    {
        Plugin.Harass = new Plugin.Fixed<bool>(false);
        MonsterAI ai = Fighter(At(0, 15), out ItemDrop.ItemData club, out _);
        Humanoid me = ai.GetComponent<Humanoid>();
        int frames = 0;
        Host.Run(3f, 0.05f, () => { if (me.GetCurrentWeapon() == club) frames++; });
        // The game's own choice against a target 15 m off is the bow.
        Assert.Equal(60, frames);
    }

    [Fact]
    public void AHiddenTargetIsFlushedOut()
    {
        // The player stands on a ledge too high to climb, 2 m back from its edge: from the foot of
        // the ledge its edge hides the player, from further out it does not.
        player.transform.position = new Vector3(0f, 2.5f, 0f);
        Host.AddBox("ledge", new Vector3(0f, 1.25f, -8f), new Vector3(40f, 2.5f, 20f));
        MonsterAI ai = Fighter(At(0, 8), out _, out _);
        Humanoid me = ai.GetComponent<Humanoid>();
        bool flushed = false;
        int clear = 0;
        Vector3 spot = Vector3.zero;
        Host.Run(4f);
        Assert.False(Clear(me));
        Host.Run(11f, 0.05f, () =>
        {
            if (Clear(me)) clear++;
            if (flushed || Mode(ai) != "flush") return;
            flushed = true;
            spot = Brain.States[ai].FlushSpot;
        });
        Assert.True(flushed);
        Assert.False(Physics.Linecast(spot + Vector3.up * 1.5f, player.GetCenterPoint(), LayerMask.GetMask("Default", "static_solid")));
        // Out there it has the line most of the time; at the foot of the ledge it never would.
        Assert.True(clear > 110);
    }
}
