/*
 * Helpers that change how hostile mobs fight. Reach estimates how far each mob prefab strikes with
 * each weapon. It first solves this from the attack origin and sweep, then refines it by timing
 * each melee swing from Started to Triggered. Targeting keeps, per AI, a decaying memory of the
 * damage each attacker has dealt. It scores every sensed enemy by nearness, shared out by
 * Director.CountOn, plus that damage, and leaves the current target only when a rival clearly and
 * steadily wins. NavPieces marks navmesh sources from configured building pieces as not walkable,
 * while Building is set. The dictionaries only shrink when their Prune methods run.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Instinct
{
    // Private members are read by field reference rather than by name lookups
    // on every access.
    internal static class Acc
    {
        public static readonly AccessTools.FieldRef<BaseAI, Character> Char =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        public static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        public static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
        public static readonly AccessTools.FieldRef<MonsterAI, float> MinAttackInterval =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_minAttackInterval");
    }

    internal static class Reach
    {
        // What a mob actually strikes with, per weapon - learned from its own
        // swings once it has attacked, and a solved estimate until it has.
        public static string Key(Character me, ItemDrop.ItemData w)
            => Utils.GetPrefabName(me.gameObject) + "|" + w.m_shared.m_name;

        /// <summary>
        /// Null-safe. Only horizontal, vertical and area attacks count as melee, so every other
        /// attack type takes the weapon's m_aiAttackRange in Get.
        /// </summary>
        public static bool Melee(Attack a)
            => a != null && (a.m_attackType == Attack.AttackType.Horizontal
                || a.m_attackType == Attack.AttackType.Vertical
                || a.m_attackType == Attack.AttackType.Area);

        /// <summary>
        /// Uses the named origin joint under the visual when it exists. An empty joint name, or one
        /// that is not found, falls back to the humanoid's own transform.
        /// </summary>
        private static Transform Origin(Humanoid h, Attack a)
        {
            if (!string.IsNullOrEmpty(a.m_attackOriginJoint))
            {
                var t = Utils.FindChild(h.GetVisual().transform, a.m_attackOriginJoint);
                if (t != null) return t;
            }
            return h.transform;
        }

        // How far the attack reaches past its origin: range plus ray width.
        private static float Sweep(Attack a)
            => a.m_attackRange + a.m_attackRayWidth + Mathf.Max(0f, a.m_attackRayWidthCharExtra);

        public class Info
        {
            public float Reach;         // metres, from the humanoid's own position to wound
            public float Windup = 0.7f; // observed seconds from the swing start to its trigger
            /// <summary>
            /// Count of observed swings. Zero means Reach and Windup are still the solved estimate
            /// and default, and the first observation replaces them outright.
            /// </summary>
            public int N;
        }

        /// <summary>
        /// Keyed by prefab and weapon name, so every mob of one prefab shares and trains one entry.
        /// Entries are never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Info> Learned
            = new System.Collections.Generic.Dictionary<string, Info>();

        // Solved once per weapon, from where the attack origin sits ahead of
        // the humanoid plus the attack's sweep.
        public static Info Get(Humanoid h, ItemDrop.ItemData w)
        {
            // The first call caches its result, so the estimate reflects the origin joint's pose
            // at that moment.
            string k = Key(h, w);
            if (Learned.TryGetValue(k, out Info i)) return i;
            Attack a = w.m_shared.m_attack;
            i = new Info();
            if (Melee(a))
            {
                Vector3 o = Origin(h, a).position - h.transform.position;
                // The origin offset is flattened and projected onto the facing, with a floor of
                // 0.5. Example: origin 0.8 m ahead plus a sweep of 1.8 gives a reach of 2.6.
                i.Reach = Mathf.Max(0.5f, Vector3.Dot(new Vector3(o.x, 0f, o.z), h.transform.forward))
                          + Sweep(a);
            }
            else
                i.Reach = w.m_shared.m_aiAttackRange;
            return Learned[k] = i;
        }

        // Gap to the target now, and where it will be by the time our swing
        // leaves, at its current velocity.
        public static void Gaps(Character me, Character t, Info i, out float now, out float then)
        {
            // Both gaps are horizontal and measured to the target's surface, so they go negative
            // when the bodies overlap. Example: target 3 m away with radius 0.5, moving straight
            // away at 2 m/s, windup 0.7: now is 2.5, then is 3 + 1.4 - 0.5 = 3.9.
            Vector3 d = t.transform.position - me.transform.position; d.y = 0f;
            now = d.magnitude - t.GetRadius();
            Vector3 v = t.GetVelocity(); v.y = 0f;
            Vector3 fut = d + v * i.Windup;
            then = fut.magnitude - t.GetRadius();
        }

        /// <summary>
        /// Snapshot taken at swing start. Reach is measured from where the mob stood and faced
        /// then, not from where it has moved by the trigger.
        /// </summary>
        private class Pending
        {
            public float T;
            public Vector3 Pos, Fwd;
            public string Key;
            public Attack A;
        }

        private static readonly System.Collections.Generic.Dictionary<Humanoid, Pending> Open
            = new System.Collections.Generic.Dictionary<Humanoid, Pending>();

        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttChar =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// Players and non-melee attacks are ignored. A new start overwrites any still-open swing
        /// for the same humanoid.
        /// </summary>
        public static void Started(Humanoid h)
        {
            if (h == null || h.IsPlayer()) return;
            Attack a = CurAttack(h);
            ItemDrop.ItemData w = h.GetCurrentWeapon();
            if (!Melee(a) || w == null) return;
            Vector3 f = h.transform.forward; f.y = 0f;
            Open[h] = new Pending { T = Time.time, Pos = h.transform.position, Fwd = f.normalized, Key = Key(h, w), A = a };
        }

        public static void Triggered(Attack a)
        {
            Humanoid h = AttChar(a);
            // Only the same Attack object that opened the swing closes it. A trigger from any
            // other attack leaves the pending entry for Prune.
            if (h == null || !Open.TryGetValue(h, out Pending p) || !ReferenceEquals(p.A, a)) return;
            Open.Remove(h);
            MonsterAI md = h.GetComponent<MonsterAI>();
            if (md != null) Director.Landed(md);
            float w = Time.time - p.T;
            // Director.Landed has already been told by this point. Only the learning is skipped
            // for timings of 20 ms or less, or over 3 s.
            if (w <= 0.02f || w > 3f) return;
            Vector3 o = Origin(h, a).position - p.Pos; o.y = 0f;
            float r = Mathf.Max(0.3f, Vector3.Dot(o, p.Fwd)) + Sweep(a);
            if (!Learned.TryGetValue(p.Key, out Info i))
                Learned[p.Key] = i = new Info();
            // The first sample replaces the estimate, and later ones move 25% toward the new
            // value. Example: a reach of 2.6 with a new sample of 3.0 becomes 2.7.
            if (i.N == 0) { i.Reach = r; i.Windup = w; }
            else { i.Reach = Mathf.Lerp(i.Reach, r, 0.25f); i.Windup = Mathf.Lerp(i.Windup, w, 0.25f); }
            i.N++;
        }

        public static void Prune()
        {
            System.Collections.Generic.List<Humanoid> gone = null;
            // Expired keys are collected first, because removing from a dictionary while
            // enumerating it throws. Destroyed humanoids, and swings open longer than 4 s, are
            // dropped.
            foreach (System.Collections.Generic.KeyValuePair<Humanoid, Pending> kv in Open)
                if (kv.Key == null || Time.time - kv.Value.T > 4f)
                    (gone ?? (gone = new System.Collections.Generic.List<Humanoid>())).Add(kv.Key);
            if (gone != null) foreach (Humanoid h in gone) Open.Remove(h);
        }
    }

    internal static class Targeting
    {
        /// <summary>
        /// MinCommit is the seconds the current target must be held, and Dwell the seconds a rival
        /// must stay best, before a normal switch. Margin is the factor a rival must beat beyond 3
        /// m, and MarginClose the factor within 3 m.
        /// </summary>
        private const float MinCommit = 3f;
        private const float Dwell = 0.75f;
        private const float Margin = 1.3f;
        private const float MarginClose = 1.1f;
        private const float HalfLife = 8f;

        // Per-attacker threat from the damage taken recently, and the weighing
        // between a new prospect and the target already held.
        private class Mem
        {
            /// <summary>
            /// Cur and Since track the target and when it was taken. Rival and RivalSince track the
            /// current best competitor. LastHitter and LastHitAt make a switch "fresh" for 1.5 s.
            /// </summary>
            public Character Cur, Rival, LastHitter;
            public float Since = -99f, RivalSince = -99f;
            public readonly System.Collections.Generic.Dictionary<Character, float> Dmg
                = new System.Collections.Generic.Dictionary<Character, float>();
            /// <summary>
            /// DmgAt is the time Decay last ran. The first call only stamps it, because the map is
            /// empty.
            /// </summary>
            public float DmgAt, LastHitAt = -99f;
        }
        private static readonly System.Collections.Generic.Dictionary<BaseAI, Mem> Mems
            = new System.Collections.Generic.Dictionary<BaseAI, Mem>();
        private static readonly AccessTools.FieldRef<MonsterAI, float> UpdateTimer =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");

        // Bosses and tamed mobs keep the game's own targeting.
        public static bool Applies(BaseAI ai)
        {
            if (!Plugin.Active || !Plugin.SteadyTarget.Value || !(ai is MonsterAI)) return false;
            Character me = Acc.Char(ai);
            return me != null && !me.IsTamed() && !me.IsBoss()
                && me.GetFaction() != Character.Faction.Boss;
        }

        private static Mem Get(BaseAI ai)
            => Mems.TryGetValue(ai, out Mem m) ? m : (Mems[ai] = new Mem());

        // Remembered damage halves every HalfLife seconds; faint entries are
        // dropped.
        private static void Decay(Mem m)
        {
            // Example: 8 s elapsed gives k = 0.5, and 16 s gives 0.25.
            float e = Time.time - m.DmgAt, k = Mathf.Pow(0.5f, e / HalfLife);
            m.DmgAt = Time.time;
            if (e <= 0f || m.Dmg.Count == 0) return;
            // The keys are copied because entries are removed or rewritten inside the loop.
            foreach (Character c in new System.Collections.Generic.List<Character>(m.Dmg.Keys))
            {
                float v = m.Dmg[c] * k;
                if (c == null || v < 0.05f) m.Dmg.Remove(c);
                else m.Dmg[c] = v;
            }
        }

        public static void Damaged(BaseAI ai, float damage, Character attacker)
        {
            if (attacker == null || !Applies(ai)) return;
            Character me = Acc.Char(ai);
            Mem m = Get(ai); Decay(m);
            // Fraction of our own health, clamped and scaled.
            float d = Mathf.Clamp(damage / Mathf.Max(1f, me.GetMaxHealth()), 0.02f, 1f) * 60f;
            m.Dmg.TryGetValue(attacker, out float cur);
            m.Dmg[attacker] = cur + d;
            m.LastHitter = attacker; m.LastHitAt = Time.time;
            // Re-run the target search soon.
            if (ai is MonsterAI md && attacker != Acc.Target(md))
                UpdateTimer(md) = Mathf.Min(UpdateTimer(md), 0.1f);
        }

        // A nearness score of 10 / (1 + d/4), shared out among those already
        // on the target, plus what it has been hurting us with.
        private static float Threat(MonsterAI ai, Character me, Character c, Mem m)
        {
            // Uses full 3D distance. Example: 4 m away with nobody else on the target gives 10 / 2
            // = 5; with Split 0.5 and two others counted, 5 / 2 = 2.5.
            Vector3 dp = c.transform.position - me.transform.position; float d = dp.magnitude;
            float s = 10f / (1f + d / 4f)
                / (1f + Plugin.Split.Value * Director.CountOn(c, ai));
            if (m.Dmg.TryGetValue(c, out float dmg)) s += dmg;
            return s;
        }

        // Threat-scored target choice, stubborn once committed to.
        public static Character Choose(MonsterAI ai, Character vanilla)
        {
            // When the game's own search found nothing, no target is returned.
            if (vanilla == null) return null;
            Character me = Acc.Char(ai);
            Character cur = Acc.Target(ai);
            Mem m = Get(ai);
            float t = Time.time;
            Decay(m);
            // Any target change resets the hold.
            if (m.Cur != cur) { m.Cur = cur; m.Since = t; }
            // The current target counts as held only while it is alive, hostile and still sensed.
            bool held = cur != null && !cur.IsDead() && BaseAI.IsEnemy(me, cur)
                && ai.CanSenseTarget(cur);
            Character best = null; float bs = -1f, curS = -1f;
            foreach (Character p in Character.GetAllCharacters())
            {
                if (p == null || p.IsDead() || p.m_aiSkipTarget || !BaseAI.IsEnemy(me, p)) continue;
                if (p == Player.m_localPlayer && CinematicsManager.IsPlaying()) continue;
                BaseAI pai = p.GetBaseAI();
                if (pai != null && pai.IsSleeping()) continue;
                if (!ai.CanSenseTarget(p)) continue;
                float s = Threat(ai, me, p, m);
                if (p == cur) curS = s;
                if (s > bs) { bs = s; best = p; }
            }
            // If no enemy is sensed by this scan, the game's choice stands.
            if (best == null) return vanilla;
            Character pick = best;
            // Stickiness applies only when the held target was itself scored this pass (curS stays
            // -1 otherwise).
            if (held && best != cur && curS > 0f)
            {
                float td = Vector3.Distance(best.transform.position, me.transform.position);
                bool fresh = best == m.LastHitter && t - m.LastHitAt < 1.5f;
                // Switch only when the prospect clearly out-scores the current
                // target, has stayed that way over a dwell window, and the
                // current target has been held a minimum - unless the prospect
                // has just hurt us.
                bool wins = bs > curS * (td < 3f ? MarginClose : Margin);
                if (m.Rival != best) { m.Rival = best; m.RivalSince = t; }
                bool steady = t - m.RivalSince >= Dwell;
                // Keeps cur unless the prospect wins and has been steady or fresh, and the hold
                // has lasted MinCommit or the prospect is fresh.
                if (!((wins && (steady || fresh)) && (t - m.Since >= MinCommit || fresh)))
                {
                    pick = cur;
                    if (wins)
                        UpdateTimer(ai) = Mathf.Min(UpdateTimer(ai), 0.3f);
                }
            }
            else m.Rival = null;
            // Director.Leave runs before the hold and rival are reset to the new pick.
            if (pick != cur)
            {
                Director.Leave(ai);
                m.Cur = pick; m.Since = t; m.Rival = null;
            }
            return pick;
        }

        public static void Prune()
        {
            System.Collections.Generic.List<BaseAI> gone = null;
            foreach (BaseAI a in Mems.Keys)
                if (a == null) (gone ?? (gone = new System.Collections.Generic.List<BaseAI>())).Add(a);
            if (gone != null) foreach (BaseAI a in gone) Mems.Remove(a);
        }
    }

    internal static class NavPieces
    {
        /// <summary>
        /// Filter does nothing unless this flag is set.
        /// </summary>
        public static bool Building;
        private static bool Blocked(Component c)
        {
            if (c == null) return false;
            // Matches when the owning piece's prefab name contains any comma-separated NoClimb
            // entry, ignoring case. Blank entries are skipped, and non-pieces never match.
            Piece pc = c.GetComponentInParent<Piece>();
            if (pc == null) return false;
            string n = Utils.GetPrefabName(pc.gameObject);
            foreach (string s in Plugin.NoClimb.Value.Split(','))
            {
                string k = s.Trim();
                if (k.Length > 0 && n.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public static void Filter(System.Collections.Generic.List<NavMeshBuildSource> results)
        {
            if (!Building || results == null || string.IsNullOrEmpty(Plugin.NoClimb.Value)
                || !Plugin.Active) return;
            for (int i = 0; i < results.Count; i++)
            {
                NavMeshBuildSource b = results[i];
                // Sources already at area 1 are skipped. NavMeshBuildSource is a struct, so the
                // modified copy must be written back into the list.
                if (b.area == 1 || !Blocked(b.component)) continue;
                b.area = 1; // Not Walkable - the surface is there, it just cannot be climbed
                results[i] = b;
            }
        }
    }
}
