using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The computer opponent, added by the start. On a computer turn it waits ThinkSeconds, then
    /// aims at the nearest opponent from a coarse grid of angles and powers and fires through
    /// MM2Duel.ComputerAction. A plan made for an older match, turn or version is dropped and
    /// made again after a fresh wait. It never walks.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2ComputerPlayer : MonoBehaviour
    {
        public const float ThinkSeconds = 0.8f;
        // Planning steps the flight in 1/30 s segments; coarser than the shot, fine for a landing.
        private const float PlanStep = 1f / 30f;
        private MM2Duel duel;
        private int match = -1, turn = -1, version = -1;
        private float wait;

        void Update()
        {
            if (duel == null) duel = GetComponent<MM2Duel>();
            if (duel == null || !duel.IsComputerTurn || duel.IsFinished || duel.ActionableUnit < 0) return;
            int m = duel.MatchId, t = duel.TurnNumber, v = duel.ActionVersion;
            if (m != match || t != turn || v != version)
            {
                match = m; turn = t; version = v;
                wait = ThinkSeconds;
            }
            wait -= Time.deltaTime;
            if (wait > 0f) return;
            float angle, power;
            Plan(out angle, out power);
            // Refused means the plan is stale: forget the version so a new one is made.
            if (!duel.ComputerAction(m, t, v, () => { duel.SetAim(angle, power); duel.Fire(); }))
                version = -1;
        }

        /// <summary>
        /// Angles 10..80 in steps of 5 and powers 10..100 in steps of 10, wind included; the
        /// landing nearest the target's body centre wins.
        /// </summary>
        private void Plan(out float bestAngle, out float bestPower)
        {
            bestAngle = 45f; bestPower = 80f;
            int self = duel.ActivePlayer, target = duel.NearestOpponent(self);
            if (target < 0) return;
            Vector3 feet = duel.CarrierPosition(self), targetFeet = duel.CarrierPosition(target);
            Vector2 goal = MM2BodyGeometry.Center(targetFeet);
            // The duel faces each carrier toward its nearest opponent.
            int facing = targetFeet.x >= feet.x ? 1 : -1;
            float wind = duel.Wind, best = float.PositiveInfinity;
            for (int a = 0; a <= 14; a++)
            {
                float angle = 10f + 5f * a;
                // MuzzlePosition's formula for this angle.
                Vector2 dir = MM2Ballistics.Direction(angle, facing);
                Vector3 nominal = feet + new Vector3(facing + dir.x * 1.25f, 1.1f + dir.y * 1.25f, 0f);
                Vector2 muzzle = duel.ClampLayeredMuzzle(feet, nominal);
                for (int p = 1; p <= 10; p++)
                {
                    Vector2 landing;
                    if (!Landing(muzzle, MM2Ballistics.Launch(angle, 10f * p, facing), wind, targetFeet, out landing))
                        continue;
                    float miss = (landing - goal).sqrMagnitude;
                    if (miss < best) { best = miss; bestAngle = angle; bestPower = 10f * p; }
                }
            }
        }

        /// <summary>
        /// Where the flight first meets the ground or the target's body; false for a miss.
        /// </summary>
        private bool Landing(Vector2 origin, Vector2 velocity, float wind, Vector2 targetFeet, out Vector2 point)
        {
            for (int i = 0; ; i++)
            {
                Vector2 a = MM2Ballistics.Position(origin, velocity, i * PlanStep, wind);
                Vector2 b = MM2Ballistics.Position(origin, velocity, (i + 1) * PlanStep, wind);
                float fraction;
                if (duel.SweepGround(a, b, out fraction) ||
                    MM2BodyGeometry.SweepShot(a, b, targetFeet, false, out fraction))
                {
                    point = Vector2.Lerp(a, b, fraction);
                    return true;
                }
                point = b;
                if (MM2Ballistics.Missed(b, (i + 1) * PlanStep)) return false;
            }
        }
    }
}
