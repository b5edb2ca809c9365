/*
 * Steers humanoid monsters that have a target: Tick, or FlyTick for flyers, picks one behaviour
 * each frame and drives the character through SetMoveDir, SetRun and SetLookDir. Each MonsterAI
 * gets a State record, created on first use, that holds timers, smoothed values, a cached path and
 * weapon picks, so a choice can carry across frames. Tick tests its cases in a fixed priority
 * order and returns after the first one that claims the frame, writing its name into State.Mode.
 * Most walking goes through Move, which eases the wanted direction and then filters it through
 * contact avoidance, beam balance, navmesh edge sliding, ledge checks, facing-limited speed and
 * neighbour braking. Static dictionaries keyed by MonsterAI or Character hold the states, the
 * situation debounce, eased facings and navmesh agent ids, and every caller shares them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Instinct
{
    /// <summary>
    /// Everything here is static, so each field outside State is shared by all steered monsters;
    /// per-monster memory lives only in the State records.
    /// </summary>
    internal static class Brain
    {
        /// <summary>
        /// Per-monster memory between ticks, made by Get on first use. Timestamps are Time.time
        /// values; defaults of -99 or -1 read as long ago or unset, so time-since checks pass or
        /// skip on the first tick.
        /// </summary>
        public class State
        {
            /// <summary>
            /// Name of the behaviour picked on the latest tick. Tick also reads it back: ReadySince
            /// survives only while the previous mode was strike or close_in.
            /// </summary>
            public string Mode = "vanilla";
            public float LastActive;
            public Vector3 TargetVel;      // smoothed, ~0.5 s
            public float HarassAt = -99f;   // last time harass held the ranged weapon (equip hand-over)
            /// <summary>
            /// Set when harass decides to throw; HarassFires reports true for 0.3 s after it.
            /// </summary>
            public float HarassFire = -99f;
            /// <summary>
            /// Hysteresis flag for harass: moving starts when more than 35° off the slot or 3 m off
            /// the ring, and stops only under 10° and 1.5 m.
            /// </summary>
            public bool HarassMoving;
            public Vector3 SmoothDir;      // eased move direction
            /// <summary>
            /// Hysteresis for Hold: set once the slot point is more than 1 m away, cleared under
            /// 0.35 m, so the monster does not shuffle in place.
            /// </summary>
            public bool Repositioning;
            public bool TurnWalk;          // walking an arc or side step this frame
            public bool WasInAttack;       // for after-attack draw
            /// <summary>
            /// When Arsenal last scanned the inventory; scans repeat at most every 5 s, and the
            /// initial 0 forces the first one.
            /// </summary>
            public float ArsenalAt;
            /// <summary>
            /// Longest-range enemy weapon of each kind; an m_aiAttackRange above 8 counts as
            /// ranged, 8 or less as melee. Either is null when none qualifies.
            /// </summary>
            public ItemDrop.ItemData Melee, Ranged;
            /// <summary>
            /// Until this time Tick only stands and faces the target after a swing.
            /// </summary>
            public float RecoverUntil;
            public string Prefab;
            /// <summary>
            /// Slack recorded when InReach last restarted its out-of-reach timer; an improvement of
            /// more than 0.3 m on it restarts the timer again.
            /// </summary>
            public float FarGap;
            public readonly List<Vector3> Path = new List<Vector3>();  // path cache
            /// <summary>
            /// Starts far from any real goal so the first PathDir call treats the goal as moved.
            /// </summary>
            public Vector3 PathGoal = new Vector3(1e9f, 0, 0);
            /// <summary>
            /// Time of the last path query, shared by PathDir and FlyTick.
            /// </summary>
            public float PathTime = -99f;
            public float DriftSign = 1f;
            /// <summary>
            /// First time we stood in reach with the weapon ready; -1 while not counting.
            /// </summary>
            public float ReadySince = -1f;
            public int AfterKind;          // 1 = step out then circle, 2 = step back
            /// <summary>
            /// End time of the after-attack step; 0 cancels it.
            /// </summary>
            public float AfterUntil;
            public float AfterGoal;        // distance to reach before the step ends
            /// <summary>
            /// Plus or minus one: which side of the target line the step slides toward, used as a
            /// multiplier on the sideways vector.
            /// </summary>
            public int AfterSide;
            /// <summary>
            /// Side and end time of the curved approach that bends the path toward one flank.
            /// </summary>
            public int CurveSide;
            public float CurveUntil;
            public bool CurveRolled;       // one curved-approach roll per engagement, not per goal recompute
            /// <summary>
            /// Whether BeamWalk held us on a beam on its latest run.
            /// </summary>
            public bool OnBeam;
            public int MountTries;
            /// <summary>
            /// Behaviour name to the time Draw last picked it; a pick within the last 5 s weighs
            /// 0.3 of normal in the next draw.
            /// </summary>
            public readonly Dictionary<string, float> Used = new Dictionary<string, float>();
            /// <summary>
            /// Band slide side (-1, 0 or 1) and end time; SideCount reads other monsters' values
            /// here to avoid crowding one side.
            /// </summary>
            public int BandSide;
            public float BandUntil;
            /// <summary>
            /// Band rest end: until then Band just stands facing the target.
            /// </summary>
            public float BandRestUntil;
            /// <summary>
            /// Band hysteresis: BandIn is set under the inner distance and cleared at inner + 1 m;
            /// BandOut is set past outer and cleared once back at mid.
            /// </summary>
            public bool BandIn;
            public bool BandOut;
            /// <summary>
            /// Earliest time for the next dodge roll; set 3 s ahead whenever a roll is made,
            /// whether or not the dodge is taken.
            /// </summary>
            public float DodgeNext;
            /// <summary>
            /// Dodge side-step end time, 0.6 s after it starts, and its side.
            /// </summary>
            public float DodgeUntil;
            public int DodgeSide;
            public float FlushUntil;       // ranged may fire while flushing
            /// <summary>
            /// Chosen flush point and whether one is held; cleared when the target is seen again.
            /// </summary>
            public Vector3 FlushSpot;
            public bool FlushHasSpot;
            /// <summary>
            /// When the target was first found hidden; -1 while it is visible.
            /// </summary>
            public float HiddenSince = -1f;
            /// <summary>
            /// Earliest time ShoutOf may play the alert effect again.
            /// </summary>
            public float ShoutNext;
            public Vector3 Anchor;         // home point for the defend style
            /// <summary>
            /// Anchor validity; Tick drops it after 20 s without activity, so the next engagement
            /// anchors where it starts.
            /// </summary>
            public bool HasAnchor;
            public string WhyNot = "vanilla";  // bench diagnostic: why did we not act this frame
            /// <summary>
            /// When WhyNot was last written.
            /// </summary>
            public float WhyAt = -99f;
            public float FarSince = -1f;   // since when we have been out of reach and not closing
            /// <summary>
            /// BeamMount does nothing until this time.
            /// </summary>
            public float MountPauseUntil;
            public Vector3 SegStart;       // from where the active waypoint was reached, for the lateral correction
            /// <summary>
            /// Whether SegStart holds a passed waypoint yet; Balance needs one.
            /// </summary>
            public bool HasSeg;
            public float JumpNext;
            public string Style = "advance";  // from the Styles setting, longest prefix match wins, anything else defaults to advance
        }
        /// <summary>
        /// Per-monster states; Get adds entries, HarassFires and HarassWeapon only look them up,
        /// and AgentTypesInUse skips keys that Unity reports as destroyed.
        /// </summary>
        public static readonly Dictionary<MonsterAI, State> States = new Dictionary<MonsterAI, State>();

        /// <summary>
        /// Static, so Tick runs the prunes once per 2 s for the whole game, on whichever monster
        /// ticks first after the deadline.
        /// </summary>
        static float nextPrune;
        /// <summary>
        /// Gates Why; calls to Why are compiled in only when BENCH is defined.
        /// </summary>
        public static bool Debug;
        /// <summary>
        /// Last UseGameIn text parsed, and its trimmed non-empty entries; GameBetterHere rebuilds
        /// the set only when the text changes.
        /// </summary>
        static string useGameCache;
        static HashSet<string> useGameSet = new HashSet<string>();
        /// <summary>
        /// Debounce for Situation: the answer currently held per monster.
        /// </summary>
        static readonly Dictionary<MonsterAI, string> sitNow = new Dictionary<MonsterAI, string>();
        /// <summary>
        /// A differing answer per monster, with the time it first appeared; it replaces the held
        /// one after 0.5 s unbroken.
        /// </summary>
        static readonly Dictionary<MonsterAI, KeyValuePair<string, float>> sitCand = new Dictionary<MonsterAI, KeyValuePair<string, float>>();
        /// <summary>
        /// Reflected methods looked up on first use and then reused.
        /// </summary>
        static MethodInfo doAttack;
        static MethodInfo getSettings;
        /// <summary>
        /// Layer mask built lazily by Free, Flush or Blocked, whichever runs first; 0 means not
        /// built yet.
        /// </summary>
        static int blockMask;
        /// <summary>
        /// Accessor for the character's private m_body rigidbody, used where the code moves the
        /// body or edits its velocity directly.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Reads Styles as comma-separated prefix=style pairs; entries without '=' or with it first
        /// are skipped. The longest prefix that starts the prefab name, ignoring case, wins.
        /// Example: 'A=far, AB=close' gives close for ABx, since 2 beats 1, and far for Ax; with no
        /// match the result stays advance.
        /// </summary>
        private static string StyleOf(string prefab)
        {
            string style = "advance";
            int best = -1;
            foreach (string e in Plugin.Styles.Value.Split(','))
            {
                int eq = e.IndexOf('=');
                if (eq > 0)
                {
                    string p = e.Substring(0, eq).Trim();
                    string s = e.Substring(eq + 1).Trim().ToLowerInvariant();
                    // Strict >, so among prefixes of equal length the first listed wins. A blank
                    // prefix such as ' =far' has length 0 and matches any name, beating only no
                    // match.
                    if (p.Length > best && prefab.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    {
                        style = s;
                        best = p.Length;
                    }
                }
            }
            return style;
        }

        /// <summary>The style's own gap, not one shared number.</summary>
        private static float WaitGap(State s)
        {
            // The gap is added to weapon range to give the waiting distance: close uses NearGap,
            // cautious uses FarGap, and every other style uses RingGap.
            return s.Style == "close" ? Plugin.NearGap.Value :
                s.Style == "cautious" ? Plugin.FarGap.Value : Plugin.RingGap.Value;
        }

        /// <summary>
        /// Reports whether the inventory holds a qualifying ranged weapon, not whether one is held;
        /// refreshes Arsenal on the way, at most every 5 s.
        /// </summary>
        public static bool HasRanged(MonsterAI ai)
        {
            State s = Get(ai);
            Arsenal(ai, s);
            return s.Ranged != null;
        }

        /// <summary>
        /// Same as HasRanged, for the melee slot.
        /// </summary>
        public static bool CanMelee(MonsterAI ai)
        {
            State s = Get(ai);
            Arsenal(ai, s);
            return s.Melee != null;
        }

        public static bool RangedRole(MonsterAI ai, Character t)
        {
            // Requires the held weapon to be ranged. Since && binds tighter than ||, either
            // Director's suppressor mark with Suppress on, or a running flush window, is enough.
            Humanoid h = Acc.Char(ai) as Humanoid;
            if (h == null || !IsRanged(h.GetCurrentWeapon())) return false;
            State s = Get(ai);
            return Plugin.Suppress.Value && Director.IsSup(ai, t) || Time.time < s.FlushUntil;
        }

        public static void ShoutOf(MonsterAI ai)
        {
            // Limited to one alert effect per 6 s per monster; the deadline is set before the
            // character check, so a missing character still uses up the slot.
            if (!Plugin.Shout.Value || ai == null) return;
            State s = Get(ai);
            if (Time.time < s.ShoutNext) return;
            s.ShoutNext = Time.time + 6f;
            Character me = Acc.Char(ai);
            if (me != null)
                ai.m_alertedEffects.Create(me.transform.position, me.transform.rotation, null, 1f, -1, default(ZDOID));
        }

        /// <summary>A heavy hit may make us back off for a moment.</summary>
        public static void Hurt(MonsterAI ai, float damage)
        {
            // Needs the feature on, RetreatChance above 0 and an eligible monster. Damage must
            // reach 15% of max health: 30 on a 200-health monster qualifies and 29 does not; then
            // the chance roll decides.
            if (!Plugin.Active || Plugin.RetreatChance.Value <= 0f || !Eligible(ai)) return;
            Character me = Acc.Char(ai);
            Character t = Acc.Target(ai);
            if (me == null || t == null || damage < me.GetMaxHealth() * 0.15f) return;
            if (UnityEngine.Random.value > Plugin.RetreatChance.Value) return;
            // Director.Release with 1.5 s, the same span as the step set up below.
            Director.Release(ai, 1.5f);
            State s = Get(ai);
            Vector3 toT = t.transform.position - me.transform.position;
            toT.y = 0;
            // Too close to get a direction: after the release nothing else is set.
            if (toT.sqrMagnitude < 0.01f) return;
            Vector3 away = -toT.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, toT.normalized);
            // Pick a random side; when the 2 m probe back and toward that side is not free, switch
            // to the other side without probing it.
            int f = UnityEngine.Random.value < 0.5f ? -1 : 1;
            if (!Free(me, (away * 0.4f + side * f * 0.92f).normalized, 2f)) f = -f;
            // Reuses the after-attack step: kind 2 slides back and sideways until 3 m further out
            // than now, or for at most 1.5 s, whichever comes first.
            s.AfterKind = 2;
            s.AfterSide = f;
            s.AfterGoal = toT.magnitude + 3f;
            s.AfterUntil = Time.time + 1.5f;
        }

        /// <summary>A player drawing a bow and looking at us.</summary>
        static bool AimedAt(Character me, Character t)
        {
            Player p = t as Player;
            // Only players count, and only with a draw of 30% or more.
            if (p == null || p.GetAttackDrawPercentage() < 0.3f) return false;
            // Uses the eye transform when there is one, else a point 1.6 m above the feet.
            Vector3 eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            Vector3 toMe = me.GetCenterPoint() - eye;
            float d = toMe.magnitude;
            // Ignored beyond 30 m and inside 1 m.
            if (d > 30f || d < 1f) return false;
            // The cone widens with our size: 8° plus the angle our radius subtends. Radius 0.5 at
            // 10 m adds about 2.9°, so a look within about 10.9° of our centre counts.
            float cone = 8f + Mathf.Atan2(me.GetRadius(), d) * Mathf.Rad2Deg;
            return Vector3.Angle(p.GetLookDir(), toMe) < cone;
        }

        public static float WindupOf(MonsterAI ai)
        {
            // 0.7 s when nothing is held, else the windup that Reach reports for the held weapon.
            Humanoid h = Acc.Char(ai) as Humanoid;
            ItemDrop.ItemData w = h != null ? h.GetCurrentWeapon() : null;
            if (w == null) return 0.7f;
            return Reach.Get(h, w).Windup;
        }

        /// <summary>
        /// True outright when prediction is off, or the held weapon is absent, ranged or not a
        /// melee attack. Otherwise why receives slack, gap and reach for diagnostics, with '?' when
        /// info.N is 0.
        /// </summary>
        public static bool InReach(MonsterAI ai, Character t, out string why)
        {
            why = "";
            if (!Plugin.PredictReach.Value) return true;
            Humanoid h = Acc.Char(ai) as Humanoid;
            ItemDrop.ItemData w = h != null ? h.GetCurrentWeapon() : null;
            if (w == null || IsRanged(w) || !Reach.Melee(w.m_shared.m_attack)) return true;
            Reach.Info info = Reach.Get(h, w);
            Reach.Gaps(h, t, info, out float slack, out float gap);
            State s = Get(ai);
            why = "slack " + slack.ToString("0.0") + "->" + gap.ToString("0.0") + " reach " + info.Reach.ToString("0.0") + (info.N == 0 ? "?" : "");
            // A target further above or below us than 1.5 m, or 60% of our height if that is more,
            // is out of reach whatever the gap.
            if (Mathf.Abs(t.transform.position.y - h.transform.position.y) > Mathf.Max(1.5f, h.GetHeight() * 0.6f))
            {
                why += " height";
                return false;
            }
            // In reach when the gap is at least 0.15 m inside reach and the slack is at most 0.75
            // m beyond it; this also stops the far timer.
            if (gap <= info.Reach - 0.15f && slack <= info.Reach + 0.75f)
            {
                s.FarSince = -1f;
                return true;
            }
            // Start the far timer when first out of reach, and restart it whenever slack improves
            // by more than 0.3 m on the recorded value, so only a stall keeps it running.
            if (s.FarSince < 0f || slack < s.FarGap - 0.3f)
            {
                s.FarSince = Time.time;
                s.FarGap = slack;
            }
            Vector3 toT = t.transform.position - h.transform.position;
            toT.y = 0;
            Vector3 tv = t.GetVelocity();
            tv.y = 0;
            // Target speed along the line away from us; positive means it is retreating.
            float away = toT.sqrMagnitude > 0.0001f ? Vector3.Dot(tv, toT.normalized) : 0f;
            // After 1.5 s without real closing, with the target not retreating at 1 m/s or more,
            // report in reach tagged 'stuck' and reset the timer. Example: slack stuck at 2.4 m
            // since t=10 with a still target gives true once t passes 11.5.
            if (Time.time - s.FarSince > 1.5f && away < 1f)
            {
                s.FarSince = -1f;
                why += " stuck";
                return true;
            }
            why += " far";
            return false;
        }

        /// <summary>
        /// The Conditional attribute removes every call to Why from builds without BENCH; with
        /// BENCH the call still needs Debug set.
        /// </summary>
        [System.Diagnostics.Conditional("BENCH")]
        public static void Why(MonsterAI ai, string why)
        {
            if (!Debug) return;
            State s = Get(ai);
            s.WhyNot = why;
            s.WhyAt = Time.time;
        }

        /// <summary>
        /// Creates the state on first request, setting the prefab name, a random drift sign and the
        /// style from StyleOf. Acc.Char must return a character here, since its gameObject is read
        /// without a check.
        /// </summary>
        private static State Get(MonsterAI ai)
        {
            State s;
            if (States.TryGetValue(ai, out s)) return s;
            s = new State();
            Character me = Acc.Char(ai);
            s.Prefab = Utils.GetPrefabName(me.gameObject);
            s.DriftSign = UnityEngine.Random.value > 0.5f ? 1f : -1f;
            s.Style = StyleOf(s.Prefab);
            States[ai] = s;
            return s;
        }

        /// <summary>
        /// True when name starts, ignoring case, with any trimmed non-empty comma-separated entry;
        /// an empty list gives false.
        /// </summary>
        public static bool Starts(string name, string list)
        {
            foreach (string e in list.Split(','))
            {
                string p = e.Trim();
                if (p.Length > 0 && name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool Eligible(MonsterAI ai)
        {
            // Rules out missing, tamed, boss, flying, swimming and non-humanoid characters,
            // boss-faction ones, and a dead or missing target.
            Character me = Acc.Char(ai);
            if (me == null || me.IsTamed() || me.IsBoss() || me.IsFlying() || me.IsSwimming() || !(me is Humanoid)) return false;
            if (me.GetFaction() == Character.Faction.Boss) return false;
            Character t = Acc.Target(ai);
            if (t == null || t.IsDead()) return false;
            // Checked last and only with a non-empty UseGameIn, because it runs Situation and so
            // advances its debounce.
            if (Plugin.UseGameIn.Value.Length > 0 && GameBetterHere(ai, me, t)) return false;
            return true;
        }

        /// <returns>still, back_off, strafe, pass or guard; a new answer must hold 0.5 s before it counts.</returns>
        public static string Situation(MonsterAI ai, Character me, Character t)
        {
            // Classifies the target's motion relative to us. Blocking wins first; under 1 m/s is
            // still; otherwise the cosine between its velocity and the line from us decides: above
            // 0.5 (within 60°) is back_off, below -0.5 is pass, else strafe. Example: a target
            // running at 3 m/s straight away from us gives back_off.
            Vector3 tv = t.GetVelocity();
            tv.y = 0;
            string now;
            if (t.IsBlocking()) now = "guard";
            else if (tv.magnitude < 1f) now = "still";
            else
            {
                Vector3 toT = t.transform.position - me.transform.position;
                toT.y = 0;
                // Under 0.1 m apart the cosine is taken as 0, which gives strafe.
                float away = toT.sqrMagnitude > 0.01f ? Vector3.Dot(tv.normalized, toT.normalized) : 0f;
                now = away > 0.5f ? "back_off" : away < -0.5f ? "pass" : "strafe";
            }
            string held;
            // The first call for a monster takes the answer straight away.
            if (!sitNow.TryGetValue(ai, out held))
            {
                sitNow[ai] = now;
                return now;
            }
            // Matching the held answer drops any candidate, so a flicker back resets the
            // candidate's 0.5 s clock.
            if (now == held)
            {
                sitCand.Remove(ai);
                return held;
            }
            KeyValuePair<string, float> cand;
            // A new or changed candidate starts its clock and the old answer is still returned.
            // Example: held still, strafe first seen at t=10, returned from the first call at
            // t>=10.5 that still sees strafe.
            if (!sitCand.TryGetValue(ai, out cand) || cand.Key != now)
            {
                sitCand[ai] = new KeyValuePair<string, float>(now, Time.time);
                return held;
            }
            if (Time.time - cand.Value >= 0.5f)
            {
                sitNow[ai] = now;
                sitCand.Remove(ai);
                return now;
            }
            return held;
        }

        /// <summary>
        /// Entries read 'prefab:situation' or '*:situation'; a match makes Eligible false. Example:
        /// '*:guard' releases every monster whose target is blocking, while 'X:pass' releases only
        /// prefab X while its target passes.
        /// </summary>
        static bool GameBetterHere(MonsterAI ai, Character me, Character t)
        {
            string list = Plugin.UseGameIn.Value;
            // Reparse only when the setting text has changed since the last call.
            if (list != useGameCache)
            {
                useGameCache = list;
                useGameSet = new HashSet<string>();
                foreach (string e in list.Split(','))
                {
                    string p = e.Trim();
                    if (p.Length > 0) useGameSet.Add(p);
                }
            }
            string sit = Situation(ai, me, t);
            return useGameSet.Contains("*:" + sit) || useGameSet.Contains(Utils.GetPrefabName(me.gameObject) + ":" + sit);
        }

        /// <summary>
        /// Layer mask for ground and piece raycasts, built lazily by BeamWalk or OnPiece.
        /// </summary>
        static int pieceMask;

        // ---------- bridges and beams: put our feet on the surface ----------

        /// <returns>True when standing on a beam this frame: steering takes over direction, this only corrects across the span.</returns>
        static bool BeamWalk(Character me, State s, Character t, float dt)
        {
            // Returns true only while standing on a beam this frame. Then it owns movement: it
            // pulls the body to the beam axis, strips sideways velocity, faces along the beam
            // toward the target and walks once aligned.
            if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
            Vector3 pos = me.transform.position;
            // Probe 2 m down from 0.5 m above the feet.
            if (!Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f, pieceMask))
            {
                s.OnBeam = false;
                return false;
            }
            Piece p = hit.collider.GetComponentInParent<Piece>();
            // Stays off unless the piece is a registered beam piece or we stand on narrow ground,
            // NavLinks.Candidate yields its ends a and b, and the hit lies no more than 0.3 m
            // below our feet.
            if (p == null || !(NavLinks.BeamPieces.Contains(p.GetInstanceID()) || OnNarrow(me)) || !NavLinks.Candidate(p, out Vector3 a, out Vector3 b) ||
                hit.point.y < pos.y - 0.3f)
            {
                s.OnBeam = false;
                return false;
            }
            Vector3 axis = b - a;
            axis.y = 0;
            Vector3 along = axis.normalized;
            Vector3 toT = t.transform.position - pos;
            toT.y = 0;
            // Walk whichever way along the axis has the target ahead.
            Vector3 target = Vector3.Dot(toT, along) >= 0f ? along : -along;
            Vector3 off = pos - a;
            off.y = 0;
            // Sideways offset from the axis line through a, with the along-axis part removed.
            Vector3 lateral = off - along * Vector3.Dot(off, along);
            Rigidbody body = BodyOf(me);
            if (body != null)
            {
                // Pull back toward the axis at rate dt*15, capped at 1: at 60 fps that is a
                // quarter of the offset per frame, and all of it at 15 fps or slower.
                body.position -= lateral * Mathf.Min(1f, dt * 15f);
                Vector3 side = Vector3.Cross(Vector3.up, along);
                Vector3 v = body.linearVelocity;
                // Remove the sideways part of velocity so the body does not drift off the span.
                body.linearVelocity = v - side * Vector3.Dot(v, side);
            }
            // Zero the eased direction so Move starts from rest after leaving the beam.
            s.SmoothDir = Vector3.zero;
            float align = Vector3.Dot(me.transform.forward, target);
            Face(me, target);
            float lat = lateral.magnitude;
            bool centered = lat < 0.15f;
            // Walk only when facing within about 26° (cosine 0.9), at 70% speed while off-centre
            // by 0.15 m or more; run only when centred and within about 14° (cosine 0.97).
            me.SetMoveDir(align > 0.9f ? target * (centered ? 1f : 0.7f) : Vector3.zero);
            me.SetRun(centered && align > 0.97f);
            s.OnBeam = true;
            s.MountTries = 0;
            s.Mode = "beam";
            return true;
        }

        static bool OnPiece(Character me)
        {
            // Probe 1.2 m down from 0.4 m up; true only when the hit belongs to a Piece.
            if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
            return Physics.Raycast(me.transform.position + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.2f, pieceMask) &&
                hit.collider.GetComponentInParent<Piece>() != null;
        }

        /// <summary>Ground falls away on both sides: a beam or a narrow ledge.</summary>
        static bool OnNarrow(Character me)
        {
            // Tests for a drop 0.7 m to each side along the character's right axis; with no
            // ZoneSystem it reports false.
            if (ZoneSystem.instance == null) return false;
            Vector3 pos = me.transform.position;
            Vector3 side = me.transform.right;
            return Drop(pos, side, 0.7f) && Drop(pos, -side, 0.7f);
        }

        /// <summary>The ground at this distance lies more than 1.2 m below us.</summary>
        static bool Drop(Vector3 pos, Vector3 dir, float dist)
        {
            // False when GetSolidHeight finds no height, so unknown ground does not count as a
            // drop.
            Vector3 at = pos + dir * dist;
            return ZoneSystem.instance.GetSolidHeight(at, out float hy, 1000) && hy < pos.y - 1.2f;
        }

        // ---------- beam_mount: step onto a nearby beam that leads toward the target ----------

        /// <returns>False when no usable beam is within reach: the caller repaths for real.</returns>
        public static bool TryBeam(MonsterAI ai, float dt)
        {
            // Beam walking is tried before mounting, and either success marks the monster active.
            // An attacking, flying, non-humanoid or missing character gets false.
            if (!Plugin.Bridges.Value) return false;
            Character me = Acc.Char(ai);
            Character t = Acc.Target(ai);
            if (me == null || t == null || me.InAttack() || me.IsFlying() || !(me is Humanoid)) return false;
            State s = Get(ai);
            if (BeamWalk(me, s, t, dt)) { s.LastActive = Time.time; return true; }
            if (BeamMount(me, s, t, dt)) { s.LastActive = Time.time; return true; }
            return false;
        }

        /// <summary>
        /// Across all registered beams, finds the nearest point on a segment at least 0.5 m long
        /// and within 6 m, with a height gap under 1.6 m on the ground or 2.6 m in the air, whose
        /// end toward the target lies at least 1 m nearer the target than we are. Then steers onto
        /// it.
        /// </summary>
        static bool BeamMount(Character me, State s, Character t, float dt)
        {
            // Skipped while paused or when no beams exist.
            if (NavLinks.Beams.Count == 0 || Time.time < s.MountPauseUntil) return false;
            Vector3 pos = me.transform.position;
            Vector3 toT = t.transform.position - pos;
            float dist = Utils.DistanceXZ(pos, t.transform.position);
            float best = 6f;
            Vector3 bestPt = Vector3.zero, bestDir = Vector3.zero;
            bool found = false;
            foreach (NavLinks.Beam be in NavLinks.Beams.Values)
            {
                Vector3 seg = be.B - be.A;
                seg.y = 0;
                float slen = seg.magnitude;
                if (slen < 0.5f) continue;
                Vector3 d = seg / slen;
                Vector3 rel = pos - be.A;
                rel.y = 0;
                // Closest point on the segment, clamped to its ends, with the height interpolated
                // between the ends.
                float along = Mathf.Clamp(Vector3.Dot(rel, d), 0f, slen);
                Vector3 pt = be.A + d * along;
                pt.y = Mathf.Lerp(be.A.y, be.B.y, along / slen);
                float off = Utils.DistanceXZ(pos, pt);
                if (off >= best || Mathf.Abs(pt.y - pos.y) > (me.IsOnGround() ? 1.6f : 2.6f)) continue;
                Vector3 end = Vector3.Dot(toT, d) >= 0f ? be.B : be.A;
                // The beam must gain ground: at 10 m from the target an end 9.5 m away fails,
                // since 9.5 + 1 >= 10, while one 8.5 m away passes.
                if (Utils.DistanceXZ(end, t.transform.position) + 1f >= dist) continue;
                best = off;
                bestPt = pt;
                bestDir = Vector3.Dot(toT, d) >= 0f ? d : -d;
                found = true;
            }
            if (!found) return false;

            Vector3 toPt = bestPt - pos;
            toPt.y = 0;
            float push = toPt.magnitude;
            // Aim 1 m past the closest point along the beam toward the target, so we arrive
            // heading along it.
            Vector3 aim = bestPt + bestDir * 1f - pos;
            aim.y = 0;
            Vector3 want = aim.sqrMagnitude > 0.01f ? aim.normalized : bestDir;
            s.SmoothDir = Vector3.zero;
            Face(me, want);
            // Facing counts within about 37° (cosine 0.8).
            bool facing = Vector3.Dot(me.transform.forward, want) > 0.8f;
            if (bestPt.y - pos.y > 0.1f) return false;   // above us: leave it to the path
            // Within 1.6 m of the point, steering switches to mount mode.
            if (push < 1.6f && (bestPt.y - pos.y > 0.1f || !me.IsOnGround()))
            {
                s.Mode = "mount";
                if (!me.IsOnGround())
                {
                    Rigidbody body = BodyOf(me);
                    if (body != null && pos.y > bestPt.y - 0.1f)
                    {
                        // near the top: settle back onto the surface centreline
                        Vector3 drift = bestPt - pos;
                        drift.y = 0;
                        Vector3 side = Vector3.Cross(Vector3.up, bestDir);
                        body.position += side * Vector3.Dot(drift, side) * Mathf.Min(1f, dt * 12f);
                    }
                    if (body != null)
                    {
                        // steer the sideways velocity toward the beam axis
                        Vector3 disp = bestPt - pos;
                        disp.y = 0;
                        Vector3 side = Vector3.Cross(Vector3.up, bestDir);
                        float lateral = Vector3.Dot(disp, side);
                        Vector3 v2 = body.linearVelocity;
                        // Sideways correction speed is 4 m/s per metre off the axis, capped at 3
                        // m/s: 0.5 m off gives 2 m/s, blended in at dt*8 per frame.
                        float corr = Mathf.Clamp(lateral * 4f, -3f, 3f);
                        body.linearVelocity = v2 + side * (corr - Vector3.Dot(v2, side)) * Mathf.Min(1f, dt * 8f);
                    }
                    me.SetMoveDir(want);
                    me.SetRun(true);
                    return true;
                }
                Vector3 stepVel = me.GetVelocity();
                stepVel.y = 0;
                bool approach = Drop(pos, want, me.GetRadius() + 0.3f + stepVel.magnitude * 0.35f);
                if (approach)
                {
                    // a drop lies within the momentum distance: back away gently from it, or stop
                    Vector3 away = pos - bestPt;
                    away.y = 0;
                    Vector3 backAway = away.sqrMagnitude > 0.01f ? away.normalized : -want;
                    Face(me, want);
                    me.SetMoveDir(push < 0.5f && !Drop(pos, backAway, me.GetRadius() + 0.3f) ? backAway * 0.4f : Vector3.zero);
                    me.SetRun(false);
                    return true;
                }
                // close to the point: stop rather than over-run it
                bool overRun = push < 0.9f;
                me.SetMoveDir(facing && !overRun ? want * 0.5f : Vector3.zero);
                me.SetRun(false);
                return true;
            }
            // On the approach: give up if a drop lies just ahead, else walk once facing, at the
            // distance clamped to 0.5–1 of full speed, and run beyond 2 m.
            if (Drop(pos, want, me.GetRadius() + 0.4f)) return false;
            me.SetMoveDir(facing ? want * Mathf.Clamp(push, 0.5f, 1f) : Vector3.zero);
            me.SetRun(push > 2f);
            s.Mode = "mount";
            return true;
        }

        /// <summary>
        /// Counterpart of Eligible for flyers: needs a flying, untamed, non-boss character and a
        /// living target.
        /// </summary>
        public static bool FlyerEligible(MonsterAI ai)
        {
            Character me = Acc.Char(ai);
            if (me == null || !me.IsFlying() || me.IsTamed() || me.IsBoss()) return false;
            Character t = Acc.Target(ai);
            return t != null && !t.IsDead();
        }

        /// <summary>
        /// Refreshes Melee and Ranged from the inventory at most every 5 s. Only items aimed at
        /// enemies with a positive attack range count; above 8 goes to ranged, the rest to melee,
        /// keeping the longest of each. Example: ranges 2.5, 4 and 20 give melee 4 and ranged 20.
        /// </summary>
        static void Arsenal(MonsterAI ai, State s)
        {
            if (s.ArsenalAt > 0f && Time.time - s.ArsenalAt < 5f) return;
            s.ArsenalAt = Time.time;
            // Cleared before the scan, so a missing inventory leaves both null until the next scan
            // 5 s later.
            s.Melee = null;
            s.Ranged = null;
            Humanoid h = Acc.Char(ai) as Humanoid;
            if (h == null || h.GetInventory() == null) return;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
            {
                if (it == null || it.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) continue;
                if (it.m_shared.m_aiAttackRange <= 0f) continue;
                if (it.m_shared.m_aiAttackRange > 8f)
                {
                    // Strict >, so the first of several items with equal range is kept.
                    if (s.Ranged == null || it.m_shared.m_aiAttackRange > s.Ranged.m_shared.m_aiAttackRange) s.Ranged = it;
                }
                else if (s.Melee == null || it.m_shared.m_aiAttackRange > s.Melee.m_shared.m_aiAttackRange) s.Melee = it;
            }
        }

        public static bool IsRanged(ItemDrop.ItemData w)
        {
            // The same 8 m split that Arsenal uses.
            return w != null && w.m_shared.m_aiAttackRange > 8f;
        }

        public static bool HoldsRanged(MonsterAI ai)
        {
            // True only when the held weapon is ranged and no melee weapon is available to switch
            // to.
            Humanoid h = Acc.Char(ai) as Humanoid;
            ItemDrop.ItemData current = h != null ? h.GetCurrentWeapon() : null;
            if (current == null || current.m_shared.m_aiAttackRange <= 8f) return false;
            State s = Get(ai);
            Arsenal(ai, s);
            return s.Melee == null;
        }

        /// <returns>True when ranged is allowed. When not, re-equip the melee weapon.</returns>
        public static bool RangedAllowed(MonsterAI ai, Character t)
        {
            // Non-ranged weapons pass. For a ranged one, distance is measured to the target's
            // edge, and when ranged is refused and a melee weapon exists, that weapon is equipped
            // as a side effect.
            Character me = Acc.Char(ai);
            Humanoid h = me as Humanoid;
            ItemDrop.ItemData w = h != null ? h.GetCurrentWeapon() : null;
            if (!IsRanged(w)) return true;
            State s = Get(ai);
            Arsenal(ai, s);
            float dist = Utils.DistanceXZ(me.transform.position, t.transform.position) - t.GetRadius();
            float range = w.m_shared.m_aiAttackRange;
            bool clearLine = !Blocked(me, t);
            // A monster with only a ranged weapon fires with a clear line within 80% of range.
            if (s.Melee == null) return clearLine && dist <= range * 0.8f;
            // Suppression: allowed with a clear line, within 80% of range, more than 2 m beyond
            // melee range and with no other monster engaged; not while ChaseRunner is on and the
            // target runs.
            if (Plugin.Suppress.Value && !(Plugin.ChaseRunner.Value && Running(t)) && Director.IsSup(ai, t) && clearLine
                && dist <= range * 0.8f && dist > s.Melee.m_shared.m_aiAttackRange + 2.0f && !Director.SomeoneEngaged(t, ai)) return true;
            // During a flush, the line and 80% test alone is enough.
            if (Time.time < s.FlushUntil && clearLine && dist <= range * 0.8f)
                return true;
            // throw at a target moving away, or one we have no path to
            Vector3 toT = t.transform.position - me.transform.position;
            toT.y = 0;
            // Running here means moving away from us faster than 2 m/s.
            bool running = toT.sqrMagnitude > 0.01f && Vector3.Dot(t.GetVelocity(), toT.normalized) > 2f;
            bool stuck = !Pathfinding.instance.HavePath(me.transform.position, t.transform.position, ai.m_pathAgentType);
            // A planned throw needs a clear line, a distance above melee range plus 4 m and within
            // 70% of range, and either no path or a runner that ChaseRunner will not chase.
            // Example: range 20 and melee 2 allow throws only between 6 and 14 m.
            bool planned = clearLine && dist <= range * 0.7f && dist > s.Melee.m_shared.m_aiAttackRange + 4f && (stuck || (running && !Plugin.ChaseRunner.Value));
            if (!planned) h.EquipItem(s.Melee);
            return planned;
        }

        public static void AfterEquipBest(Humanoid h)
        {
            // Only for eligible monsters now holding a ranged weapon; RangedAllowed then swaps
            // back to melee when ranged is not allowed.
            if (!Plugin.Active || h == null) return;
            MonsterAI ai = h.GetComponent<MonsterAI>();
            if (ai == null || !Eligible(ai)) return;
            Character t = Acc.Target(ai);
            if (t == null || !IsRanged(h.GetCurrentWeapon())) return;
            RangedAllowed(ai, t);
        }

        /// <summary>Flyers: vanilla while the line is clear, otherwise follow a ground path a little above it.</summary>
        public static void FlyTick(MonsterAI ai, float dt)
        {
            // Flyers keep vanilla behaviour while the body-height line is clear; otherwise they
            // follow a ground path raised above its waypoints.
            Character me = Acc.Char(ai);
            Character t = Acc.Target(ai);
            if (t == null || me.InAttack()) return;
            State s = Get(ai);
            if (!Blocked(me, t))
            {
                s.Mode = "fly_vanilla";
                s.LastActive = Time.time;
                return;
            }
            s.Mode = "fly_around";
            s.LastActive = Time.time;
            Vector3 pos = me.transform.position;
            float now = Time.time;
            // Repath every 0.5 s, or when the path runs out, starting from the ground height under
            // us.
            if (now - s.PathTime > 0.5f || s.Path.Count == 0)
            {
                s.PathTime = now;
                Vector3 from = pos;
                if (ZoneSystem.instance.GetSolidHeight(pos, out float hy, 1000)) from.y = hy;
                if (!Pathfinding.instance.GetPath(from, t.transform.position, s.Path, Pathfinding.AgentType.Humanoid, false, true, false))
                    s.Path.Clear();
            }
            // Drop waypoints already within 1 m horizontally.
            while (s.Path.Count > 0 && Utils.DistanceXZ(s.Path[0], pos) < 1f)
                s.Path.RemoveAt(0);
            Vector3 next = s.Path.Count > 0 ? s.Path[0] : t.transform.position;
            // Fly 1.1 m above the path near the target (within 6 m) and 1.6 m elsewhere; with no
            // path, aim at the target itself.
            float lift = Utils.DistanceXZ(next, t.transform.position) < 6f ? 1.1f : 1.6f;
            Vector3 d = new Vector3(next.x, next.y + lift, next.z) - pos;
            if (d.sqrMagnitude < 0.01f) return;
            d.Normalize();
            me.SetMoveDir(d);
            me.SetRun(true);
            Vector3 flat = d;
            flat.y = 0;
            if (flat.sqrMagnitude > 0.001f) Face(me, flat.normalized);
        }

        /// <summary>
        /// Main tick for eligible ground humanoids. It returns after the first behaviour that
        /// claims the frame, so the order below is the priority order, and each branch sets Mode.
        /// </summary>
        public static void Tick(MonsterAI ai, float dt)
        {
            Character me = Acc.Char(ai);
            Character t = Acc.Target(ai);
            if (t == null) return;
            // Joins Director before any early exit, so membership holds even while attacking.
            Director.Member m = Director.Join(ai, t);
            // While swinging, only mark it: the first tick after the swing runs recovery and the
            // after-attack draw.
            if (me.InAttack())
            {
                State st = Get(ai);
                st.WasInAttack = true;
                st.ReadySince = -1f;
                return;
            }
            if (me.IsStaggering()) return;
            // Harass may run up to 5 s after the target was last sensed, and only while this
            // monster is not engaged and has a ranged weapon in its inventory; everything else
            // needs sensing within 0.5 s.
            bool harassing = Plugin.Harass.Value && !m.Engaged && HasRanged(ai) && ai.IsAlerted() && Acc.SinceSensed(ai) < 5f;
            if (!harassing && (!ai.IsAlerted() || Acc.SinceSensed(ai) > 0.5f)) return;
            Humanoid h = me as Humanoid;
            ItemDrop.ItemData w = h.GetCurrentWeapon();
            if (w == null) return;
            // Shared prune every 2 s.
            if (Time.time > nextPrune)
            {
                nextPrune = Time.time + 2f;
                Director.Prune();
                Reach.Prune();
                Targeting.Prune();
                PruneFaces();
            }
            NavLinks.Tick();
            State s = Get(ai);
            // After 20 s idle the defend anchor is dropped and set again at the current spot just
            // below.
            if (Time.time - s.LastActive > 20f) s.HasAnchor = false;
            s.LastActive = Time.time;
            // Ready-in-reach counting survives only across strike and close_in ticks.
            if (s.Mode != "strike" && s.Mode != "close_in") s.ReadySince = -1f;
            Vector3 pos = me.transform.position, targetPos = t.transform.position;
            if (!s.HasAnchor)
            {
                s.Anchor = pos;
                s.HasAnchor = true;
            }

            // Not engaged and with a ranged weapon: harass takes over. After-attack timers are
            // cleared so a later switch back to melee starts fresh.
            if (Plugin.Harass.Value && !m.Engaged)
            {
                Arsenal(ai, s);
                if (s.Ranged != null)
                {
                    s.WasInAttack = false;
                    s.RecoverUntil = 0f;
                    s.AfterUntil = 0f;
                    if (HarassTick(ai, me, h, s, t, m, dt)) return;
                }
            }

            // First tick after a swing sets recovery. With KeepPressure and a target moving over 1
            // m/s, or in a pack, recovery shrinks to at most 0.15 s: Recovery 0.6 gives 0.15 then
            // and 0.6 otherwise. The after-attack draw runs only in the calm case.
            if (s.WasInAttack)
            {
                s.WasInAttack = false;
                Vector3 tv = t.GetVelocity();
                tv.y = 0;
                bool pressure = Plugin.KeepPressure.Value && tv.magnitude > 1f;
                bool pack = Director.InPack(ai, t);
                s.RecoverUntil = Time.time + (pressure || pack ? Mathf.Min(0.15f, Plugin.Recovery.Value) : Plugin.Recovery.Value);
                if (Plugin.AfterDraw.Value && !pressure && !pack) AfterAttackDraw(me, s, ai, t);
            }
            if (Time.time < s.RecoverUntil)
            {
                Vector3 look = targetPos - pos;
                look.y = 0;
                Stand(me, s, look.sqrMagnitude > 0.001f ? look.normalized : me.transform.forward);
                s.Mode = "recover";
                return;
            }
            // Standing on a beam overrides everything after recovery.
            if (Plugin.Bridges.Value && BeamWalk(me, s, t, dt)) return;

            Vector3 rel = targetPos - pos;
            rel.y = 0;
            Vector3 fwd = me.transform.forward;
            fwd.y = 0;
            // Target within 4 m plus its radius and more than about 110° off our facing (cosine
            // below -0.35): cancel steps, slides and curves and turn in place first.
            if (Plugin.RearWatch.Value && rel.magnitude < 4f + t.GetRadius() && rel.sqrMagnitude > 0.01f && Vector3.Dot(fwd.normalized, rel.normalized) < -0.35f)
            {
                // target behind us: turn first
                s.AfterUntil = 0f;
                s.BandUntil = 0f;
                s.CurveUntil = 0f;
                Stand(me, s, rel.normalized);
                s.Mode = "turn";
                return;
            }

            // Continue a step-out, unless we hold the token and the weapon interval has passed,
            // which ends the step so we can attack.
            if (Time.time < s.AfterUntil && !(m.Token && Time.time - w.m_lastAttackTime > w.m_shared.m_aiAttackInterval))
            {
                if (AfterAttackMove(me, s, ai, t, rel, dt)) return;
            }
            else s.AfterUntil = 0f;

            if (Plugin.Dodge.Value && !me.InAttack())
            {
                float now = Time.time;
                // A dodge in progress side-steps at run speed until DodgeUntil.
                if (now < s.DodgeUntil)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, rel.normalized) * s.DodgeSide;
                    Move(me, s, side, dt, true, side);
                    s.Mode = "dodge";
                    return;
                }
                // A player aiming at us triggers a roll at most every 3 s; the side is random,
                // swapped when blocked, and the dodge starts only if the side finally chosen is
                // free for 2.5 m.
                if (now > s.DodgeNext && AimedAt(me, t))
                {
                    s.DodgeNext = now + 3f;
                    if (UnityEngine.Random.value < Plugin.DodgeChance.Value)
                    {
                        Vector3 side = Vector3.Cross(Vector3.up, rel.normalized);
                        int dir = UnityEngine.Random.value < 0.5f ? -1 : 1;
                        if (!Free(me, side * dir, 2.5f)) dir = -dir;
                        if (Free(me, side * dir, 2.5f))
                        {
                            s.DodgeSide = dir;
                            s.DodgeUntil = now + 0.6f;
                        }
                    }
                }
            }

            // Flush claims the frame only while walking to its spot.
            if (Plugin.FlushOut.Value && Flush(me, s, ai, t, m, w, dt)) return;

            // Outside harass, drop the harass hand-over and put the melee weapon back if the
            // ranged one is still held.
            if (Plugin.Harass.Value)
            {
                Arsenal(ai, s);
                s.HarassAt = -99f;
                if (s.Melee != null && h.GetCurrentWeapon() == s.Ranged) h.EquipItem(s.Melee);
                w = h.GetCurrentWeapon();
                if (w == null) return;
            }
            // A suppressor without the token switches between ranged and melee each tick, by
            // RangedAllowedFor.
            if (Plugin.Suppress.Value && !m.Token && Director.IsSup(ai, t) && s.Ranged != null && s.Melee != null)
            {
                bool show = RangedAllowedFor(ai, t, s);
                if (show && h.GetCurrentWeapon() != s.Ranged) h.EquipItem(s.Ranged);
                else if (!show && h.GetCurrentWeapon() == s.Ranged) h.EquipItem(s.Melee);
                w = h.GetCurrentWeapon();
                if (w == null) return;
            }

            // Smooth the target velocity with a 0.5 s time constant; at 60 fps each tick moves
            // about 3.3% toward the current velocity.
            s.TargetVel = Vector3.Lerp(s.TargetVel, t.GetVelocity(), 1f - Mathf.Exp(-dt / 0.5f));
            Vector3 toT = targetPos - pos;
            toT.y = 0;
            // Horizontal distance to the target's edge.
            float dist = toT.magnitude - t.GetRadius();
            Vector3 dirT = toT.sqrMagnitude > 0.0001f ? toT.normalized : me.transform.forward;
            // Range has a floor of 1; above 8 the weapon counts as ranged, matching Arsenal.
            float range = Mathf.Max(1f, w.m_shared.m_aiAttackRange);
            float rMin = w.m_shared.m_aiAttackRangeMin;
            bool ranged = range > 8f;

            // Defend style: once the target is farther from the anchor than the radius, plus
            // weapon range for melee, stand at the point on that circle toward the target.
            // Example: radius 8 and melee range 2 with the target 12 m from home send us to the 8
            // m post, facing it.
            if (s.Style == "defend")
            {
                float radius = Mathf.Max(2f, Plugin.DefendRadius.Value);
                Vector3 fromHome = targetPos - s.Anchor;
                fromHome.y = 0;
                if (fromHome.magnitude > radius + (ranged ? 0f : range))
                {
                    Vector3 post = s.Anchor + fromHome.normalized * radius;
                    Vector3 toPost = post - pos;
                    toPost.y = 0;
                    if (toPost.magnitude < 0.8f) Stand(me, s, dirT);
                    else
                    {
                        Vector3 d = PathDir(ai, me, s, post);
                        Move(me, s, d * (toPost.magnitude > 2.5f ? 1f : 0.6f), dt, toPost.magnitude > 2.5f, d);
                    }
                    s.Mode = "defend";
                    return;
                }
            }

            // Ready when the weapon's own interval has passed and the monster's minimum interval
            // since its last attack is met.
            bool ready = Time.time - w.m_lastAttackTime > w.m_shared.m_aiAttackInterval && me.GetTimeSinceLastAttack() >= Acc.MinAttackInterval(ai);
            bool guard = Plugin.ReadBlock.Value && t.IsBlocking();
            // Instant melee options, skipped while the target is shaken or we are in a pack.
            if (!ranged && !Director.Shaken(t) && !Director.InPack(ai, t))
            {
                if (Plugin.PassStrike.Value && ready && TryPassStrike(ai, me, h, w, t, s, dt)) return;
                // HitNow: ready and already in real reach without the token, take the token now
                // and face the target for the swing.
                if (Plugin.HitNow.Value && !m.Token && ready && RealReach(me, h, w, t, dist, range))
                {
                    Director.GrantNow(ai, t);
                    Face(me, s, t, dt, Vector3.zero);
                    s.Mode = "instant";
                    return;
                }
            }

            // Ranged: shoot when ready, within 80% of range and beyond rMin, if we hold the token,
            // have the suppress role or FreeArchers is on; otherwise hold the ring.
            if (ranged)
            {
                // Ranged ring at 0.6 of range (0.85 for far), kept between rMin + 2 and 0.8 of range - 1.
                // Example: range 20, rMin 0 gives 12, or 15 for far.
                float ring = Mathf.Clamp(range * (s.Style == "far" ? 0.85f : 0.6f), rMin + 2f, range * 0.8f - 1f);
                bool role = RangedRole(ai, t);
                // Only within the 80% of range that RangedAllowed lets loose from; standing to
                // shoot from further out never fires.
                if ((m.Token || role || Plugin.FreeArchers.Value) && ready && dist <= range * 0.8f && dist > rMin)
                {
                    Face(me, s, t, dt, Vector3.zero);
                    s.Mode = role && !m.Token ? "suppress" : "shoot";
                    return;
                }
                Hold(me, s, ai, t, m, dirT, dist, ring, dt);
                s.Mode = "wait";
                return;
            }

            // Melee waiting distance is range plus the style gap, 2 m more while the target is
            // shaken and we lack the token.
            float wait = range + WaitGap(s);
            if (!m.Token && Director.Shaken(t)) wait += 2f;

            // The token holder attacks, except during its first 3 s of holding while the target
            // blocks within range + 1.5 m, when it falls through to the waiting branches.
            if (m.Token && !(guard && dist < range + 1.5f && Time.time - m.TokenSince < 3f))
            {
                // Defaults when reach is not predicted: reach is the weapon range, gap the edge
                // distance, and there is no windup lead.
                float reach = range, gap = dist, windup = 0f;
                if (Plugin.PredictReach.Value && Reach.Melee(w.m_shared.m_attack))
                {
                    Reach.Info info = Reach.Get(h, w);
                    Reach.Gaps(me, t, info, out _, out gap);
                    reach = Mathf.Min(range, info.Reach);
                    windup = info.Windup;
                }
                float dy = Mathf.Abs(targetPos.y - pos.y);
                bool level = dy < Mathf.Max(1.5f, me.GetHeight() * 0.6f);
                // Striking zone: inside range, gap at least 0.15 m inside reach, and roughly
                // level.
                if (dist < range && gap <= reach - 0.15f && level)
                {
                    Vector3 tvel = t.GetVelocity();
                    tvel.y = 0;
                    // Not ready but the target moves: shadow its position 0.5 s ahead at half
                    // speed.
                    if (!ready && tvel.magnitude > 1f)
                    {
                        Vector3 follow = targetPos + tvel * 0.5f - pos;
                        follow.y = 0;
                        if (follow.sqrMagnitude > 0.01f)
                        {
                            Vector3 fd = follow.normalized;
                            Move(me, s, fd * 0.5f, dt, false, fd);
                            s.Mode = "follow";
                            return;
                        }
                    }
                    if (ready)
                    {
                        // ReadySince marks when we first stood ready in reach. If 1.5 s pass
                        // without a swing, we close in a little.
                        if (s.ReadySince < 0f) s.ReadySince = Time.time;
                    }
                    else s.ReadySince = -1f;
                    // ready in reach for a while without striking: close in a little
                    if (s.ReadySince > 0f && Time.time - s.ReadySince > 1.5f && dist > 0.6f)
                    {
                        Move(me, s, dirT * 0.6f, dt, false, dirT);
                        s.Mode = "close_in";
                        return;
                    }
                    Face(me, s, t, dt, Vector3.zero);
                    s.Mode = "strike";
                    return;
                }
                // Just outside reach and nearly level: run straight at where the smoothed velocity
                // puts the target after the windup.
                if (dist < range + 1.5f && dy < 1.2f)
                {
                    Vector3 lead = s.TargetVel;
                    lead.y = 0;
                    Vector3 to = targetPos + lead * windup - pos;
                    to.y = 0;
                    Vector3 ad = to.sqrMagnitude > 0.0001f ? to.normalized : dirT;
                    Move(me, s, ad, dt, true, ad);
                    s.Mode = "approach";
                    return;
                }
                // More than 40° off our slot, close enough, with a clear line and another holder
                // near our current angle: arc around toward the slot.
                float slotDiff = Mathf.DeltaAngle(AngleAround(targetPos, pos), m.Slot);
                bool blocked = Blocked(me, t);
                if (!blocked && Mathf.Abs(slotDiff) > 40f && dist < wait + 3f && Director.HolderNear(t, ai, AngleAround(targetPos, pos), 60f))
                {
                    Arc(me, s, t, dirT, dist, wait, slotDiff, dt);
                    s.Mode = "flank";
                    return;
                }
                // Blocked: aim at the target itself. Otherwise aim at a point half a reach out
                // along our slot, led by the smoothed velocity for LeadT seconds.
                Vector3 goal = blocked ? targetPos : targetPos + Dir(m.Slot) * (reach * 0.5f) + s.TargetVel * LeadT(dist, t);
                // Chasing a runner that others already engage: shift the goal 1.5 m across its
                // heading, to the side our slot faces.
                if (!blocked && Plugin.ChaseRunner.Value && Running(t) && Director.CountOn(t, ai) >= 1 && dist > reach + 1f)
                {
                    Vector3 run = t.GetVelocity();
                    run.y = 0;
                    Vector3 across = Vector3.Cross(Vector3.up, run.normalized);
                    float sideSign = Mathf.Sign(Vector3.Dot(Dir(m.Slot), across));
                    goal += across * sideSign * 1.5f;
                }
                // Far out, Pincer may swing the goal round toward our slot.
                if (!blocked && dist > wait + 3f && SideGoal(ai, me, t, m, wait, dist, out Vector3 flank))
                    goal = flank;
                Vector3 path = PathDir(ai, me, s, goal);
                // Curved approach: one 50% roll per engagement at 3 m or more, bending the path
                // 0.6 sideways for 1.5–2.5 s on a side that is free for 3 m.
                if (!m.Charging && Plugin.CurveIn.Value && !blocked)
                {
                    if (!s.CurveRolled && dist >= 3f)
                    {
                        s.CurveRolled = true;
                        if (UnityEngine.Random.value < 0.5f)
                        {
                            int curve = UnityEngine.Random.value < 0.5f ? -1 : 1;
                            Vector3 lat = Vector3.Cross(Vector3.up, dirT);
                            if (!Free(me, (dirT + lat * curve).normalized, 3f)) curve = -curve;
                            if (Free(me, (dirT + lat * curve).normalized, 3f))
                            {
                                s.CurveSide = curve;
                                s.CurveUntil = Time.time + UnityEngine.Random.Range(1.5f, 2.5f);
                            }
                        }
                    }
                    if (Time.time < s.CurveUntil && dist > reach + 1f)
                    {
                        Vector3 lat = Vector3.Cross(Vector3.up, dirT);
                        path = (path + lat * s.CurveSide * 0.6f).normalized;
                    }
                }
                // Half-weight separation from other members closer than 1 m of spacing.
                Vector3 sep = Separation(me, t, ai, 1f) * 0.5f;
                Vector3 go = (path + sep).normalized;
                float speed = 1f;
                // Speed tapers near the target; with range 2 it is 1.0 at 5 m, about 0.73 at 4 m
                // and 0.6 at 3.5 m and closer. In that zone we face the target, not the path.
                if (dist < range + 3f) speed = Mathf.Clamp01((dist - range - 1.5f) / 1.5f) * 0.4f + 0.6f;
                Move(me, s, go * speed, dt, true, dist < range + 3f ? dirT : go);
                s.Mode = m.Charging ? "charge" : "advance";
                return;
            }

            // Without the token, the curve roll is rearmed for the next engagement.
            s.CurveRolled = false;
            s.CurveUntil = 0f;
            float hold = wait;
            // Answering: attacked within one attack interval plus 1.5 s, unless the style is
            // cautious or the target is shaken.
            bool answering = s.Style != "cautious" && !Director.Shaken(t) && m.AttackedAt > 0f && Time.time - m.AttackedAt < w.m_shared.m_aiAttackInterval + 1.5f;
            bool pressing = !Director.Shaken(t) && Director.Pressing(t);
            // On deck, answering or pressing pulls the hold distance in to predicted reach + 1 m,
            // never beyond the normal wait.
            if ((m.OnDeck && !Director.Shaken(t)) || answering || pressing)
            {
                float near = Plugin.PredictReach.Value && Reach.Melee(w.m_shared.m_attack) ? Mathf.Min(range, Reach.Get(h, w).Reach) : range;
                hold = Mathf.Min(wait, near + 1f);
            }

            if (!m.Token && Director.InPack(ai, t))
            {
                // Pack ring: on deck keeps the hold distance; others stay at least 3.5 m plus our
                // radius, and outer members 2.5 m further. More than 10 m beyond it with a clear
                // line, trot to the slot point at walking pace.
                float ringR = m.OnDeck ? hold : Mathf.Max(hold, 3.5f + me.GetRadius()) + (m.Outer ? 2.5f : 0f);
                if (dist > ringR + 10f && !Blocked(me, t))
                {
                    Vector3 slotPos = targetPos + Dir(m.Slot) * (ringR + t.GetRadius());
                    Vector3 d = PathDir(ai, me, s, slotPos);
                    Move(me, s, d, dt, false, d);
                    s.Mode = "pack_trot";
                    return;
                }
                Hold(me, s, ai, t, m, dirT, dist, ringR, dt, true);
                s.Mode = m.Outer ? "pack_outer" : "pack_ring";
                return;
            }

            // Bubble: a tokenless monster within 2.5 m gets the token at once and faces the target
            // for a swing.
            if (Plugin.Bubble.Value && !m.Token && dist < 2.5f)
            {
                Director.GrantNow(ai, t);
                Face(me, s, t, dt, Vector3.zero);
                s.Mode = "bubble";
                return;
            }

            if (Plugin.Band.Value && !m.Token)
            {
                float reachB = Plugin.PredictReach.Value && Reach.Melee(w.m_shared.m_attack) ? Mathf.Min(range, Reach.Get(h, w).Reach) : range;
                // Audience: lower-ranked waiters stand wider, at wait + 2 with a 2 m outer margin,
                // when not on deck, answering or pressing.
                bool audience = Plugin.Audience.Value && !m.OnDeck && !answering && !pressing && Director.WaitRank(t, ai) >= 1;
                float mid = audience ? wait + 2f : hold;
                // Band limits: inner is at least 0.3 m beyond reach or 1.5 m inside mid, outer is
                // 1.5 m (2 m for audience) beyond mid. Example: reach 2 and hold 5 give inner 3.5
                // and outer 6.5.
                float inner = Mathf.Max(reachB + 0.3f, mid - 1.5f);
                float outer = mid + (audience ? 2f : 1.5f);
                if (Band(me, s, ai, t, m, dirT, dist, inner, outer, mid, dt))
                {
                    s.Mode = audience ? "audience" : "circle";
                    return;
                }
            }

            // Fallback: hold the slot at the hold distance. A token holder reaches this line only
            // during the guard pause, shown as go_around.
            Hold(me, s, ai, t, m, dirT, dist, hold, dt);
            s.Mode = guard && m.Token ? "go_around" : "wait";
        }

        /// <summary>True shortly after harass chose to throw.</summary>
        public static bool HarassFires(MonsterAI ai)
        {
            // 0.3 s window after harass chose to throw; false for a monster without state.
            State s;
            return States.TryGetValue(ai, out s) && Time.time - s.HarassFire < 0.3f;
        }

        /// <summary>The ranged weapon while harass holds it, else null.</summary>
        public static ItemDrop.ItemData HarassWeapon(MonsterAI ai)
        {
            // Null for an unknown monster or when harass has not held the weapon in the last 0.5
            // s.
            State s;
            if (!States.TryGetValue(ai, out s) || Time.time - s.HarassAt > 0.5f) return null;
            return s.Ranged;
        }

        /// <returns>False when there is no ranged weapon to harass with.</returns>
        static bool HarassTick(MonsterAI ai, Character me, Humanoid h, State s, Character t, Director.Member m, float dt)
        {
            // Throws when ready from near our slot; otherwise keeps to a ring around the target by
            // arcing, stepping in or out, or pathing. Returns true on every path once there is a
            // ranged weapon and a humanoid.
            ItemDrop.ItemData ranged = s.Ranged;
            if (ranged == null || h == null) return false;
            Vector3 targetPos = t.transform.position, pos = me.transform.position;
            Vector3 toT = targetPos - pos;
            toT.y = 0;
            float dist = toT.magnitude - t.GetRadius();
            Vector3 dirT = toT.sqrMagnitude > 0.0001f ? toT.normalized : me.transform.forward;
            float range = ranged.m_shared.m_aiAttackRange;
            float rMin = ranged.m_shared.m_aiAttackRangeMin;
            // The ring radius is the larger of melee range plus the style gap (rMin + 1.5 without
            // melee) and range times HarassRing, capped at 9 m. Example: melee 2 and gap 3 give 5,
            // range 20 × 0.4 gives 8, so the ring is 8.
            float ring = Mathf.Max(s.Melee != null ? Mathf.Max(1f, s.Melee.m_shared.m_aiAttackRange) + WaitGap(s) : rMin + 1.5f, Mathf.Min(9f, range * Plugin.HarassRing.Value));

            if (h.GetCurrentWeapon() != ranged) h.EquipItem(ranged);
            // Stamp for HarassWeapon, which reports the ranged weapon for 0.5 s after it.
            s.HarassAt = Time.time;
            bool ready = Time.time - ranged.m_lastAttackTime > ranged.m_shared.m_aiAttackInterval && me.GetTimeSinceLastAttack() >= Acc.MinAttackInterval(ai);
            float rdiff = Mathf.Abs(Mathf.DeltaAngle(AngleAround(targetPos, pos), m.Slot));

            // throw only from near our slot, in range and with a clear line
            bool safe = rdiff < 50f && dist < range * 0.95f && dist > rMin && !Blocked(me, t);
            if (ready && safe)
            {
                Face(me, s, t, dt, Vector3.zero);
                s.HarassFire = Time.time;
                s.Mode = "harass_throw";
                return true;
            }

            float diff = Mathf.DeltaAngle(AngleAround(targetPos, pos), m.Slot);
            float distErr = Mathf.Abs(dist - ring);
            // Hysteresis between standing and moving, so small drift around the slot does not
            // cause jitter.
            if (s.HarassMoving)
            {
                if (Mathf.Abs(diff) < 10f && distErr < 1.5f) s.HarassMoving = false;
            }
            else if (Mathf.Abs(diff) > 35f || distErr > 3f)
                s.HarassMoving = true;

            // No line, or more than 6 m beyond range: path to the slot point on the ring, running.
            if (Blocked(me, t) || dist > range + 6f)
            {
                Vector3 goal = targetPos + Dir(m.Slot) * (ring + t.GetRadius());
                Vector3 d = PathDir(ai, me, s, goal);
                Move(me, s, d, dt, true, d);
            }
            else if (!s.HarassMoving)
            {
                Stand(me, s, dirT);
            }
            else if (Mathf.Abs(diff) > 10f)
            {
                // Arc sideways toward the slot, blending in a radial term that reaches full
                // strength 2 m off the ring; run when more than 30° off.
                Vector3 lat = Vector3.Cross(Vector3.up, dirT) * (diff > 0f ? -1f : 1f);
                float radial = Mathf.Clamp((dist - ring) / 2f, -1f, 1f);
                Vector3 d = (lat + dirT * radial).normalized;
                Move(me, s, d, dt, Mathf.Abs(diff) > 30f, d);
            }
            else if (distErr > 1.5f)
            {
                // On the slot angle but off the ring: step straight in or out at 70%, still facing
                // the target.
                Vector3 d = dirT * Mathf.Sign(dist - ring);
                Move(me, s, d * 0.7f, dt, false, dirT);
            }
            else
            {
                Stand(me, s, dirT);
            }
            s.Mode = "harass";
            return true;
        }

        /// <summary>
        /// The same test as the suppression case in RangedAllowed, without the role and runner
        /// checks. Both Ranged and Melee must be set; Tick checks that before calling.
        /// </summary>
        static bool RangedAllowedFor(MonsterAI ai, Character t, State s)
        {
            Character me = Acc.Char(ai);
            float dist = Utils.DistanceXZ(me.transform.position, t.transform.position) - t.GetRadius();
            float range = s.Ranged.m_shared.m_aiAttackRange;
            return !Blocked(me, t) && dist <= range * 0.8f && dist > s.Melee.m_shared.m_aiAttackRange + 2f && !Director.SomeoneEngaged(t, ai);
        }

        /// <summary>Target hidden for 4 s: walk to a spot with a clear line and take out the ranged weapon.</summary>
        static bool Flush(Character me, State s, MonsterAI ai, Character t, Director.Member m, ItemDrop.ItemData w, float dt)
        {
            // The first hidden tick records the time; after 4 s hidden, pick a spot with a clear
            // line, walk to it, then equip the ranged weapon there. Seeing the target again resets
            // all of it.
            bool seen = ai.CanSeeTarget(t) && !Blocked(me, t);
            float now = Time.time;
            if (seen) { s.HiddenSince = -1f; s.FlushHasSpot = false; return false; }
            if (s.HiddenSince < 0f) { s.HiddenSince = now; return false; }
            if (now - s.HiddenSince < 4f) return false;

            Vector3 targetPos = t.transform.position, pos = me.transform.position;
            Arsenal(ai, s);
            if (s.Ranged != null)
            {
                if (!s.FlushHasSpot)
                {
                    // The search radius is half the ranged range, clamped to 6–14 m: 12 points
                    // every 30° around the target, keeping the one nearest us with a clear line
                    // from 1.5 m above ground to the target's centre.
                    float offset = Mathf.Clamp(s.Ranged.m_shared.m_aiAttackRange * 0.5f, 6f, 14f);
                    float best = float.MaxValue;
                    for (int i = 0; i < 12; i++)
                    {
                        Vector3 cand = targetPos + Dir(i * 30f) * offset;
                        if (!ZoneSystem.instance.GetSolidHeight(cand, out float hy, 1000)) continue;
                        cand.y = hy;
                        if (blockMask == 0)
                            blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                        if (Physics.Linecast(cand + Vector3.up * 1.5f, t.GetCenterPoint(), blockMask)) continue;
                        float da = Utils.DistanceXZ(cand, pos);
                        if (da >= best) continue;
                        best = da;
                        s.FlushSpot = cand;
                        s.FlushHasSpot = true;
                    }
                    // No spot found: restart the 4 s wait before the next search.
                    if (!s.FlushHasSpot) { s.HiddenSince = now; return false; }
                }
                // Extended every tick while flushing; RangedRole and RangedAllowed treat this
                // window as permission to fire.
                s.FlushUntil = now + 5f;
                if (Utils.DistanceXZ(pos, s.FlushSpot) > 1.2f)
                {
                    Vector3 d = PathDir(ai, me, s, s.FlushSpot);
                    Move(me, s, d, dt, true, d);
                    s.Mode = "flush";
                    return true;
                }
                // At the spot: equip ranged and return false, so the rest of Tick still runs this
                // frame.
                if (AsHumanoid(me).GetCurrentWeapon() != s.Ranged) AsHumanoid(me).EquipItem(s.Ranged);
                return false;
            }
            return false;
        }

        static Humanoid AsHumanoid(Character c) { return c as Humanoid; }

        /// <summary>Enough room to walk this way without touching a corner, a drop or a neighbour right now.</summary>
        static bool Free(Character me, Vector3 dir, float len)
        {
            // Three tests: no geometry in a sphere sweep at 0.8 m height, ground at the far end
            // within 1.5 m of our height, and no living character in the corridor. A zero
            // direction counts as not free.
            if (blockMask == 0)
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            dir.y = 0;
            if (dir.sqrMagnitude < 0.0001f) return false;
            dir.Normalize();
            Vector3 at = me.transform.position + Vector3.up * 0.8f;
            float r = Mathf.Max(0.3f, me.GetRadius() * 0.8f);
            if (Physics.SphereCast(at, r, dir, out RaycastHit hit, len, blockMask)) return false;
            Vector3 endZ = me.transform.position + dir * len;
            // Unknown ground height at the far end does not fail the test.
            if (ZoneSystem.instance.GetSolidHeight(endZ, out float hz, 1000) && Mathf.Abs(hz - me.transform.position.y) > 1.5f)
                return false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead()) continue;
                Vector3 rel = c.transform.position - me.transform.position;
                rel.y = 0;
                float a = Vector3.Dot(rel, dir);
                // Only characters ahead and not beyond the probe end plus their radius matter; one
                // within our radius plus theirs plus 0.2 m of the line blocks.
                if (a < 0 || a > len + c.GetRadius()) continue;
                if ((rel - dir * a).magnitude < me.GetRadius() + c.GetRadius() + 0.2f) return false;
            }
            return true;
        }

        /// <summary>Pack members near us already sliding to the given side.</summary>
        static int SideCount(Character me, MonsterAI ai, Character t, int side)
        {
            // Counts other members on the same target that are sliding to this side right now and
            // whose edges lie within 2 m of ours.
            int n = 0;
            foreach (Director.Member o in Director.Others(t, ai))
            {
                State os;
                if (!States.TryGetValue(o.Ai, out os) || os.BandSide != side || Time.time > os.BandUntil) continue;
                Character oc = Acc.Char(o.Ai);
                if (oc != null && Utils.DistanceXZ(oc.transform.position, me.transform.position) < 2f + me.GetRadius() + oc.GetRadius())
                    n++;
            }
            return n;
        }

        /// <summary>Weighted draw among behaviour candidates; a row drawn in the last 5 s weighs less.</summary>
        static int Draw(State s, string[] names, float[] weights)
        {
            // Returns the picked index, or -1. Recent picks are cut to 0.3 in the caller's array
            // itself. Example: weights 35, 25, 40 with the second used 2 s ago become 35, 7.5, 40,
            // total 82.5.
            float total = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                float u;
                if (s.Used.TryGetValue(names[i], out u) && Time.time - u < 5f) weights[i] *= 0.3f;
                total += weights[i];
            }
            // All weights zero: no pick, and nothing recorded.
            if (total <= 0) return -1;
            float r = UnityEngine.Random.value * total;
            for (int i = 0; i < weights.Length; i++)
            {
                r -= weights[i];
                // Walk the cumulative weights until the random draw is used up, then stamp the
                // picked name.
                if (r <= 0)
                {
                    s.Used[names[i]] = Time.time;
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Draw once, after our strike lands: step out and circle, step out, or wait.</summary>
        static void AfterAttackDraw(Character me, State s, MonsterAI ai, Character t)
        {
            // Step-outs only happen when more monsters want the target than tokens allow, our
            // radius is at most 1 and the target is not retreating at over 1 m/s; otherwise rest
            // 0.5–1 s.
            Vector3 toT = t.transform.position - me.transform.position;
            toT.y = 0;
            if (toT.sqrMagnitude < 0.01f) return;
            Vector3 tv = t.GetVelocity();
            tv.y = 0;
            if (!(Director.CountOn(t, ai) + 1 > Mathf.Max(1, Plugin.Tokens.Value)) || me.GetRadius() > 1f || Vector3.Dot(tv, toT.normalized) > 1f)
            {
                s.RecoverUntil = Mathf.Max(s.RecoverUntil, Time.time + UnityEngine.Random.Range(0.5f, 1.0f));
                return;
            }
            Vector3 away = -toT.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, toT.normalized);
            int f = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // Probe both back-diagonals, 0.4 away and 0.92 sideways, 2.5 m long.
            bool left = Free(me, away * 0.4f - side * 0.92f, 2.5f);
            bool right = Free(me, away * 0.4f + side * 0.92f, 2.5f);
            // Prefer the random side; if it is closed take the other one, and open then tells
            // whether that side is free.
            if ((f > 0 ? right : left) == false) f = -f;
            bool open = f > 0 ? right : left;
            // Circle only when SideTeam leaves fewer than two nearby members already sliding that
            // way.
            bool lateral = open && (!Plugin.SideTeam.Value || SideCount(me, ai, t, f) < 2);
            // Weights: step out and circle 35 if lateral, step out 25 if open, wait 40 in every
            // case.
            int pick = Draw(s, new[] { "step_out_circle", "step_out", "wait" }, new[] { lateral ? 35f : 0f, open ? 25f : 0f, 40f });
            if (pick == 2 || pick < 0)
            {
                s.RecoverUntil = Mathf.Max(s.RecoverUntil, Time.time + UnityEngine.Random.Range(0.5f, 1.0f));
                return;
            }
            // Kind 1 goes 2 m further out and then hands over to a band slide; kind 2 steps back 3
            // m.
            s.AfterKind = pick == 0 ? 1 : 2;
            s.AfterSide = f;
            s.AfterGoal = toT.magnitude + (pick == 0 ? 2f : 3f);
            // the step follows recovery and may last 2.5 s
            s.AfterUntil = s.RecoverUntil + 2.5f;
        }

        /// <summary>Walk to the goal (recorded distance plus a little), nothing clever: end when there or when the next body is in the way.</summary>
        static bool AfterAttackMove(Character me, State s, MonsterAI ai, Character t, Vector3 toT, float dt)
        {
            // Ends when as far out as the goal distance, when on top of the target, or when the
            // 1.2 m probe is blocked; kind 1 then starts a 3 s band slide on the same side.
            float dist = toT.magnitude;
            if (dist >= s.AfterGoal || dist < 0.01f)
            {
                if (s.AfterKind == 1) { s.BandSide = s.AfterSide; s.BandUntil = Time.time + 3f; }
                s.AfterUntil = 0f;
                return false;
            }
            Vector3 back = -toT / dist;
            Vector3 side = Vector3.Cross(Vector3.up, toT / dist);
            // The same back-diagonal as the draw: 0.4 away and 0.92 sideways, about 24° back from
            // pure sideways.
            Vector3 m = (back * 0.4f + side * s.AfterSide * 0.92f).normalized;
            if (!Free(me, m, 1.2f))
            {
                s.AfterUntil = 0f;
                return false;
            }
            s.TurnWalk = true;
            Move(me, s, m * 0.7f, dt, false, m);
            s.Mode = "step_out";
            return true;
        }

        /// <summary>Keep the distance between inner and outer, with side slides and rests. False when too far or blocked.</summary>
        static bool Band(Character me, State s, MonsterAI ai, Character t, Director.Member m, Vector3 dirT, float dist, float inner, float outer, float mid, float dt)
        {
            // Keeps the monster between inner and outer near its slot. Gives up beyond outer + 6 m
            // or without a line, and arcs when more than 45° off the slot. Else, in order: back
            // out when too close, close in when too far, continue a slide, rest, or draw a new
            // move.
            if (dist > outer + 6f || Blocked(me, t)) return false;
            Vector3 pos = me.transform.position, targetPos = t.transform.position;
            float diff = Mathf.DeltaAngle(AngleAround(targetPos, pos), m.Slot);
            if (Mathf.Abs(diff) > 45f)
            {
                // far off our slot: arc toward it
                s.BandUntil = 0f;
                Arc(me, s, t, dirT, dist, mid, diff, dt);
                return true;
            }
            Vector3 lat = Vector3.Cross(Vector3.up, dirT);
            if (dist < inner) s.BandIn = true;
            else if (dist >= inner + 1f) s.BandIn = false;
            if (dist > outer) s.BandOut = true;
            else if (dist <= mid) s.BandOut = false;
            if (s.BandIn)
            {
                // Too close: step back diagonally toward the slot side.
                int side = diff > 0f ? -1 : 1;
                Vector3 stepD = (-dirT * 0.4f + lat * side * 0.92f).normalized;
                if (Free(me, stepD, 1.5f)) { s.TurnWalk = true; Move(me, s, stepD * 0.6f, dt, false, stepD); return true; }
                s.BandIn = false;   // a body right behind us: stay put
            }
            // Too far: head for the slot point at mid, running beyond outer + 2.5 m.
            if (s.BandOut) { Vector3 g = targetPos + Dir(m.Slot) * (mid + t.GetRadius()) - pos; g.y = 0; if (g.sqrMagnitude > 0.01f) { g.Normalize(); Move(me, s, g * (dist > outer + 2.5f ? 1f : 0.7f), dt, dist > outer + 2.5f, g); return true; } }
            float time = Time.time;
            if (time < s.BandUntil && s.BandSide != 0)
            {
                // How far we have turned past the slot in the slide direction; past 40°, or when
                // blocked, the slide stops and a 1–2 s rest starts.
                float turning = Mathf.DeltaAngle(m.Slot, AngleAround(targetPos, pos)) * s.BandSide;
                // A radial pull of at most 0.4 back toward mid, at half strength per metre off it.
                Vector3 sideD = (lat * s.BandSide + dirT * Mathf.Clamp((dist - mid) / 2f, -0.4f, 0.4f)).normalized;
                if (turning > 40f || !Free(me, sideD, 1.2f)) { s.BandUntil = 0; s.BandRestUntil = time + UnityEngine.Random.Range(1.0f, 2.0f); }
                else { Move(me, s, sideD * 0.6f, dt, false, sideD); return true; }
            }
            if (time < s.BandRestUntil) { s.BandSide = 0; Stand(me, s, dirT); return true; }

            // new pick: extra weight on the side toward our slot; a blocked or crowded side drops out
            float side1 = diff > 0f ? -1f : 1f;
            int left = -1, right = 1;
            // Side weights start at 30 each with 40 to stay; more than 10° off the slot adds 30 to
            // the side toward it; a blocked or crowded side drops to 0.
            float wL = 30f, wR = 30f, wS = 40f;
            if (Mathf.Abs(diff) > 10f) { if (side1 < 0f) wL += 30f; else wR += 30f; }
            if (!Free(me, lat * left, 2f) || Plugin.SideTeam.Value && SideCount(me, ai, t, left) >= 2) wL = 0f;
            if (!Free(me, lat * right, 2f) || Plugin.SideTeam.Value && SideCount(me, ai, t, right) >= 2) wR = 0f;
            // Every outcome stands still this tick; the slide or rest plays out from the next
            // tick.
            int pick = Draw(s, new[] { "side_left", "side_right", "stay" }, new[] { wL, wR, wS });
            if (pick == 0 || pick == 1) { s.BandSide = pick == 0 ? left : right; s.BandUntil = time + 3f; }
            else { s.BandSide = 0; s.BandRestUntil = time + UnityEngine.Random.Range(1.0f, 2.0f); }
            Stand(me, s, dirT);
            return true;
        }

        public static float AngleAround(Vector3 center, Vector3 p)
        {
            // Bearing in degrees: 0 along +z and 90 along +x, in -180..180. Dir is its inverse, so
            // Dir(90) is (1,0,0).
            return Mathf.Atan2(p.x - center.x, p.z - center.z) * Mathf.Rad2Deg;
        }

        public static Vector3 Dir(float angle)
        {
            // Unit vector on the ground plane.
            float r = angle * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        /// <summary>Go the long way round when the short way passes in front of the target. Only engages past 30°, so small corrections are unaffected.</summary>
        public static float RouteDiff(Character t, float cur, float diff)
        {
            // Turns the short way round into the long way when it would cross the target's front.
            // Example: at bearing 0 with the target facing 60 and diff +120, front is +60, same
            // sign and smaller, so the flip -240 is returned, being within 270.
            if (!Plugin.NoCrossFront.Value || Mathf.Abs(diff) < 30f) return diff;
            Vector3 f = t.transform.forward;
            float tf = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            float front = Mathf.DeltaAngle(cur, tf);
            // Already inside the 30° front cone: the short way is kept.
            if (Mathf.Abs(front) < 30f) return diff;
            if (Mathf.Sign(front) != Mathf.Sign(diff) || Mathf.Abs(front) >= Mathf.Abs(diff)) return diff;
            float flip = diff - Mathf.Sign(diff) * 360f;
            return Mathf.Abs(flip) <= 270f ? flip : diff;
        }

        static bool RealReach(Character me, Humanoid h, ItemDrop.ItemData w, Character t, float dist, float range)
        {
            // The same reach test as the token strike: inside range, gap at least 0.15 m inside
            // the lesser of range and predicted reach, height within 1.5 m or 60% of our height.
            float need = range, gap = dist;
            if (Plugin.PredictReach.Value && Reach.Melee(w.m_shared.m_attack))
            {
                Reach.Info inf = Reach.Get(h, w);
                Reach.Gaps(me, t, inf, out _, out gap);
                need = Mathf.Min(range, inf.Reach);
            }
            float dy = Mathf.Abs(t.transform.position.y - me.transform.position.y);
            return dist < range && gap <= need - 0.15f && dy < Mathf.Max(1.5f, me.GetHeight() * 0.6f);
        }

        /// <summary>Face instantly (exact) or eased toward the new direction. Direction and length of the look vector are handled separately.</summary>
        static void Face(Character me, Vector3 d, bool exact = false)
        {
            // Keeps the look direction's pitch but eases its heading. Within 0.5 s of the last
            // call it slerps from the previous heading with a 0.08 s time constant, about 19% per
            // 60 fps frame, and keeps the previous heading under 5°. exact, or a gap over 0.5 s,
            // snaps.
            if (d.sqrMagnitude < 0.0001f) return;
            d.Normalize();
            Vector3 flat = new Vector3(d.x, 0, d.z);
            float mag = flat.magnitude;
            // Straight up or down: there is no heading to ease.
            if (mag < 0.01f) { me.SetLookDir(d); return; }
            flat /= mag;
            Vector3 eased;
            if (!exact && faces.TryGetValue(me, out KeyValuePair<Vector3, float> prev) && Time.time - prev.Value < 0.5f)
            { float a = Vector3.Angle(prev.Key, flat); eased = a < 5f ? prev.Key : Vector3.Slerp(prev.Key, flat, 1f - Mathf.Exp(-(Time.time - prev.Value) / 0.08f)).normalized; }
            else { eased = flat; }
            faces[me] = new KeyValuePair<Vector3, float>(eased, Time.time);
            // Recombine the eased heading with the original horizontal length and vertical part.
            me.SetLookDir(eased * mag + Vector3.up * d.y);
        }

        /// <summary>
        /// Last eased heading and its time for each character, pruned by PruneFaces.
        /// </summary>
        static readonly Dictionary<Character, KeyValuePair<Vector3, float>> faces = new Dictionary<Character, KeyValuePair<Vector3, float>>();

        /// <summary>
        /// Removes destroyed or dead characters, collected first since the dictionary cannot change
        /// while it is being iterated.
        /// </summary>
        static void PruneFaces()
        {
            List<Character> dead = null;
            foreach (Character c in faces.Keys)
                if (c == null || c.IsDead()) (dead ?? (dead = new List<Character>())).Add(c);
            if (dead != null) foreach (Character c in dead) faces.Remove(c);
        }

        static bool TryPassStrike(MonsterAI ai, Character me, Humanoid h, ItemDrop.ItemData w, Character t, State s, float dt)
        {
            // Melee swing at a moving target as it passes: tries three lead times around the
            // windup, keeps the closest predicted position, and strikes if that comes within
            // StrikeDepth of reach.
            if (w == null || w.m_shared.m_aiAttackRange > 8f || !Reach.Melee(w.m_shared.m_attack) || me.InAttack()) return false;
            Reach.Info info = Reach.Get(h, w);
            // Needs info.N of 1 or more and a reach of at least 0.5 m.
            if (info.N < 1 || info.Reach < 0.5f) return false;
            Vector3 pos = me.transform.position, targetPos = t.transform.position;
            if (Mathf.Abs(targetPos.y - pos.y) > Mathf.Max(1.5f, me.GetHeight() * 0.6f)) return false;
            Vector3 tv = t.GetVelocity();
            tv.y = 0;
            // The target must move at 1 m/s or more.
            if (tv.magnitude < 1f) return false;
            float needReach = info.Reach - 0.2f, rt = t.GetRadius();
            Vector3 fwd = me.transform.forward;
            fwd.y = 0;
            float now = Utils.DistanceXZ(targetPos, pos) - rt;
            float best = float.MaxValue;
            Vector3 bestGo = targetPos;
            // Leads of windup − 0.2, windup and windup + 0.15 s, never below zero.
            foreach (float d in new[] { -0.2f, 0f, 0.15f })
            {
                Vector3 go = targetPos + tv * Mathf.Max(0f, info.Windup + d);
                float then = Utils.DistanceXZ(go, pos) - rt;
                if (then < best)
                {
                    best = then;
                    bestGo = go;
                }
            }
            // Example: reach 2, windup 0.5, target at 3 m/s, StrikeDepth 0.7: the best predicted
            // gap must be at most 1.4 m and the current one at most 1.8 + 1.5 + 0.5 = 3.8 m.
            if (!(best <= info.Reach * Mathf.Clamp(Plugin.StrikeDepth.Value, 0.3f, 1f) && now <= needReach + tv.magnitude * info.Windup + 0.5f)) return false;
            Vector3 dir = bestGo - pos;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) dir = targetPos - pos;
            dir.y = 0;
            // More than 50° off: only turn this tick, reported as ready.
            if (Vector3.Angle(fwd, dir) > 50f)
            {
                Face(me, dir.normalized);
                s.Mode = "ready";
                return true;
            }
            Director.GrantNow(ai, t);
            Face(me, dir.normalized);
            if (doAttack == null) doAttack = AccessTools.Method(typeof(MonsterAI), "DoAttack");
            bool ok = false;
            // Invoked by reflection; an exception counts as failure, and then the tick falls
            // through to the other behaviours.
            try { ok = (bool)doAttack.Invoke(ai, new object[] { t, false }); } catch { }
            if (!ok) return false;
            s.Mode = "pass_strike";
            return true;
        }

        static float LeadT(float dist)
        {
            // Intercept leads one second per 6 m, clamped to 0.3–1.5: 3 m gives 0.5 s, 12 m gives
            // 1.5 s. Without it, 0.3 s.
            return Plugin.Intercept.Value ? Mathf.Clamp(dist / 6f, 0.3f, 1.5f) : 0.3f;
        }

        /// <summary>Lead a running target further.</summary>
        static float LeadT(float dist, Character t)
        {
            // Runners get one second per 4 m, clamped to 0.6–1.3.
            return Plugin.ChaseRunner.Value && Running(t) ? Mathf.Clamp(dist / 4f, 0.6f, 1.3f) : LeadT(dist);
        }

        public static bool Running(Character t)
        {
            // Horizontal speed above 2 m/s.
            return t != null && new Vector3(t.GetVelocity().x, 0f, t.GetVelocity().z).magnitude > 2f;
        }

        /// <summary>Walk around the target toward our slot while closing on the ring.</summary>
        static void Arc(Character me, State s, Character t, Vector3 dirT, float dist, float ring, float diff, float dt)
        {
            // Steps sideways toward the slot, with a radial term that reaches full strength 1.5 m
            // off the ring. Runs when the remaining arc is over 5 m: 60° at ring 6 is about 6.3 m,
            // so fast.
            diff = RouteDiff(t, AngleAround(t.transform.position, me.transform.position), diff);
            Vector3 lat = Vector3.Cross(Vector3.up, dirT);
            float side = diff > 0f ? -1f : 1f;
            float radial = Mathf.Clamp((dist - ring) / 1.5f, -1f, 1f);
            Vector3 goal = (lat * side + dirT * radial).normalized;
            bool fast = Mathf.Abs(diff) * Mathf.Deg2Rad * Mathf.Max(ring, 1f) > 5f;
            s.TurnWalk = true;
            Move(me, s, goal * (fast ? 1f : 0.7f), dt, fast, goal);
        }

        /// <returns>False when we should be holding our own slot instead.</returns>
        static bool SideGoal(MonsterAI ai, Character me, Character t, Director.Member m, float ring, float dist, out Vector3 goal)
        {
            // Needs Pincer, a slot and someone already on the target. The goal lies up to 70°
            // round from our bearing toward the slot, at ring + radius + 1 or 70% of distance,
            // whichever is larger. Under 25° to go, or a goal more than 3 m off our height, gives
            // false.
            goal = Vector3.zero;
            // Only when someone is already on the target
            if (!Plugin.Pincer.Value || m == null || !m.HasSlot || Director.CountOn(t, ai) < 1) return false;
            Vector3 targetPos = t.transform.position, pos = me.transform.position;
            float cur = AngleAround(targetPos, pos);
            float diff = RouteDiff(t, cur, Mathf.DeltaAngle(cur, m.Slot));
            if (Mathf.Abs(diff) < 25f) return false;
            float goalDeg = cur + Mathf.Clamp(diff, -70f, 70f);
            float gr = Mathf.Max(ring + t.GetRadius() + 1f, dist * 0.7f);
            goal = targetPos + Dir(goalDeg) * gr;
            // skip a goal on another level
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(goal, out float hy, 1000)) goal.y = hy;
            if (Mathf.Abs(goal.y - pos.y) > 3f) return false;
            return true;
        }

        /// <param name="pack">When set: do not stop short when the slot lies behind us.</param>
        static void Hold(Character me, State s, MonsterAI ai, Character t, Director.Member m, Vector3 dirT, float dist, float ring, float dt, bool pack = false)
        {
            // Within ring + 6 m with a line: more than 25° off the slot we arc, otherwise stand,
            // or walk to the slot point with hysteresis. Beyond that or blocked: path toward a
            // point on our side of the target, led by its velocity, or to Pincer's goal.
            Vector3 pos = me.transform.position, targetPos = t.transform.position;
            bool blocked = Blocked(me, t);
            if (dist <= ring + 6f && !blocked)
            {
                // Inside the ring: hold our slot, walking to where it has moved
                float diff = Mathf.DeltaAngle(AngleAround(targetPos, pos), m.Slot);
                if (Mathf.Abs(diff) > 25f)
                {
                    s.Repositioning = false;
                    Arc(me, s, t, dirT, dist, ring, diff, dt);
                    return;
                }
                Vector3 want = targetPos + Dir(m.Slot) * (ring + t.GetRadius()) - pos;
                want.y = 0;
                float wantLen = want.magnitude;
                if (!s.Repositioning && wantLen > 1f)
                    s.Repositioning = true;
                else if (s.Repositioning && wantLen < 0.35f)
                    s.Repositioning = false;

                if (!s.Repositioning)
                {
                    Stand(me, s, dirT);
                    return;
                }
                Vector3 md = want / wantLen;
                bool gap = wantLen > 2.5f;
                // Speed is full over 2.5 m, else half the distance clamped to 0.35–0.7.
                float spd = gap ? 1f : Mathf.Clamp(wantLen / 2f, 0.35f, 0.7f);
                // A slot point less than 3 m away and behind us (more than about 107° from the
                // target line) is given up rather than backing toward it, except in a pack.
                if (!pack && Vector3.Dot(md, dirT) < -0.3f && wantLen < 3f)
                {
                    s.Repositioning = false;
                    Stand(me, s, dirT);
                    return;
                }
                Move(me, s, md * spd, dt, gap, md);
                return;
            }

            if (dist > ring + 6f || blocked)
            {
                // Blocked: path to the target itself and let the path route round.
                Vector3 want = blocked ? targetPos : targetPos - dirT * ring + s.TargetVel * LeadT(dist, t);
                if (!blocked && SideGoal(ai, me, t, m, ring, dist, out Vector3 flank))
                    want = flank;
                // Separation here uses the Spacing setting, at half weight.
                Vector3 move = (PathDir(ai, me, s, want) + Separation(me, t, ai, Plugin.Spacing.Value) * 0.5f).normalized;
                Move(me, s, move, dt, true, move);
                return;
            }
        }

        static void Stand(Character me, State s, Vector3 dirT)
        {
            // Stops and faces; the eased facing still applies.
            s.SmoothDir = Vector3.zero;
            me.SetMoveDir(Vector3.zero);
            me.SetRun(false);
            Face(me, dirT);   // always face, even when standing still
        }

        static void Face(Character me, State s, Character t, float dt, Vector3 move)
        {
            // Aim from the eye, or the feet without one, at the target's top point, with the given
            // move and no run.
            Vector3 eye = me.m_eye != null ? me.m_eye.position : me.transform.position;
            Vector3 faceV = t.GetTopPoint() - eye;
            s.SmoothDir = Vector3.zero;
            me.SetMoveDir(move);
            me.SetRun(false);
            if (faceV.sqrMagnitude > 0.0001f) Face(me, faceV.normalized);
        }

        static void Move(Character me, State s, Vector3 move, float dt, bool run, Vector3 face)
        {
            // Eases the wanted move with a 0.18 s time constant, about 9% per 60 fps frame, then
            // filters it through body contacts, beam balance, the navmesh edge and, on pieces,
            // ledges.
            s.SmoothDir = Vector3.Lerp(s.SmoothDir, move, 1f - Mathf.Exp(-dt / 0.18f));
            Vector3 mv = s.SmoothDir;
            // TurnWalk is consumed here; callers set it just before calling Move.
            bool turning = s.TurnWalk;
            s.TurnWalk = false;
            mv = AvoidContacts(me, mv);
            Balance(me, s, dt);
            mv = StayOnNav(me, mv);
            bool onPiece = OnPiece(me);
            if (onPiece) mv = AvoidLedge(me, s, mv);

            if (mv.sqrMagnitude > 0.0001f)
            {
                // Face where we are actually going, unless that is nearly opposite the wanted facing
                if (mv.magnitude > 0.05f && Vector3.Dot(face, mv) > -0.2f * face.magnitude * mv.magnitude)
                    face = mv;
                Vector3 fwd = me.transform.forward;
                fwd.y = 0;
                fwd.Normalize();
                float align = Vector3.Dot(fwd, mv.normalized);
                float floor = turning && Plugin.TurnWalk.Value ? 0.6f : 0.25f;
                // Movement goes along our current forward, scaled by alignment with a floor of
                // 0.25, or 0.6 while turn-walking. Example: a wanted direction 90° off gives 25%
                // speed forward; straight ahead gives full speed.
                mv = fwd * (mv.magnitude * Mathf.Clamp(floor + (1f - floor) * align, floor, 1f));
                mv = BrakeForNeighbors(me, mv);
                // On a piece, a drop within radius + 0.4 m ahead stops movement.
                if (onPiece && mv.sqrMagnitude > 0.0001f && ZoneSystem.instance != null && Drop(me.transform.position, mv.normalized, me.GetRadius() + 0.4f))
                    mv = Vector3.zero;
            }
            // Moves under 0.15 are dropped to zero.
            if (mv.magnitude < 0.15f)
            {
                mv = Vector3.zero;
                // Only a genuine decision to stop resets the smoothing
                if (move.sqrMagnitude < 0.0001f) s.SmoothDir = Vector3.zero;
            }
            me.SetMoveDir(mv);
            me.SetRun(run);
            face.y = 0;
            if (face.sqrMagnitude > 0.0001f) Face(me, face.normalized);
        }

        /// <summary>Navmesh agent type ids, looked up once per path agent type.</summary>
        static readonly Dictionary<Pathfinding.AgentType, int> agentIds = new Dictionary<Pathfinding.AgentType, int>();

        /// <summary>
        /// Public access to the cached agent id lookup.
        /// </summary>
        public static int AgentIdOf(Pathfinding.AgentType type)
        {
            return AgentId(type);
        }

        /// <summary>Agent types of enemies steered in the last 30 s.</summary>
        public static HashSet<Pathfinding.AgentType> AgentTypesInUse()
        {
            // Agent types of monsters active in the last 30 s.
            HashSet<Pathfinding.AgentType> set = new HashSet<Pathfinding.AgentType>();
            foreach (KeyValuePair<MonsterAI, State> kv in States)
                if (kv.Key != null && Time.time - kv.Value.LastActive < 30f) set.Add(kv.Key.m_pathAgentType);
            return set;
        }

        /// <summary>
        /// Reads the agent type id from the pathfinder's build settings by reflection; on failure
        /// it logs a warning and caches -1, so the lookup is not retried.
        /// </summary>
        static int AgentId(Pathfinding.AgentType type)
        {
            int id;
            if (agentIds.TryGetValue(type, out id)) return id;
            id = -1;
            try
            {
                if (getSettings == null) getSettings = AccessTools.Method(typeof(Pathfinding), "GetSettings");
                object s = getSettings.Invoke(Pathfinding.instance, new object[] { type });
                id = ((NavMeshBuildSettings)AccessTools.Field(s.GetType(), "m_build").GetValue(s)).agentTypeID;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("Instinct: navmesh " + e.Message); }
            agentIds[type] = id;
            return id;
        }

        /// <returns>The direction slid along the navmesh edge when it would leave the mesh; head-on it turns sideways at reduced speed.</returns>
        static Vector3 StayOnNav(Character me, Vector3 mv)
        {
            // Slides the move along a navmesh edge found within 1.2 m ahead. Any failed lookup
            // returns the move unchanged.
            if (mv.sqrMagnitude < 0.0001f || Pathfinding.instance == null) return mv;
            MonsterAI mai = me.GetBaseAI() as MonsterAI;
            if (mai == null) return mv;
            int agent = AgentId(mai.m_pathAgentType);
            if (agent < 0) return mv;
            NavMeshQueryFilter f = new NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 };
            if (!NavMesh.SamplePosition(me.transform.position, out NavMeshHit on, 1.5f, f)) return mv;
            if (!NavMesh.Raycast(on.position, on.position + mv.normalized * 1.2f, out NavMeshHit hit, f)) return mv;
            Vector3 n = hit.normal;
            n.y = 0;
            if (n.sqrMagnitude < 0.0001f) return mv;
            n.Normalize();
            // Only the part into the edge is removed. Example: speed 1 at 45° into it leaves about
            // 0.71 along the edge; head-on leaves nearly 0, so a side is chosen at 70% speed.
            float into = Vector3.Dot(mv, -n);
            if (into <= 0f) return mv;
            Vector3 slid = mv + n * into;
            float speed = mv.magnitude;
            if (slid.magnitude < speed * 0.3f)
            {
                // Head-on at the edge: pick a side, by instance id when the move gives none
                Vector3 side = Vector3.Cross(Vector3.up, n);
                float along = Vector3.Dot(side, mv);
                // No sideways hint: the instance id's low bit picks a fixed side for each
                // character.
                if (Mathf.Abs(along) < 0.05f * speed) along = ((me.GetInstanceID() & 1) == 0 ? 1f : -1f);
                slid = side * Mathf.Sign(along) * speed * 0.7f;
            }
            return slid;
        }

        /// <summary>On a piece: turn away from a drop, toward the next waypoint if that is safe, else 45° either way, else stop.</summary>
        static Vector3 AvoidLedge(Character me, State s, Vector3 mv)
        {
            // On a piece, redirects a move heading over a drop within radius + 0.6 m: first toward
            // the next waypoint, at full speed if clear near and far or 60% if only 0.4 m is
            // clear, then 45° either way at 70%, else stop.
            if (mv.sqrMagnitude < 0.0001f || ZoneSystem.instance == null) return mv;
            Vector3 pos = me.transform.position;
            float probe = me.GetRadius() + 0.6f;
            Vector3 dir = mv.normalized;
            if (!Drop(pos, dir, probe)) return mv;
            if (s.Path.Count > 0)
            {
                Vector3 toNext = s.Path[0] - pos;
                toNext.y = 0;
                if (toNext.sqrMagnitude > 0.01f)
                {
                    toNext.Normalize();
                    if (!Drop(pos, toNext, 0.4f) && !Drop(pos, toNext, probe)) return toNext * mv.magnitude;
                    if (!Drop(pos, toNext, 0.4f)) return toNext * mv.magnitude * 0.6f;
                }
            }
            for (int i = 0; i < 2; i++)
            {
                Vector3 turned = Quaternion.Euler(0f, i == 0 ? 45f : -45f, 0f) * dir;
                if (!Drop(pos, turned, probe)) return turned * mv.magnitude * 0.7f;
            }
            return Vector3.zero;
        }

        /// <summary>Slide around touching non-player bodies instead of pushing into them.</summary>
        static Vector3 AvoidContacts(Character me, Vector3 mv)
        {
            // Removes the part of the move into each non-player within touching distance plus 0.6
            // m, adds a sideways slide of 0.7 of that, and pushes 0.3 outward when overlapping.
            // The result is capped at the input speed.
            if (mv.sqrMagnitude < 0.0001f) return mv;
            Vector3 pos = me.transform.position;
            float radius = me.GetRadius();
            float speed = mv.magnitude;
            Vector3 outV = mv;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead() || c.IsPlayer()) continue;
                Vector3 away = pos - c.transform.position;
                away.y = 0;
                float d = away.magnitude;
                // Cheap distance cut before the exact touch test.
                if (d > 4f) continue;
                float touch = radius + c.GetRadius();
                if (d > touch + 0.6f) continue;
                Vector3 n = d > 0.001f ? away / d : me.transform.right;
                float into = -Vector3.Dot(outV, n);
                if (into > 0f)
                {
                    outV += n * into;
                    Vector3 slide = Vector3.Cross(Vector3.up, n);
                    if (Vector3.Dot(slide, mv) < 0f) slide = -slide;
                    outV += slide * into * 0.7f;
                }
                if (d < touch + 0.05f) outV += n * 0.3f;
            }
            if (outV.magnitude > speed) outV = outV.normalized * speed;
            return outV;
        }

        /// <summary>Slow down for a non-player body right ahead of us.</summary>
        static Vector3 BrakeForNeighbors(Character me, Vector3 mv)
        {
            // Scales speed by the closest non-player ahead, within about 78° of the heading,
            // inside touch + 0.5 m. Example: touch 1, so reach 1.5; one at 1.25 m gives 0.5, and
            // at 1.0 m or closer gives 0.
            if (mv.sqrMagnitude < 0.0001f) return mv;
            Vector3 pos = me.transform.position, dir = mv.normalized;
            float radius = me.GetRadius();
            float mult = 1f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead() || c.IsPlayer()) continue;
                Vector3 rel = c.transform.position - pos;
                rel.y = 0;
                float d = rel.magnitude;
                float reach = radius + c.GetRadius() + 0.5f;
                if (d > reach || d < 0.001f || Vector3.Dot(dir, rel / d) < 0.2f) continue;
                mult = Mathf.Min(mult, Mathf.Clamp01((d - reach + 0.5f) / 0.5f));
            }
            return mv * mult;
        }

        /// <summary>Walking a narrow path segment: pull the body back onto the segment line and drop sideways velocity.</summary>
        static void Balance(Character me, State s, float dt)
        {
            // Only on narrow ground along a path segment at least 0.5 m long: pull the body onto
            // the line from SegStart to the next waypoint at rate dt*10 and drop sideways
            // velocity. Drift under 2 cm is ignored.
            if (!Plugin.Bridges.Value || !s.HasSeg || s.Path.Count == 0 || !OnNarrow(me)) return;
            Vector3 pos = me.transform.position;
            Vector3 dir = s.Path[0] - s.SegStart;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.25f) return;
            dir.Normalize();
            Vector3 rel = pos - s.SegStart;
            rel.y = 0;
            Vector3 drift = rel - dir * Vector3.Dot(rel, dir);
            if (drift.sqrMagnitude < 4e-4f) return;
            Rigidbody b = BodyOf(me);
            if (b == null) return;
            b.position -= drift * Mathf.Min(1f, dt * 10f);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 v = b.linearVelocity;
            b.linearVelocity = v - side * Vector3.Dot(v, side);
        }

        /// <summary>No clear line at body height between us and the target.</summary>
        static bool Blocked(Character me, Character t)
        {
            // A 0.25 m sphere swept at 0.8 m height across the space between the two bodies'
            // edges; under 0.2 m of space counts as clear.
            if (blockMask == 0)
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 from = me.transform.position + Vector3.up * 0.8f;
            Vector3 ray = t.transform.position + Vector3.up * 0.8f - from;
            float len = ray.magnitude - t.GetRadius() - me.GetRadius();
            if (len <= 0.2f) return false;
            return Physics.SphereCast(from, 0.25f, ray.normalized, out RaycastHit hit, len, blockMask);
        }

        /// <summary>Push away from other pack members closer than the given spacing.</summary>
        static Vector3 Separation(Character me, Character t, MonsterAI ai, float radius)
        {
            // Sums pushes from other members on the same target whose centres lie within radius
            // plus both body radii, scaled linearly from 1 at the same spot to 0 at the edge.
            // Example: keep 2 and 1 m apart gives 0.5.
            Vector3 pos = me.transform.position;
            Vector3 push = Vector3.zero;
            foreach (Director.Member o in Director.Others(t, ai))
            {
                Character oc = Acc.Char(o.Ai);
                if (oc == null) continue;
                Vector3 away = pos - oc.transform.position;
                away.y = 0;
                float keep = radius + me.GetRadius() + oc.GetRadius();
                float d = away.magnitude;
                // Coincident centres push along our right.
                if (d < 0.001f)
                {
                    away = me.transform.right;
                    d = 0.001f;
                }
                if (d < keep) push += away / d * ((keep - d) / keep);
            }
            return push;
        }

        /// <summary>Direction along the cached game path to the goal, repathing when the goal moves or the path is old.</summary>
        static Vector3 PathDir(MonsterAI ai, Character me, State s, Vector3 goal)
        {
            // Repath when the goal moved more than 1.5 m and 0.35 s have passed, or every 2 s
            // anyway. Waypoints within 1.2 m, or 0.5 m on narrow ground, are popped, each becoming
            // SegStart for Balance. Without a path it heads straight for the goal.
            Vector3 pos = me.transform.position;
            Vector3 direct = goal - pos;
            direct.y = 0;
            float now = Time.time;
            if ((Utils.DistanceXZ(goal, s.PathGoal) > 1.5f && now - s.PathTime > 0.35f) || now - s.PathTime > 2f)
            {
                s.PathTime = now;
                s.PathGoal = goal;
                if (!Pathfinding.instance.GetPath(pos, goal, s.Path, ai.m_pathAgentType, false, true, false))
                    s.Path.Clear();
            }
            while (s.Path.Count > 0 && Utils.DistanceXZ(s.Path[0], pos) < (OnNarrow(me) ? 0.5f : 1.2f))
            {
                s.SegStart = s.Path[0];
                s.HasSeg = true;
                s.Path.RemoveAt(0);
            }
            if (s.Path.Count == 0)
                return direct.sqrMagnitude > 0.0001f ? direct.normalized : Vector3.zero;
            Vector3 next = s.Path[0];
            // Off narrow ground and within 2.5 m of the next waypoint, aim halfway to the one
            // after so the corner is rounded.
            if (!OnNarrow(me) && s.Path.Count > 1 && Utils.DistanceXZ(next, pos) < 2.5f)
                next = Vector3.Lerp(next, s.Path[1], 0.5f);
            Vector3 d = next - pos;
            d.y = 0;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.zero;
        }
    }
}
