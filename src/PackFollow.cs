using System.Collections.Generic;

using UnityEngine;

namespace Instinct
{
  // Tamed pack animals following a player roam loosely around them while the
  // player walks, file behind along the player's trail in closed or steep
  // places, and rest on spread-out spots around the player once they stop.

  internal static class PackFollow
  {
    // Per-owner state: the owner's recent trail, the dogs following them and
    // the resting spot picked for each dog.
    private class Group
    {
      public readonly List<Vector3> Trail = new List<Vector3>();
      public readonly List<Character> Order = new List<Character>();
      public readonly Dictionary<Character, Vector3> Spot = new Dictionary<Character, Vector3>();
      /// <summary>
      /// LastMove starts far in the past, so a fresh group counts as stopped until the owner first
      /// goes faster than 1 m/s.
      /// </summary>
      public float LastMove = -99f, NextList;
      public Vector3 Heading = Vector3.forward;
      public float LastSeen, NextTerrain;
      public bool Moving, HasSpots, Closed;
    }

    // Groups keyed by the owner they follow.
    private static readonly Dictionary<Character, Group> groups = new Dictionary<Character, Group>();
    // Per-dog run state: a small offset around the master that changes now and
    // then, and a walk with hysteresis so the dog holds the speed instead of
    // riding the stop threshold.
    private class Dog
    {
      public bool Walking;
      public float Angle, Dist;
      public float NextPick, NextLook;
      public Vector3 Look;
    }

    private static readonly Dictionary<Character, Dog> dogs = new Dictionary<Character, Dog>();
    // Closed-surroundings detection.
    private static int solidMask;
    /// <summary>
    /// Overlap results beyond 64 colliders are dropped, so wall counting only sees the first 64.
    /// </summary>
    private static readonly Collider[] hits = new Collider[64];
    private static float nextPrune;

    /// <summary>
    /// Runs at most once per owner per frame, whichever dog calls first. That caller's radius sizes
    /// every resting spot.
    /// </summary>
    private static Group Update(Character owner, float myR)
    {
      if (!groups.TryGetValue(owner, out Group g))
      {
        g = new Group();
        groups[owner] = g;
      }

      float t = Time.time;
      if (g.LastSeen == t) return g; // another caller got here this frame already
      g.LastSeen = t;

      Vector3 op = owner.transform.position;
      Vector3 v = owner.GetVelocity();
      v.y = 0f;
      if (v.magnitude > 1f)
      {
        g.LastMove = t;
        // The heading only follows speeds above 1 m/s and turns a tenth of the way per frame, so a
        // brief sidestep barely swings the pack.
        g.Heading = Vector3.Slerp(g.Heading, v.normalized, 0.1f);
      }

      // Stays true for 0.8s after the last fast frame, so short pauses don't replan the resting
      // spots.
      bool moving = t - g.LastMove < 0.8f;

      // The owner's trail, one sample every 0.7m, the last 120 kept.
      if (g.Trail.Count == 0 || Utils.DistanceXZ(g.Trail[g.Trail.Count - 1], op) > 0.7f)
      {
        g.Trail.Add(op);
        // 120 samples 0.7m apart keep roughly 84m of trail, enough for Behind on any 40m group.
        if (g.Trail.Count > 120) g.Trail.RemoveAt(0);
      }

      // Closed surroundings or a steep run, resampled once a second.
      if (t > g.NextTerrain)
      {
        g.NextTerrain = t + 1.0f;
        g.Closed = Closed(g, op);
      }

      // Tamed pack dogs following this owner, not engaged and within 40m,
      // ordered by distance. Resampled twice a second.
      if (t > g.NextList)
      {
        g.NextList = t + 0.5f;
        g.Order.Clear();
        foreach (Character c in Character.GetAllCharacters())
        {
          if (c == null || c.IsDead() || !c.IsTamed()) continue;
          var a = c.GetComponent<MonsterAI>();
          if (a == null || !Director.IsPack(a)) continue; // not a pack animal
          if (a.GetFollowTarget() != owner.gameObject) continue; // not following this player
          if (Acc.Target(a) != null) continue; // engaged
          if (Utils.DistanceXZ(c.transform.position, op) > 40.0f) continue; // too far away
          g.Order.Add(c);
        }

        // The list position is each dog's place in file when trailing.
        g.Order.Sort((a, b) =>
          Utils.DistanceXZ(a.transform.position, op)
            .CompareTo(Utils.DistanceXZ(b.transform.position, op)));

        // A dog arrived or left while resting: the spots are planned again.
        if (!moving && g.HasSpots && g.Spot.Count != g.Order.Count) g.HasSpots = false;
      }

      // Spots are dropped while the owner walks and planned again once they stop.
      if (moving)
      {
        g.HasSpots = false;
      }
      else if (!g.HasSpots && g.Order.Count > 0) Rest(g, owner, myR);
      g.Moving = moving;
      return g;
    }

