using System.Collections.Generic;
using UnityEngine;

namespace Instinct
{
    /// <summary>
    /// Coordinates every hostile monster that has the same target: members are slotted around
    /// the target and attack permission (a token) is handed out in turns, so only a limited
    /// number of them swing at once.
    /// </summary>
    internal static class Director
    {
        public class Member
        {
            public MonsterAI Ai;
            public float LastSeen;

            public bool Token;
            public float TokenSince;
            public float CooldownUntil;

            public bool OnDeck;
            public float Slot;            // angle around the target
            public bool HasSlot;

            public bool Charging;         // token was granted out of patience
            public bool Engaged;          // Harass: this one melees; false = ranged bench
            public bool Outer;            // Pack: placed on the outer ring
            public float AttackedAt = -99f;
            public float SwingStart = -99f;
            public float HitEta = -99f;   // predicted moment of impact (for turn-taking)
            public float WaitSince = -1f; // when it started waiting without a token
        }

        public class Fight
        {
            public Character Target;
            public readonly List<Member> Members = new List<Member>();
            public float LastUpdate;
            public float NextSlots;
            public int SlotCount;
            public float SlotCost = float.MaxValue;
            public float ShockUntil = -99f;         // an ally just went down
            public MonsterAI Sup;
            public Vector3 Spot;                    // last known standing spot of the target
            public bool HasSpot;
            public float PressUntil;
            public List<Member> Bench = new List<Member>();
            public float BenchBase;
            public bool HasBenchBase;
            public float BenchTime;
            public float LastSwap = -99f;
            public float PackBase;
            public bool HasPackBase;
            public float PackTime;
        }

        private static readonly Dictionary<MonsterAI, bool> packOf = new Dictionary<MonsterAI, bool>();

        public static readonly Dictionary<Character, Fight> Fights = new Dictionary<Character, Fight>();
        private static readonly List<Character> dead = new List<Character>();

        private static float Quick(Member m)
        {
            if (!Plugin.StarSkill.Value) return 1f;
            Character c = Acc.Char(m.Ai);
            int lv = c != null ? c.GetLevel() : 1;
            // Example: level 1 gives 1, and level 3 gives 1 / 1.7, about 0.59. This shortens both
            // the token cooldown and the patience limit.
            return 1f / (1f + 0.35f * Mathf.Max(0, lv - 1));
        }

        /// <summary>Picks the nearest ranged member without a token as suppressor. The current
        /// one is kept as long as it still qualifies.</summary>
        private static void PickSuppressor(Fight f)
        {
            if (!Plugin.Suppress.Value) { f.Sup = null; return; }
            bool ours = false;
            foreach (Member m in f.Members)
                if (m.Ai == f.Sup && !m.Token && Brain.HasRanged(m.Ai)) ours = true;
            // The current suppressor is kept even if a nearer ranged member appears, so the shout
            // fires only when the pick changes.
            if (ours) return; // keep who we are watching
            MonsterAI best = null;
            float bd = float.MaxValue;
            Vector3 tp = f.Target.transform.position;
            foreach (Member m in f.Members)
            {
                if (m.Token || m.Ai == null || !Brain.HasRanged(m.Ai)) continue;
                float d = Utils.DistanceXZ(Acc.Char(m.Ai).transform.position, tp);
                if (d < bd) { bd = d; best = m.Ai; }
            }
            if (best != null && best != f.Sup) Brain.ShoutOf(best); // the chosen one hears it
            f.Sup = best;
        }

        public static bool IsSup(MonsterAI ai, Character t)
        {
            return Fights.TryGetValue(t, out Fight f) && f.Sup == ai;
        }

        /// <summary>Is another member with a melee weapon within its attack range of the target?</summary>
        public static bool SomeoneEngaged(Character t, MonsterAI except)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return false;
            foreach (Member m in f.Members)
            {
                if (m.Ai == except || m.Ai == null) continue;
                Humanoid h = Acc.Char(m.Ai) as Humanoid;
                ItemDrop.ItemData w = h != null ? h.GetCurrentWeapon() : null;
                if (w == null || Brain.IsRanged(w)) continue;
                // Measured to the target's edge, with 0.3 m of slack over the weapon's AI range.
                if (Utils.DistanceXZ(h.transform.position, t.transform.position) - t.GetRadius()
                    < w.m_shared.m_aiAttackRange + 0.3f) return true;
            }
            return false;
        }

