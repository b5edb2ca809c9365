/*
 * Harmony hooks into the game's monster AI, collisions, weapon choice, attacks, networking and
 * navmesh building. UpdatePre fills the shared Frame state for the monster whose UpdateAI is
 * running. Hooks called during that update check Frame.Ai and either mark Other (vanilla chose a
 * non-combat behaviour) or Combat, or clear Eligible. UpdatePost then runs at most one of beam
 * walking, flyer tick or brain tick, followed by pack following and unstacking, and finally clears
 * Frame.Ai. Every hook gated on Frame.Ai therefore acts only inside the current monster's update.
 * The remaining hooks forward events to Targeting, Brain, Director, Reach, NavPieces and
 * ServerSwitch.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Instinct
{
    [HarmonyPatch]
    internal static class Patches
    {
        // ------------------------------------------------------------------ frame bracket

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
        private static void UpdatePre(MonsterAI __instance)
        {
            // Frame holds state for one monster at a time: set here, read by the hooks that fire
            // during vanilla UpdateAI, and cleared at the end of UpdatePost.
            Frame.Ai = __instance;
            Frame.Other = false;
            Frame.Combat = false;
            // Computed once per update; SelectPost can still clear it if the chosen attack is not
            // aimed at enemies.
            Frame.Eligible = Plugin.Active && Plugin.Fight.Value && Brain.Eligible(__instance);
            Frame.Flyer = Plugin.Active && Plugin.Fight.Value && Plugin.Flyers.Value && Brain.FlyerEligible(__instance);
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPostfix]
        private static void UpdatePost(MonsterAI __instance, bool __result, float dt)
        {
            try
            {
                // Priority order: TryBeam is asked first and, when it returns true, the flyer and
                // brain ticks are skipped. Those two run only when a combat selection happened and
                // no non-combat behaviour was marked this frame.
                if (__result && ReferenceEquals(Frame.Ai, __instance) && Plugin.Active && Plugin.Fight.Value &&
                    Brain.TryBeam(__instance, dt))
                {
                    // beam walking handled this frame
                }
                else if (__result && ReferenceEquals(Frame.Ai, __instance) && Frame.Flyer && Frame.Combat && !Frame.Other)
                {
                    Brain.FlyTick(__instance, dt);
                }
                else if (__result && ReferenceEquals(Frame.Ai, __instance) && Frame.Eligible && Frame.Combat && !Frame.Other)
                {
                    Brain.Tick(__instance, dt);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Instinct: " + e);
                // Clears Eligible for the rest of this update; UpdatePre recomputes it next time.
                Frame.Eligible = false;
            }

            try
            {
                // Each feature has its own try so one throwing does not stop the others.
                if (__result && Plugin.Active && Plugin.Pack.Value)
                    PackFollow.Tick(__instance);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Instinct: " + e);
            }

            try
            {
                if (__result && Plugin.Active && Plugin.NoStack.Value)
                    Unstack.Tick(__instance);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Instinct: " + e);
            }

            // After this, hooks fired outside an UpdateAI call fail the Frame.Ai check and do
            // nothing.
            Frame.Ai = null;
        }

        private static void MarkOther(BaseAI ai)
        {
            // Setting Other blocks the brain and flyer ticks for this update, leaving vanilla
            // flee, follow, idle and similar behaviour alone.
            if (ReferenceEquals(Frame.Ai, ai)) Frame.Other = true;
        }

        [HarmonyPatch(typeof(BaseAI), "Flee"), HarmonyPrefix]
        private static void FleePre(BaseAI __instance) { MarkOther(__instance); }

        [HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn"), HarmonyPrefix]
        private static void MoveAwayPre(BaseAI __instance) { MarkOther(__instance); }

        [HarmonyPatch(typeof(BaseAI), "Follow"), HarmonyPrefix]
        private static void FollowPre(BaseAI __instance) { MarkOther(__instance); }

        [HarmonyPatch(typeof(BaseAI), "IdleMovement"), HarmonyPrefix]
        private static void IdlePre(BaseAI __instance) { MarkOther(__instance); }

        [HarmonyPatch(typeof(BaseAI), "MoveToWater"), HarmonyPrefix]
        private static void MoveToWaterPre(BaseAI __instance) { MarkOther(__instance); }

        [HarmonyPatch(typeof(BaseAI), "AvoidFire"), HarmonyPostfix]
        private static void AvoidFirePost(BaseAI __instance, bool __result)
        {
            // Marks only when the fire avoidance actually took over (returned true).
            if (__result) MarkOther(__instance);
        }

        // ------------------------------------------------------------------ no-stack

        [HarmonyPatch(typeof(Character), "OnCollisionStay"), HarmonyPrefix]
        private static bool CollisionPre(Character __instance, Collision collision)
        {
            // Returning true lets vanilla handling run; players always take that path.
            if (!Plugin.NoStack.Value || !Plugin.Active || __instance.IsPlayer()) return true;
            Rigidbody other = collision.rigidbody;
            if (other == null || other.gameObject == __instance.gameObject) return true;
            if (!other.TryGetComponent(out Character them) || them == __instance) return true;
            // Between two distinct characters, Unstack.Slide replaces the vanilla response.
            Unstack.Slide(__instance, them);
            return false;   // skip the vanilla collision handling
        }

        // ------------------------------------------------------------------ weapon selection

        [HarmonyPatch(typeof(MonsterAI), "SelectBestAttack"), HarmonyPrefix]
        private static bool SelectPre(MonsterAI __instance, ref ItemDrop.ItemData __result)
        {
            // Only the monster in its own update, still eligible, with Harass on, gets a harass
            // weapon.
            if (!ReferenceEquals(Frame.Ai, __instance) || !Frame.Eligible || !Plugin.Harass.Value) return true;

            ItemDrop.ItemData w = Brain.HarassWeapon(__instance);
            Humanoid me = Acc.Char(__instance) as Humanoid;
            if (w == null || me == null) return true;

            // Equips only on change, so repeated selection does not re-equip every call.
            if (me.GetCurrentWeapon() != w)
                me.EquipItem(w, true);

            __result = w;
            return false;   // skip vanilla selection
        }

        [HarmonyPatch(typeof(MonsterAI), "SelectBestAttack"), HarmonyPostfix]
        private static void SelectPost(MonsterAI __instance, ItemDrop.ItemData __result)
        {
            if (!ReferenceEquals(Frame.Ai, __instance)) return;
            // Postfixes also run after SelectPre skipped the original, so __result may be the
            // harass weapon here.
            if (__result == null || __result.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy)
                Frame.Eligible = false;   // doesn't fight in any way the brain knows
            else
                Frame.Combat = true;
        }

        // ------------------------------------------------------------------ movement spacing

        [HarmonyPatch(typeof(BaseAI), "RandomMovementArroundPoint"), HarmonyPrefix]
        private static bool CirclePre(BaseAI __instance, Vector3 point)
        {
            // When vanilla would circle a point within 1 horizontal unit of the current target,
            // circling is skipped and the frame counts as combat.
            if (__instance is MonsterAI m &&
                ReferenceEquals(Frame.Ai, m) && Frame.Eligible &&
                Acc.Target(m) is Character t && t != null && Utils.DistanceXZ(t.transform.position, point) <= 1f)
            {
                Frame.Combat = true;
                return false;
            }
            return true;
        }

        // ------------------------------------------------------------------ attack commit

        [HarmonyPatch(typeof(MonsterAI), "DoAttack"), HarmonyPrefix]
        private static bool AttackPre(MonsterAI __instance, Character target, bool isFriend, ref bool __result)
        {
            // Friendly actions, calls outside this monster's update, ineligible monsters and null
            // targets go to vanilla unchanged.
            if (isFriend || !ReferenceEquals(Frame.Ai, __instance) || !Frame.Eligible || target == null) return true;

            if (Plugin.Harass.Value && Brain.HarassWeapon(__instance) != null)
            {
                // With a harass weapon, the attack goes ahead only when HarassFires agrees;
                // otherwise vanilla is skipped and reports no attack.
                if (Brain.HarassFires(__instance)) return true;
                __result = false;
                return false;
            }

            if (!Brain.RangedAllowed(__instance, target)) { __result = false; return false; }

            // Join runs for every attack that reaches this point, even when a later branch allows
            // it without a token.
            Director.Member who = Director.Join(__instance, target);

            if (Plugin.FreeArchers.Value && Brain.HoldsRanged(__instance)) return true; // loose whenever in own range bracket

            // Without a token, a monster in a ranged role may still attack; any other tokenless
            // monster is held back at the end.
            if (!who.Token && Brain.RangedRole(__instance, target)) return true;

            if (who.Token)
            {
                if (!Brain.InReach(__instance, target, out _)) { __result = false; return false; }
                // With HitNow a fast-moving target is struck at once; otherwise wait for the off-beat.
                Vector3 tv = target.GetVelocity(); tv.y = 0f;
                // With HitNow, a target moving faster than 1 unit per second horizontally is hit
                // at once; velocity (3, 0, 0) skips the off-beat wait, while (0.5, 0, 0) still
                // waits for OffBeat.
                if (!Plugin.HitNow.Value || tv.magnitude <= 1f)
                    if (!Director.OffBeat(__instance, target, Brain.WindupOf(__instance), out _)) { __result = false; return false; }
                return true;
            }

            __result = false;
            return false;
        }

        // ------------------------------------------------------------------ up-front knowledge

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
        private static void PeerInfoPost(ZNet __instance, ZRpc rpc)
        {
            try
            {
                // Only the server answers; it finds the peer whose connection sent the info and
                // sends it the current switch state.
                if (!__instance.IsServer()) return;
                foreach (ZNetPeer peer in __instance.GetPeers())
                    if (ReferenceEquals(peer.m_rpc, rpc)) { ServerSwitch.SendTo(peer.m_uid); break; }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Instinct: server switch on join " + e.Message);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "FindEnemy"), HarmonyPostfix]
        private static void FindEnemyPost(BaseAI __instance, ref Character __result)
        {
            if (!ReferenceEquals(Frame.Ai, __instance) || !Targeting.Applies(__instance)) return;
            // Choose may replace the vanilla pick; if it throws, the vanilla result stays.
            try { __result = Targeting.Choose((MonsterAI)__instance, __result); }
            catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
        }

        [HarmonyPatch(typeof(MonsterAI), "OnDamaged"), HarmonyPostfix]
        private static void DamagedPost(MonsterAI __instance, float damage, Character attacker)
        {
            // Separate tries so a failure in targeting does not skip the Brain's damage handling.
            try { Targeting.Damaged(__instance, damage, attacker); }
            catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
            try { Brain.Hurt(__instance, damage); }
            catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
        }

        // ------------------------------------------------------------------ navigation links

        [HarmonyPatch(typeof(Pathfinding), "BuildTile"), HarmonyPrefix]
        private static void BuildTilePre()
        {
            // The finalizer clears the flag even when BuildTile throws, so Building never stays
            // set.
            NavPieces.Building = true;
        }

        [HarmonyPatch(typeof(Pathfinding), "BuildTile"), HarmonyFinalizer]
        private static Exception BuildTileFin(Exception __exception)
        {
            NavPieces.Building = false;
            // Returning the exception unchanged lets it propagate as it would without the patch.
            return __exception;
        }

        /// <summary>
        /// The explicit argument types pick this CollectSources overload; the filter edits the
        /// collected source list in place.
        /// </summary>
        [HarmonyPatch(typeof(NavMeshBuilder), nameof(NavMeshBuilder.CollectSources),
            new Type[] { typeof(Bounds), typeof(int), typeof(NavMeshCollectGeometry), typeof(int), typeof(List<NavMeshBuildMarkup>), typeof(List<NavMeshBuildSource>) })]
        [HarmonyPostfix]
        private static void CollectPost(List<NavMeshBuildSource> results)
        {
            try { NavPieces.Filter(results); }
            catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
        }

        // ------------------------------------------------------------------ reach window

        [HarmonyPatch(typeof(Humanoid), "StartAttack"), HarmonyPostfix]
        private static void StartAttackPost(Humanoid __instance, bool __result)
        {
            // Only attacks that actually started open the reach window.
            if (!__result) return;
            try { Reach.Started(__instance); } catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger"), HarmonyPrefix]
        private static void AttackTriggerPre(Attack __instance)
        {
            // Runs before the vanilla trigger.
            try { Reach.Triggered(__instance); } catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
        }

        /// <summary>
        /// After vanilla <c>EquipBestWeapon</c> the brain gets to reassert its own weapon choice.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon"), HarmonyPostfix]
        private static void EquipBestPost(Humanoid __instance)
        {
            try { Brain.AfterEquipBest(__instance); }
            catch (Exception e) { Debug.LogWarning("Instinct: " + e.Message); }
        }

        [HarmonyPatch(typeof(MonsterAI), "DoAttack"), HarmonyPostfix]
        private static void AttackPost(MonsterAI __instance, Character target, bool __result)
        {
            // Postfixes run even when AttackPre skipped the original; then __result is false and
            // nothing is recorded.
            if (__result && target != null) Director.Attacked(__instance, target);
        }
    }
}