    /// <summary>
    /// Spots are picked greedily in distance order, so nearer dogs choose first. If all 24
    /// candidates crowd earlier spots, the dog's own position becomes its spot.
    /// </summary>
    private static void Rest(Group g, Character owner, float myR)
    {
      g.Spot.Clear();
      var op = owner.transform.position;
      var placed = new List<Vector3>();
      foreach (var c in g.Order)
      {
        // 24 random candidates in a band around the owner; keep the one closest
        // to the dog, staying clear of the spots already taken.
        var dp = c.transform.position;
        var best = float.MaxValue;
        for (int att = 0; att < 24; att++)
        {
          var a = Random.value * 360f * Mathf.Deg2Rad;
          // Example: radii 0.5 and 0.5 give a band of 4m to 8.5m from the owner.
          var d = Random.Range(3.0f + myR + owner.GetRadius(), 8.0f + myR);
          var p = op + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * d;
          var nb = float.MaxValue;
          foreach (var q in placed) nb = Mathf.Min(nb, Utils.DistanceXZ(q, p));
          // With radius 0.5 the spots stay at least 1.6m apart. The first dog always passes,
          // because nothing is placed yet.
          if (nb < 2f * myR + 0.6f) continue;
          var m = Utils.DistanceXZ(p, c.transform.position);
          if (m < best)
          {
            best = m;
            dp = p;
          }
        }
        // Land the spot on the solid ground height.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(dp, out var gy))
          dp.y = gy;
        g.Spot[c] = dp;
        placed.Add(dp);
      }
      g.HasSpots = true;
    }

    // True when tall solid structure stands around the owner on several sides:
    // walls, pillars and the like.
    private static bool Closed(Group g, Vector3 op)
    {
      if (solidMask == 0)
        solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
      // A 5m sphere centred 1.5m above the owner.
      var n = Physics.OverlapSphereNonAlloc(op + Vector3.up * 1.5f, 5.0f, hits,
        solidMask, QueryTriggerInteraction.Ignore);
      var walls = 0;
      for (int i = 0; i < n; i++)
        // Taller than 2m, not counting characters.
        if (hits[i] != null && hits[i].bounds.size.y > 2.0f
            && hits[i].GetComponentInParent<Character>() == null) walls++;
      if (walls >= 4) return true;
      // A steep run over the last eight trail samples counts as well.
      if (g.Trail.Count >= 8)
      {
        var old = g.Trail[g.Trail.Count - 8];
        var cur = g.Trail[g.Trail.Count - 1];
        var run = Utils.DistanceXZ(old, cur);
        // Eight samples span about 4.9m. A rise of more than 0.35m per metre counts as steep. The
        // run guard avoids dividing by a near-zero distance.
        if (run > 1.0f && Mathf.Abs(cur.y - old.y) / run > 0.35f) return true;
      }
      return false;
    }

    // Point on the owner's trail `back` meters behind them. `along` is the
    // travel direction there, for a trailing dog to face.
    private static Vector3 Behind(Group g, Vector3 op, float back, out Vector3 along)
    {
      var prev = op;
      along = Vector3.zero;
      var need = back;
      for (int i = g.Trail.Count - 1; i >= 0; i--)
      {
        var p = g.Trail[i];
        var d = p - prev;
        d.y = 0;
        var dm = d.magnitude;
        if (dm < 0.01f) continue; // duplicate sample carries no direction
        along = -d / dm;
        if (dm >= need)
        {
          return prev + d / dm * need;
        }
        need -= dm;
        prev = p;
      }
      if (along == Vector3.zero) along = Vector3.forward;
      return prev - along * need;
    }

    private static Dog DogOf(Character me)
    {
      if (!dogs.TryGetValue(me, out Dog d))
      {
        d = new Dog();
        dogs[me] = d;
      }
      return d;
    }

