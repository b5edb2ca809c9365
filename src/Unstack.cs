using HarmonyLib;

using UnityEngine;

namespace Instinct
{
  // Keeps characters from stacking on or wedging into each other: a body
  // resting on top of another is steered and slid off it, and bodies on the
  // same level steer apart instead of walking into each other.
  internal static class Unstack
  {
    // Private Character fields.
    private static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    /// <summary>
    /// Read here as the move direction the AI already chose. It is written back only when changed.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    // Last result of Raised, cached for the current frame and position.
    private static Vector3 raisedPos;
    private static bool raisedVal;
    private static float raisedAt = -1f;

    // True when the position stands more than half a metre above the solid
    // ground height of the world.
    private static bool Raised(Vector3 pos)
    {
      if (Time.time == raisedAt && raisedPos == pos) return raisedVal;
      raisedAt = Time.time;
      raisedPos = pos;
      raisedVal = ZoneSystem.instance != null
        && ZoneSystem.instance.GetSolidHeight(pos + Vector3.up * 0.5f, out var gy)
        && pos.y - gy > 0.5f;
      return raisedVal;
    }

    // Slides a body that rests on top of another off it: upward drift and
    // horizontal speed toward the other body are cancelled, and the body is
    // moved sideways away at a set speed.
    public static void Slide(Character me, Character o)
    {
      var view = View(me);
      // Only the owner of the network view moves the body.
      if (view == null || !view.IsOwner() || me.IsAttached()) return;
      var body = Body(me);
      if (body == null || body.isKinematic) return;

      var away = body.position - o.transform.position;
      float hy = away.y;
      away.y = 0;
      if (hy < 0.3f) return; // not on top of the other: leave it
      float hm = away.magnitude;
      // Not over the other body: the centre distance has to be below the sum
      // of both radii.
      if (hm > (me.GetRadius() + o.GetRadius()) * 0.95f) return;
      var dir = hm > 0.01f ? away / hm : me.transform.forward;
      var v = body.velocity;
      // Only an existing upward drift is cancelled.
      if (v.y > 0) v.y = 0;
      // Horizontal speed toward the other body is cancelled as well.
      var alongPair = Vector3.Dot(new Vector3(v.x, 0, v.z), dir);
      // A negative value means the body is moving toward the other one.
      if (alongPair < 0) v -= dir * alongPair;
      body.velocity = v;
      // Body-level nudge, fixed step per physics frame.
      body.position += dir * (4f * Time.fixedDeltaTime);
    }

    public static void Tick(MonsterAI ai)
    {
      Character me = Acc.Char(ai);
      if (me == null || me.IsDead() || me.IsFlying() || me.IsSwimming()
          || me.IsAttached())
        return;

      Vector3 p = me.transform.position;
      float r = me.GetRadius();
      Vector3 want = MoveDir(me);
      Vector3 dir = want;

      Vector3 nudge = Vector3.zero; // off the top of bodies underneath
      Vector3 ahead = Vector3.zero; // apart from bodies on the same level
      bool jump = false;
      bool pressed = false; // resting on another body
      bool grounded = me.IsOnGround();

      // Close to the follow target: don't keep walking into it.
      GameObject fol = ai.GetFollowTarget();
      var folCh = fol != null ? fol.GetComponent<Character>() : null;
      if (folCh != null && dir.sqrMagnitude > 0.0001f)
      {
        var toL0 = p - folCh.transform.position;
        toL0.y = 0;
        var dL = toL0.magnitude;
        var r0 = r + folCh.GetRadius();
        // Within 1m beyond touching, the part of the move heading into the follow target is
        // removed.
        if (dL < r0 + 1f && dL > 0.01f)
        {
          var backDir = toL0 / dL;
          var front = -Vector3.Dot(dir, backDir);
          if (front > 0f) dir += backDir * front;
        }
      }

      foreach (Character o in Character.GetAllCharacters())
      {
        if (o == null || o == me || o.IsDead() || o.IsFlying())
          continue;

        var to = p - o.transform.position;
        float dy = to.y;
        to.y = 0;
        float reach = r + o.GetRadius();
        float m = to.magnitude;
        if (m > reach + 0.25f)
          continue; // out of reach

        // Exactly overlapping centres give no direction, so the body's right side is used.
        Vector3 away = m > 0.01f ? to / m : me.transform.right;

        // On top of the other body: push off it, and step off outright when
        // airborne or standing raised above the ground.
        if (m < reach && dy > 0.1f && dy < o.GetHeight() + me.GetHeight() + 0.5f)
        {
          pressed = true;
          // The push is weighted 1.5 at the other body's centre and 0.5 at the edge of reach.
          nudge += away * (1.5f - m / reach);
          if (dy > 0.35f && (!grounded || Raised(p)))
            jump = true;
          continue;
        }

        // Only bodies on roughly the same level are steered around.
        if (Mathf.Abs(dy) > 1.5f)
          continue;

        // Remove the part of the movement that heads into the other body,
        // fading in over the last quarter metre of reach.
        if (dir.sqrMagnitude > 0.0001f)
        {
          float front = -Vector3.Dot(dir, away);
          if (front > 0f)
            dir += away * front * Mathf.Clamp01((reach + 0.25f - m) / 0.25f);
        }

        if (m < reach - 0.05f)
          ahead += away * ((reach - m) / reach);
      }

      Rigidbody body = Body(me);

      // Resting on another body in the air: drop any upward drift so it
      // doesn't climb higher.
      if (pressed && !grounded && body != null && !body.isKinematic && !me.InAttack())
      {
        var v = body.velocity;
        if (v.y > 0f) { v.y = 0; body.velocity = v; }
      }

      if (jump)
      {
        // Stepping off overrides all other steering.
        me.SetMoveDir(nudge.normalized);
        return;
      }

      // Push apart from overlapping bodies on the same level, capped.
      if (ahead.sqrMagnitude > 0.0001f)
      {
        // Overlap push is capped so it can't outweigh the intended movement.
        dir += Vector3.ClampMagnitude(ahead, 0.6f);
      }

      // Never above unit length.
      if (dir.magnitude > 1f)
        dir = dir.normalized;

      if (dir != want)
      {
        me.SetMoveDir(dir);
      }
    }
  }
}