        /// <summary>Grants this member a token right away, unless it is benched.</summary>
        public static void GrantNow(MonsterAI ai, Character t)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return;
            foreach (Member m in f.Members)
                if (m.Ai == ai && !m.Token && !Benched(m)) Grant(m, Time.time, false);
        }

        /// <summary>Takes the token back from this monster and puts it on cooldown.</summary>
        public static void Release(MonsterAI ai, float cooldown)
        {
            foreach (Fight f in Fights.Values)
                foreach (Member m in f.Members)
                    if (m.Ai == ai && m.Token)
                    {
                        m.Token = false;
                        m.Charging = false;
                        m.CooldownUntil = Time.time + cooldown;
                    }
        }

        /// <summary>Only the configured prefabs ever enter pack mode.</summary>
        public static bool IsPack(MonsterAI ai)
        {
            if (!Plugin.Pack.Value || ai == null) return false;
            if (packOf.TryGetValue(ai, out bool v)) return v;
            Character c = Acc.Char(ai);
            string pn = c != null ? Utils.GetPrefabName(c.gameObject) : "";
            v = false;
            foreach (string pref in Plugin.PackPrefabs.Value.Split(','))
                if (pref.Trim().Length > 0 && pn.StartsWith(pref.Trim(), System.StringComparison.OrdinalIgnoreCase)) v = true;
            // The answer is cached per monster for as long as the entry exists, so later edits to
            // PackPrefabs only reach monsters not yet looked up. Matching is a case-insensitive
            // prefix test, and blank entries are skipped. With Pack off nothing is cached.
            packOf[ai] = v;
            return v;
        }

        private static bool Rear(Member m, Character t, float facing)
        {
            Character c = Acc.Char(m.Ai);
            if (c == null) return false;
            // Rear means more than 120 degrees from the given facing, a 120 degree wedge centred
            // opposite it.
            return Mathf.Abs(Mathf.DeltaAngle(Brain.AngleAround(t.transform.position, c.transform.position), facing)) > 120f;
        }

        private static bool PackFight(Fight f)
        {
            int n = 0;
            foreach (Member m in f.Members) if (IsPack(m.Ai)) n++;
            // Needs at least two pack members making up half the fight or more: 2 of 4 runs as a
            // pack, 2 of 5 does not.
            return n >= 2 && n * 2 >= f.Members.Count;
        }

        /// <summary>Is this a pack member in a fight run as a pack?</summary>
        public static bool InPack(MonsterAI ai, Character t)
        {
            return IsPack(ai) && Fights.TryGetValue(t, out Fight f) && PackFight(f);
        }

        /// <summary>Two rings around the target. The base angle starts behind the target and
        /// turns slowly after it. The nearest members fill the inner ring, the rest an outer ring
        /// offset by half a gap.</summary>
        private static void PackSlots(Fight f)
        {
            Vector3 tp = f.Target.transform.position;
            Vector3 fw = f.Target.transform.forward;
            float facing = Mathf.Atan2(-fw.x, -fw.z) * Mathf.Rad2Deg; // angle behind the target
            float now = Time.time;
            if (!f.HasPackBase) { f.PackBase = facing; f.HasPackBase = true; }
            else f.PackBase = Mathf.MoveTowardsAngle(f.PackBase, facing, 30f * Mathf.Clamp(now - f.PackTime, 0f, 0.5f));
            f.PackTime = now;

            List<Member> all = new List<Member>(f.Members);
            // Nearest first, so the inner ring takes the closest members, and the nearest one's
            // radius sizes the ring. Every member needs a live character here, which the pruning
            // in Update ensures before slots are built.
            all.Sort((a, b) => Utils.DistanceXZ(Acc.Char(a.Ai).transform.position, tp)
                .CompareTo(Utils.DistanceXZ(Acc.Char(b.Ai).transform.position, tp)));
            Character big = Acc.Char(all[0].Ai);
            float circR = 3.5f + f.Target.GetRadius() + big.GetRadius();
            // Example: a target and nearest member both of radius 0.5 give circR 4.5. That is a
            // circumference of about 28.3 m, and 28.3 / 2.2 gives 12 places, clamped to 5.
            int midCap = Mathf.Clamp(Mathf.FloorToInt(2f * Mathf.PI * circR / (2f * big.GetRadius() + 1.2f)), 2, 5);
            List<Member> mid = all.GetRange(0, Mathf.Min(midCap, all.Count));
            List<Member> outer = all.Count > midCap ? all.GetRange(midCap, all.Count - midCap) : new List<Member>();

            float gapM = 360f / mid.Count;
            List<Member> mMatched = Match(mid, tp, f.PackBase, gapM, 0);
            for (int i = 0; i < mMatched.Count; i++)
            {
                mMatched[i].Slot = f.PackBase + gapM * i;
                mMatched[i].HasSlot = true;
                mMatched[i].Outer = false;
            }
            if (outer.Count > 0)
            {
                float gapO = 360f / outer.Count;
                float oBase = f.PackBase + gapM * 0.5f; // stagger between rings: a half-gap off the inner
                List<Member> oMatched = Match(outer, tp, oBase, gapO, 0);
                for (int i = 0; i < oMatched.Count; i++)
                {
                    oMatched[i].Slot = oBase + gapO * i;
                    oMatched[i].HasSlot = true;
                    oMatched[i].Outer = true;
                }
            }
            // Setting SlotCount to the member count stops Update from rebuilding on every tick;
            // the next rebuild waits for the 0.5 s timer or a change in member count.
            f.SlotCount = f.Members.Count;
        }

        /// <summary>Benched = Harass is on, the member is not engaged and it has a ranged weapon.</summary>
        private static bool Benched(Member m)
        {
            return Plugin.Harass.Value && !m.Engaged && m.Ai != null && Brain.HasRanged(m.Ai);
        }

        /// <summary>Is this member engaged? Unknown monsters count as engaged.</summary>
        public static bool IsEngaged(MonsterAI ai, Character t)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return true;
            foreach (Member m in f.Members) if (m.Ai == ai) return m.Engaged;
            return true;
        }

        /// <summary>Fills the engaged group nearest-first with melee-capable members up to max.
        /// At most once per 1.5 s, an engaged ranged member is swapped out for a closer
        /// melee-capable one.</summary>
        private static void PickEngaged(Fight f, int max)
        {
            int on = 0;
            foreach (Member m in f.Members) if (m.Engaged) on++;
            Vector3 tp = f.Target.transform.position;
            // Filling ignores the 1.5 s throttle; only the swap below is rate-limited.
            while (on < max)
            {
                Member best = null;
                float bd = float.MaxValue;
                foreach (Member m in f.Members)
                {
                    if (m.Engaged || !Brain.CanMelee(m.Ai)) continue;
                    float d = Utils.DistanceXZ(Acc.Char(m.Ai).transform.position, tp);
                    if (d < bd) { bd = d; best = m; }
                }
                if (best == null) break;
                best.Engaged = true;
                on++;
            }
            if (Time.time - f.LastSwap < 1.5f) return;
            Member fillee = null, swappable = null;
            float fd = 4f, sd = 0f;
            foreach (Member m in f.Members)
            {
                float d = Utils.DistanceXZ(Acc.Char(m.Ai).transform.position, tp) - f.Target.GetRadius();
                if (!m.Engaged && Brain.CanMelee(m.Ai) && d < fd) { fd = d; fillee = m; }
                if (m.Engaged && Brain.HasRanged(m.Ai) && d > sd) { sd = d; swappable = m; }
            }
            // The swap needs a melee-capable member within 4 m of the target's edge and an engaged
            // ranged member at least 2 m farther out. The swapped-out member loses its token at
            // once.
            if (fillee == null || swappable == null || sd < fd + 2f) return;
            swappable.Engaged = false;
            swappable.Token = false;
            swappable.Charging = false;
            fillee.Engaged = true;
            f.LastSwap = Time.time;
        }

        /// <summary>Spreads the benched members around the target, starting from the mean
        /// direction of the engaged ones. The base turns slowly, and only when it is more than
        /// 45 degrees off.</summary>
        private static void SpreadBenched(Fight f)
        {
            Vector3 tp = f.Target.transform.position;
            float sx = 0, sz = 0;
            int an = 0;
            List<Member> benched = new List<Member>();
            foreach (Member m in f.Members)
            {
                if (Benched(m)) { benched.Add(m); continue; }
                if (!m.Engaged) continue;
                float yaw = Brain.AngleAround(tp, Acc.Char(m.Ai).transform.position) * Mathf.Deg2Rad;
                // Summing unit vectors instead of averaging angles handles the wrap-around:
                // engaged members at 350 and 10 degrees give a mean of 0, not 180.
                sx += Mathf.Sin(yaw); sz += Mathf.Cos(yaw); an++;
            }
            if (benched.Count == 0)
            {
                f.Bench.Clear();
                f.HasBenchBase = false;
                return;
            }
            float want = an > 0 ? Mathf.Atan2(sx, sz) * Mathf.Rad2Deg : Brain.AngleAround(tp, Acc.Char(benched[0].Ai).transform.position);
            float now = Time.time;
            bool same = benched.Count == f.Bench.Count;
            if (same) foreach (Member m in benched) if (!f.Bench.Contains(m)) { same = false; break; }
            if (!f.HasBenchBase)
            {
                f.BenchBase = want;
                f.HasBenchBase = true;
            }
            else if (an > 0 && Mathf.Abs(Mathf.DeltaAngle(f.BenchBase, want)) > 45f)
                f.BenchBase = Mathf.MoveTowardsAngle(f.BenchBase, want, 10f * Mathf.Clamp(now - f.BenchTime, 0f, 0.5f));
            f.BenchTime = now;
            // With engaged members, slot 0 at the base is left to them, so n benched members share
            // n + 1 gaps. For example, 3 benched get slots 90, 180 and 270 degrees past the base.
            // Without engaged members the gap is 360 / n, starting at the base.
            float step = an > 0 ? 360f / (benched.Count + 1) : 360f / benched.Count;
            // Re-matched only when the set of benched members changes, so an unchanged bench keeps
            // its order while the base turns.
            if (!same) f.Bench = Match(benched, tp, f.BenchBase, step, an > 0 ? 1 : 0);
            for (int i = 0; i < f.Bench.Count; i++)
            {
                f.Bench[i].Slot = f.BenchBase + step * (i + (an > 0 ? 1 : 0));
                f.Bench[i].HasSlot = true;
            }
        }

        /// <summary>Orders members onto the ring points so the total angular travel is least.
        /// With more than six members the given order is kept.</summary>
        private static List<Member> Match(List<Member> bench, Vector3 tp, float baseA, float step, int first)
        {
            int n = bench.Count;
            float[] ang = new float[n];
            for (int i = 0; i < n; i++) ang[i] = Brain.AngleAround(tp, Acc.Char(bench[i].Ai).transform.position);
            int[] order = new int[n], cur = new int[n];
            for (int i = 0; i < n; i++) { cur[i] = i; order[i] = i; }
            // At most 6! = 720 arrangements. Above six members the order passed in is kept as it
            // is.
            if (n <= 6) // exact over every arrangement, scored by actual travel
            {
                // Holds the lowest cost found so far. Ties keep the earlier arrangement, starting
                // with the identity order.
                float bestCost = float.MaxValue;
                Permute(cur, 0, ang, baseA, step, first, order, ref bestCost);
            }
            List<Member> outm = new List<Member>(new Member[n]);
            for (int i = 0; i < n; i++) outm[i] = bench[order[i]];
            return outm;
        }

        private static void Permute(int[] cur, int k, float[] ang, float baseA, float step, int first, int[] best, ref float bestCost)
        {
            if (k == cur.Length)
            {
                float cost = 0;
                for (int j = 0; j < cur.Length; j++)
                    cost += Mathf.Abs(Mathf.DeltaAngle(ang[cur[j]], baseA + step * (j + first)));
                if (cost < bestCost)
                {
                    bestCost = cost;
                    System.Array.Copy(cur, best, cur.Length);
                }
                return;
            }
            // Swap in, recurse, swap back, so cur is unchanged when each call returns.
            for (int i = k; i < cur.Length; i++)
            {
                int t = cur[k];
                cur[k] = cur[i]; cur[i] = t;
                Permute(cur, k + 1, ang, baseA, step, first, best, ref bestCost);
                t = cur[k];
                cur[k] = cur[i]; cur[i] = t;
            }
        }

        private static void Grant(Member m, float now, bool charge)
        {
            if (charge && m.Ai != null) Brain.ShoutOf(m.Ai);
            m.Token = true;
            m.TokenSince = now;
            m.OnDeck = false;
            m.Charging = charge;
            m.WaitSince = -1f;
        }

        /// <summary>
        /// Is the target on the move? Each time it gets more than 5 m from its last spot,
        /// the spot is reset and the pressure window runs for 3 s.
        /// </summary>
        public static bool Pressing(Character t)
        {
            if (!Plugin.PressOnMove.Value) return false;
            if (!Fights.TryGetValue(t, out Fight f)) return false;
            Vector3 p = t.transform.position;
            // The first call only seeds the spot; pressure starts once the target gets over 5 m
            // from it. Each call can move the spot, so this check is not read-only.
            if (!f.HasSpot) { f.Spot = p; f.HasSpot = true; }
            if (Utils.DistanceXZ(p, f.Spot) > 5f) { f.Spot = p; f.PressUntil = Time.time + 3f; }
            return Time.time < f.PressUntil;
        }

        /// <summary>Did an ally of the attackers on this target go down just now?</summary>
        public static bool Shaken(Character t)
        {
            return Fights.TryGetValue(t, out Fight f) && Time.time < f.ShockUntil;
        }

        private static void AssignSlots(Fight f)
        {
            int n = f.Members.Count;
            if (n == 0) return;
            Vector3 ctr = f.Target.transform.position;
            if (n == 1)
            {
                Member m1 = f.Members[0];
                // A lone member keeps its current angle as its slot, so it is never sent around
                // the target.
                m1.Slot = Brain.AngleAround(ctr, Acc.Char(m1.Ai).transform.position);
                m1.HasSlot = true;
                f.SlotCount = 1;
                return;
            }
            Vector3 fwd = f.Target.transform.forward;
            // Unlike PackSlots, this is the direction the target faces, which FrontCost keeps
            // slots away from.
            float facing = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

            List<KeyValuePair<float, Member>> cur = new List<KeyValuePair<float, Member>>();
            foreach (Member m in f.Members)
                cur.Add(new KeyValuePair<float, Member>(
                    Brain.AngleAround(ctr, Acc.Char(m.Ai).transform.position), m));
            cur.Sort((a, b) => a.Key.CompareTo(b.Key));

            float step = 360f / n;
            // Hysteresis: with an unchanged roster, a re-seat must beat the cost of the
            // current seating by 20% plus 10 degrees, so members don't ping-pong
            // between two equally cheap seatings.
            float keepCost = 0;
            // Only the member count is compared, not which members they are.
            bool sameSeat = f.SlotCount == n;
            if (sameSeat)
                foreach (KeyValuePair<float, Member> p in cur)
                    keepCost += Mathf.Abs(Mathf.DeltaAngle(p.Key, p.Value.Slot)) + FrontCost(p.Value.Slot, facing);

            // the ring is anchored on the lowest member angle; try phases in 5 degree steps
            // and every rotation of the member order
            float best = float.MaxValue, bestPhase = 0;
            int bestOff = 0;
            // Example: 4 members give a 90 degree step, so 18 phases times 4 rotations are scored.
            for (float phase = 0f; phase < step; phase += 5f)
                for (int off = 0; off < n; off++)
                {
                    float cost = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float anchor = cur[0].Key + phase + (i + off) % n * step;
                        float travel = Mathf.Abs(Mathf.DeltaAngle(cur[i].Key, anchor));
                        cost += travel + FrontCost(anchor, facing);
                    }
                    if (cost < best) { best = cost; bestPhase = phase; bestOff = off; }
                }

            // Example: a current seating costing 100 is replaced only by one costing 70 or less.
            // Below a keep cost of 12.5 the bar is zero or negative, so only a zero-cost seating
            // can replace it.
            if (sameSeat && best > keepCost * 0.8f - 10f) return;

            for (int i = 0; i < n; i++)
            {
                cur[i].Value.Slot = cur[0].Key + bestPhase + (i + bestOff) % n * step;
                cur[i].Value.HasSlot = true;
            }
            f.SlotCount = n;
        }

        // A slot in the target's own gaze is penalised:
        // a penalty inside a 60 degree cone around the facing direction.
        private static float FrontCost(float slot, float facing)
        {
            float d = Mathf.Abs(Mathf.DeltaAngle(slot, facing));
            // Example: a slot on the facing line costs 60, one 20 degrees off costs 20, and one 30
            // or more off costs 0.
            return d < 30f ? (30f - d) * 2f : 0f;
        }

        private static Fight Get(Character t)
        {
            if (!Fights.TryGetValue(t, out Fight f)) Fights[t] = f = new Fight { Target = t };
            return f;
        }

        public static Member Join(MonsterAI ai, Character t)
        {
            Fight f = Get(t);
            Member me = null;
            foreach (Member m in f.Members)
                if (m.Ai == ai) { me = m; break; }
            if (me == null) { me = new Member { Ai = ai }; f.Members.Add(me); }
            me.LastSeen = Time.time;

            // the fight is updated at most every 0.1 s
            if (Time.time - f.LastUpdate > 0.1f) Update(f);
            return me;
        }

        /// <summary>
        /// Is another token holder standing within deg degrees of this direction around the target?
        /// </summary>
        public static bool HolderNear(Character t, MonsterAI me, float angle, float deg)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return false;
            Vector3 c = t.transform.position;
            foreach (Member m in f.Members)
            {
                if (m.Ai == me || !m.Token || m.Ai == null) continue;
                Character ch = Acc.Char(m.Ai);
                if (ch != null && Mathf.Abs(Mathf.DeltaAngle(Brain.AngleAround(c, ch.transform.position), angle)) < deg)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// How many other monsters have reported on this target within the last second?
        /// </summary>
        public static int CountOn(Character t, MonsterAI except)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return 0;
            int n = 0;
            foreach (Member m in f.Members)
                if (m.Ai != except && m.Ai != null && Time.time - m.LastSeen < 1f) n++;
            return n;
        }

        /// <summary>
        /// Removes this monster from every fight.
        /// </summary>
        public static void Leave(MonsterAI ai)
        {
            // Removal here does not count as a lost ally, so it never triggers shock.
            foreach (Fight f in Fights.Values)
                f.Members.RemoveAll(m => m.Ai == ai);
        }

        private static void Update(Fight f)
        {
            float now = Time.time;
            f.LastUpdate = now;

            // Members that reported recently but are now gone or dead count as lost allies;
            // then everything gone, dead or silent for over a second is pruned.
            int members = f.Members.Count;
            // The two passes must run in this order. This one removes and counts only members seen
            // within the last 0.6 s that are now gone or dead, so they register as fallen allies.
            // If the general prune below ran first, nothing would be left to count. A member that
            // dies after falling silent for over 0.6 s is pruned without causing shock.
            int lost = f.Members.RemoveAll(m =>
                now - m.LastSeen < 0.6f && (m.Ai == null || Acc.Char(m.Ai) == null || Acc.Char(m.Ai).IsDead()));
            f.Members.RemoveAll(m =>
                m.Ai == null || now - m.LastSeen > 1f || Acc.Char(m.Ai) == null || Acc.Char(m.Ai).IsDead());
            // Shock applies only if someone survives to feel it; AllyDown of 0 or less turns it
            // off.
            if (lost > 0 && f.Members.Count > 0 && Plugin.AllyDown.Value > 0f) // a groupmate just went down
                f.ShockUntil = now + Plugin.AllyDown.Value;
            if (f.Members.Count == 0) return;

            // Slots are rebuilt when the roster changes or every 0.5 s.
            bool pack = PackFight(f);
            if (now > f.NextSlots || f.SlotCount != f.Members.Count)
            {
                f.NextSlots = now + 0.5f;
                if (pack) PackSlots(f); else AssignSlots(f);
            }
            PickSuppressor(f);
            int maxTokens = Mathf.Max(1, Plugin.Tokens.Value);
            if (Plugin.Harass.Value)
            {
                PickEngaged(f, maxTokens);
                SpreadBenched(f);
            }
            bool starved = false;
            if (pack)
            {
                // a running, staggering or winded target lets the whole pack in; otherwise one plus the rear members
                Player pp = f.Target as Player;
                starved = Brain.Running(f.Target) || f.Target.IsStaggering() || (pp != null && pp.GetStamina() < pp.GetMaxStamina() * 0.2f);
                Vector3 tf = f.Target.transform.forward;
                float targetFacing = Mathf.Atan2(tf.x, tf.z) * Mathf.Rad2Deg;
                int rear = 0;
                foreach (Member m in f.Members) if (Rear(m, f.Target, targetFacing)) rear++;
                // Example: 5 members with 2 of them behind the target get 3 tokens; a starved
                // target lets all 5 in.
                maxTokens = starved ? f.Members.Count : Mathf.Min(f.Members.Count, 1 + rear);
            }
            if (Plugin.ChaseRunner.Value && Brain.Running(f.Target)) maxTokens = Mathf.Max(maxTokens, f.Members.Count); // everyone joins the pursuit
            // When every member fits under the limit, all non-benched members get tokens and the
            // method returns here. The drop, stall and patience checks below never run in this
            // case, so held tokens are not reclaimed here.
            if (f.Members.Count <= maxTokens)
            {
                foreach (Member m in f.Members)
                {
                    m.OnDeck = false;
                    m.WaitSince = -1f;
                    if (!m.Token && !Benched(m)) Grant(m, now, false);
                }
                return;
            }

            Vector3 ctr = f.Target.transform.position;
            Vector3 fwd = f.Target.transform.forward;
            float facing = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            int held = 0;
            foreach (Member m in f.Members)
            {
                if (!m.Token) continue;
                Character ch = Acc.Char(m.Ai);
                // A token is handed back only after an attack that began while it was held
                // (AttackedAt later than TokenSince), so a member that just got a token keeps it
                // until it swings or stalls. The hit check waits 0.1 s past the predicted or
                // reported impact.
                bool hit = m.AttackedAt > m.TokenSince && m.HitEta >= m.AttackedAt && now >= m.HitEta + 0.1f; // predicted impact has passed
                bool drop = m.AttackedAt > m.TokenSince && (hit || (!ch.InAttack() && now - m.AttackedAt > 0.4f)); // ...or the attack is over
                // Example: a member granted its token at 10 s that last attacked at 8 s loses it
                // just after 17 s.
                bool hung = now - m.TokenSince > 7f && now - m.AttackedAt > 2f; // stalled: blocked, behind a wall - hand it on
                if (drop || hung)
                {
                    m.Token = false;
                    m.Charging = false;
                    // At level 3 with StarSkill on, the 1.2 s cooldown becomes about 0.71 s.
                    m.CooldownUntil = now + 1.2f * Quick(m);
                    m.WaitSince = now;
                }
                else held++;
            }
            foreach (Member m in f.Members) // start the wait clock for everyone without a token
                if (!m.Token && m.WaitSince < 0f) m.WaitSince = now;

            // Priority: nearest first, with a bonus the longer ago a member last attacked
            // and, with FlankBehind, for slots behind the target.
            Vector3 tp = f.Target.transform.position;
            bool tired = Plugin.PunishTired.Value && f.Target is Player fp && fp.GetStamina() < 5f;
            while (held < maxTokens)
            {
                Member pick = null;
                float pickDist = float.MaxValue;
                foreach (Member m in f.Members)
                {
                    if (m.Token || Benched(m)) continue;
                    if (now < m.CooldownUntil && !tired) continue;
                    // pack: once one token is out, further ones go only to members behind the target
                    if (pack && !starved && held > 0 && !Rear(m, f.Target, facing)) continue;
                    float cost = Utils.DistanceXZ(Acc.Char(m.Ai).transform.position, tp)
                        - Mathf.Min(6f, (now - m.AttackedAt) * 0.4f);
                    if (Plugin.FlankBehind.Value && m.HasSlot)
                    {
                        // facing is the target's forward here.
                        float off = Mathf.Abs(Mathf.DeltaAngle(m.Slot, facing)); // 180 = rear slot
                        if (pack)
                        {
                            if (off > 110f) cost -= 4f; else if (off > 60f) cost -= 2f;
                        }
                        else
                        {
                            if (off > 110f) cost -= 1.5f; else if (off > 60f) cost -= 0.7f;
                        }
                    }
                    if (cost < pickDist) { pickDist = cost; pick = m; }
                }
                if (pick == null) break;
                Grant(pick, now, false);
                held++;
            }

            // PATIENCE: when all tokens are out and none was granted out of patience, the member
            // that has waited longest past its patience limit gets an extra token.
            if (Plugin.Patience.Value > 0f && held >= maxTokens && !pack)
            {
                bool chargeOut = false;
                float latest = -99f;
                foreach (Member m in f.Members)
                {
                    if (m.Token && m.Charging) chargeOut = true;
                    latest = Mathf.Max(latest, m.AttackedAt);
                }
                if (!chargeOut)
                {
                    Member pick = null;
                    float mostPatient = 0f;
                    foreach (Member m in f.Members)
                        if (!m.Token && !Benched(m) && m.WaitSince >= 0f)
                        {
                            float wait = now - m.WaitSince;
                            float limit = Plugin.Patience.Value * Quick(m);
                            // within 2 s of any attack the limit is 2 s longer
                            if (now - latest < 2f) limit += 2f;
                            if (wait > limit && wait > mostPatient) { mostPatient = wait; pick = m; }
                        }
                    if (pick != null) Grant(pick, now, true);
                }
            }

            // On-deck: the member whose attack is next in line.
            Member leader = null;
            float leadDist = float.MaxValue;
            foreach (Member m in f.Members)
            {
                m.OnDeck = false;
                if (m.Token || Benched(m)) continue;
                // Same ranking as the grant loop but without the flank bonus, plus 3 m for members
                // on cooldown.
                float cost = Utils.DistanceXZ(Acc.Char(m.Ai).transform.position, tp)
                    - Mathf.Min(6f, (now - m.AttackedAt) * 0.4f)
                    + (now < m.CooldownUntil ? 3f : 0f); // members on cooldown rank lower
                if (cost < leadDist) { leadDist = cost; leader = m; }
            }
            if (leader != null) leader.OnDeck = true;
        }

        public static bool MayAttack(MonsterAI ai, Character t)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return true;
            foreach (Member m in f.Members)
                if (m.Ai == ai) return m.Token;
            return true; // not in the list yet - let the first tick sort it out
        }

        public static void Attacked(MonsterAI ai, Character t)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return;
            foreach (Member m in f.Members)
                if (m.Ai == ai)
                {
                    m.AttackedAt = Time.time;
                    m.SwingStart = Time.time;
                    // Predicted impact is one windup after the swing starts; Landed may overwrite
                    // it with the real time.
                    m.HitEta = Time.time + Brain.WindupOf(ai);
                }
        }

        /// <summary>The attack landed: its impact time is now.</summary>
        public static void Landed(MonsterAI ai)
        {
            foreach (Fight f in Fights.Values)
                foreach (Member m in f.Members)
                    if (m.Ai == ai && Time.time - m.SwingStart < 3f)
                        m.HitEta = Time.time;
        }

        // Turn-taking: a swing is held while another member's attack lands within
        // Stagger seconds of ours. A tired player is hit regardless.
        public static bool OffBeat(MonsterAI ai, Character t, float windup, out string why)
        {
            why = "";
            float stagger = Plugin.Stagger.Value;
            if (stagger <= 0f || !Fights.TryGetValue(t, out Fight f)) return true;
            if (Plugin.PunishTired.Value && t is Player p && p.GetStamina() < 5f) return true;
            float now = Time.time, myEta = now + windup;
            foreach (Member m in f.Members)
            {
                if (m.Ai == ai) continue;
                if (now - m.SwingStart > 3f) continue; // not swinging a while
                Character oc = Acc.Char(m.Ai);
                if (oc == null || oc.IsDead() || oc.IsStaggering()) continue;
                // A finished swing keeps blocking for 0.05 s past its impact.
                if (m.HitEta < now - 0.05f && !oc.InAttack()) continue; // its impact is past and it is no longer attacking
                // Example: Stagger 0.5, a partner lands in 0.8 s and our windup is 0.6 s. They are
                // 0.2 s apart, so the swing is held. Stagger 0 or less turns this off.
                if (myEta < m.HitEta + stagger && myEta > m.HitEta - stagger)
                {
                    why = "taking turns (partner lands in " + (m.HitEta - now).ToString("0.00") + " s)";
                    return false;
                }
            }
            return true;
        }

        public static int WaitRank(Character t, MonsterAI ai)
        {
            if (!Fights.TryGetValue(t, out Fight f)) return 0;
            Character mine = Acc.Char(ai);
            if (mine == null) return 0;
            float d = Utils.DistanceXZ(mine.transform.position, t.transform.position);
            // Counts members without a token that stand strictly closer; 0 means this one is the
            // nearest waiting.
            int n = 0;
            foreach (Member m in f.Members)
            {
                if (m.Ai == ai || m.Token || m.Ai == null) continue;
                Character ch = Acc.Char(m.Ai);
                if (ch != null && Utils.DistanceXZ(ch.transform.position, t.transform.position) < d) n++;
            }
            return n;
        }

        public static IEnumerable<Member> Others(Character t, MonsterAI ai)
        {
            if (!Fights.TryGetValue(t, out Fight f)) yield break;
            foreach (Member m in f.Members)
                if (m.Ai != ai && m.Ai != null) yield return m;
        }

        public static void Prune()
        {
            dead.Clear();
            foreach (KeyValuePair<Character, Fight> kv in Fights)
            {
                // A destroyed target compares equal to null under Unity's rules. Empty fights are
                // kept for 5 s after their last update. Keys are collected first because a
                // dictionary cannot be changed while it is enumerated.
                if (kv.Key == null || (kv.Value.Members.Count == 0 && Time.time - kv.Value.LastUpdate > 5f))
                    dead.Add(kv.Key);
            }
            foreach (Character c in dead) Fights.Remove(c);
            // Destroyed monsters compare equal to null; their cached pack answers go too.
            List<MonsterAI> gone = new List<MonsterAI>();
            foreach (MonsterAI ai in packOf.Keys) if (ai == null) gone.Add(ai);
            foreach (MonsterAI ai in gone) packOf.Remove(ai);
        }
    }
}