    public static void Tick(MonsterAI ai)
    {
      Character me = Acc.Char(ai);
      if (me == null || me.IsDead() || !me.IsTamed())
        return;
      if (Acc.Target(ai) != null) return; // fighting
      // Not a pack animal: left to its own behaviour.
      if (!Director.IsPack(ai)) return;
      if (me.IsSwimming() || me.InAttack()) return;

      GameObject fol = ai.GetFollowTarget();
      var owner = fol != null ? fol.GetComponent<Character>() : null;
      // Only a live master that isn't attached to anything.
      if (owner == null || owner.IsAttached() || owner.IsDead()) return;
      Vector3 np = me.transform.position;
      Vector3 o = owner.transform.position;
      // Dogs more than 6m above or below the owner are left alone.
      if (Utils.DistanceXZ(np, o) > 40f || Mathf.Abs(np.y - o.y) > 6f) return;

      float myR = me.GetRadius();
      Group grp = Update(owner, myR);
      int idx = grp.Order.IndexOf(me);
      if (idx < 0) return; // not part of the group right now

      // Drop groups not updated in a while and dogs that no longer exist.
      if (Time.time > nextPrune)
      {
        nextPrune = Time.time + 5f;
        Prune();
      }

      Dog d = DogOf(me);
      float t = Time.time;
      Vector3 want;
      Vector3 face;
      bool tracking = false;
      if (grp.Moving && grp.Closed)
      {
        // Example: radii 0.5 and 0.5 put the third dog (idx 2) 7.5m back along the trail.
        var spacing = 2.5f + myR + owner.GetRadius() + idx * 2.0f;
        want = Behind(grp, o, spacing, out var along);
        face = along;
      }
      else if (grp.Moving)
      {
        if (t > d.NextPick)
        {
          d.NextPick = t + Random.Range(4f, 9f);
          var r = Random.value;
          // The dog sits behind the owner 75% of the time, on one flank 15% and on the other 10%.
          d.Angle = r < 0.75f ? Random.Range(110f, 250f)
            : r < 0.9f ? Random.Range(60f, 110f)
            : Random.Range(250f, 300f);
          if (Random.value < 0.08f) d.Angle = Random.Range(-35f, 35f); // rare spot up front
          d.Dist = Random.Range(3.5f, 9f) + myR;
        }
        var rel = Quaternion.Euler(0, d.Angle, 0) * grp.Heading;
        want = o + rel * d.Dist;
        face = grp.Heading;
        tracking = true;
      }
      else
      {
        // No spot yet, e.g. the dog joined after spots were planned: leave it until replanning.
        if (!grp.Spot.TryGetValue(me, out want)) return;

        // Settled at the spot, looking around now and then, sometimes at the owner.
        if (t > d.NextLook)
        {
          d.NextLook = t + Random.Range(3f, 9f);
          var r = Random.value;
          var fromSpot = o - want;
          fromSpot.y = 0;
          // 30% of looks go toward the owner. Standing on the owner gives no direction, so a
          // random one is used then.
          d.Look = r < 0.3f && fromSpot.sqrMagnitude > 0.01f
            ? fromSpot.normalized
            : Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
        }
        face = d.Look;
      }

      var to = want - np;
      to.y = 0;
      var toM = to.magnitude;

      // Hysteresis: start walking beyond one distance and stop only well inside
      // it, instead of hugging a single stop distance.
      var clear = tracking ? 2.5f : grp.Moving ? 1.2f : 1.5f;
      if (d.Walking)
      {
        if (toM < (tracking ? 1.2f : 0.6f)) d.Walking = false;
      }
      else if (toM > clear) d.Walking = true;

      // Stopped: drift along with a moving owner, or stand, and face the look
      // direction.
      if (!d.Walking)
      {
        if (grp.Moving)
        {
          var mv = owner.GetVelocity();
          mv.y = 0;
          // Drift slowly along the heading while the owner is actually moving.
          me.SetMoveDir(mv.magnitude > 0.5f ? grp.Heading * 0.6f : Vector3.zero);
        }
        else me.SetMoveDir(Vector3.zero);
        me.SetRun(false);
        if (face.sqrMagnitude > 0.01f) me.SetLookDir(face.normalized, 0);
        return;
      }

      // Slower close to the target so the dog settles instead of overshooting;
      // running when far away.
      var dir = to / toM;
      me.SetMoveDir(dir * (toM < 2.0f ? 0.6f : 1f));
      me.SetRun(toM > 6.0f);
    }

    private static void Prune()
    {
      // Destroyed characters compare equal to null but stay as keys until removed here. Groups
      // unseen for 10s go too.
      var drop = new List<Character>();
      foreach (var kv in groups)
        if (kv.Key == null || Time.time - kv.Value.LastSeen > 10f) drop.Add(kv.Key);
      foreach (var k in drop) groups.Remove(k);
      drop.Clear();
      foreach (var kv in dogs)
        if (kv.Key == null) drop.Add(kv.Key);
      foreach (var k in drop) dogs.Remove(k);
    }
  }
}
