using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The carriers, in this order. Post (0) is the default leader; the legacy line-up
    /// (slot + side×2) % 4 gives four different carriers.
    /// </summary>
    public enum CarrierKind
    {
        Post,
        Relay,
        Cargo,
        Tuck,
        Coil,
        Stilt,
        Comet,
        Caddy,
        Hopper,
        Skiff,
        Rover,
        Satchel
    }

    /// <summary>
    /// Closed-form parcel flight. Every caller (the shot, the guide, the drag forecast, both online
    /// seats) gets the same floats for the same inputs.
    /// </summary>
    public static class MM2Ballistics
    {
        public const float Gravity = 9.8f;
        /// <summary>
        /// A direct hit takes 50. Splash takes 40 at the centre, falling linearly to 0 at 2.5.
        /// </summary>
        public const float DirectDamage = 50f, SplashCentre = 40f, SplashRadius = 2.5f;
        // Terrain sweeps test a point every 0.05 along the segment, then refine the first crossing.
        private const float SweepSpacing = 0.05f;

        public static bool Finite(float v)
        {
            return float.IsFinite(v);
        }

        /// <summary>
        /// Unit aim vector, degrees above the horizontal toward facing (±1).
        /// </summary>
        public static Vector2 Direction(float degrees, int facing)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(facing * Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>
        /// Speed is MaxLaunchSpeed · power / 100: power 50 gives 11.5.
        /// </summary>
        public static Vector2 Launch(float degrees, float power, int facing)
        {
            return Direction(degrees, facing) * (MM2Duel.MaxLaunchSpeed * power / 100f);
        }

        /// <summary>
        /// The power Launch turns into this speed: 11.5 gives 50. Not clamped.
        /// </summary>
        public static float EquivalentPower(float speed)
        {
            return speed * 100f / MM2Duel.MaxLaunchSpeed;
        }

        /// <summary>
        /// origin + v·t + ½·(wind, −9.8)·t².
        /// </summary>
        public static Vector2 Position(Vector2 origin, Vector2 velocity, float t, float wind)
        {
            return new Vector2(origin.x + velocity.x * t + 0.5f * wind * t * t,
                origin.y + velocity.y * t - 0.5f * Gravity * t * t);
        }

        public static Vector2 Velocity(Vector2 velocity, float t, float wind)
        {
            return new Vector2(velocity.x + wind * t, velocity.y - Gravity * t);
        }

        /// <summary>
        /// True when from→to reaches the ground y = heightAt(x); fraction is the first contact
        /// along the segment (0 when it starts below the ground).
        /// </summary>
        public static bool SweepTerrain(Vector2 from, Vector2 to, Func<float, float> heightAt, out float fraction)
        {
            fraction = 0f;
            // The cap bounds the work for a segment with no sane length: an online replay flies the
            // peer's reported launch unchecked, and an infinite one would ask for int.MaxValue samples.
            int samples = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / SweepSpacing), 1, 4096);
            float above = 0f;
            for (int i = 0; i <= samples; i++)
            {
                float f = (float)i / samples;
                if (!Below(from, to, f, heightAt))
                {
                    above = f;
                    continue;
                }
                if (i > 0)
                {
                    // Bisect between the last sample above and this one below.
                    for (int k = 0; k < 16; k++)
                    {
                        float mid = (above + f) * 0.5f;
                        if (Below(from, to, mid, heightAt)) f = mid; else above = mid;
                    }
                }
                fraction = f;
                return true;
            }
            return false;
        }

        private static bool Below(Vector2 from, Vector2 to, float f, Func<float, float> heightAt)
        {
            float x = from.x + (to.x - from.x) * f;
            return from.y + (to.y - from.y) * f <= heightAt(x);
        }

        /// <summary>
        /// A flight ends as a miss when it is not finite, leaves x -8..56, falls below -10 or has
        /// flown longer than 20 s.
        /// </summary>
        public static bool Missed(Vector2 position, float flightTime)
        {
            return !Finite(position.x) || !Finite(position.y) ||
                   position.x < -8f || position.x > 56f || position.y < -10f || flightTime > 20f;
        }

        /// <summary>
        /// Damage to one affected carrier, distance measured from the impact to its body centre.
        /// </summary>
        public static float SplashDamage(float distance, bool direct)
        {
            if (direct) return DirectDamage;
            if (!(distance < SplashRadius)) return 0f;
            return SplashCentre * (1f - Mathf.Max(0f, distance) / SplashRadius);
        }
    }

    /// <summary>
    /// A carrier's body for hits: a circle of HitRadius around the centre 1.1 above the feet,
    /// widened by the parcel radius.
    /// </summary>
    public static class MM2BodyGeometry
    {
        public const float CenterHeight = 1.1f;
        public const float ParcelRadius = 0.19411765f;

        public static Vector2 Center(Vector2 feet)
        {
            return feet + new Vector2(0f, CenterHeight);
        }

        /// <summary>
        /// fraction is the first contact along from→to. For the shooter, a segment that starts
        /// inside its own circle does not hit it, so a muzzle pulled back against the body is safe.
        /// </summary>
        public static bool SweepShot(Vector2 from, Vector2 to, Vector2 feet, bool shooter, out float fraction)
        {
            fraction = 0f;
            float radius = MM2Duel.HitRadius + ParcelRadius;
            Vector2 d = to - from, f = from - Center(feet);
            float c = f.sqrMagnitude - radius * radius;
            if (c <= 0f) return !shooter;
            float a = d.sqrMagnitude, b = 2f * Vector2.Dot(f, d);
            float disc = b * b - 4f * a * c;
            if (a <= 0f || disc < 0f) return false;
            float t = (-b - Mathf.Sqrt(disc)) / (2f * a);
            if (t < 0f || t > 1f) return false;
            fraction = t;
            return true;
        }
    }

    /// <summary>
    /// Solar wind levels run -4..4; the sign is the direction, positive pushing right.
    /// </summary>
    public static class MM2SolarWind
    {
        public const float AccelerationPerLevel = 0.6f;

        public static int Strength(int level)
        {
            return Math.Min(4, Math.Abs(level));
        }

        public static int Sign(int level)
        {
            return Math.Sign(level);
        }

        /// <summary>
        /// Horizontal acceleration; level 0 is exactly 0.
        /// </summary>
        public static float Acceleration(int level)
        {
            return AccelerationPerLevel * level;
        }

        /// <summary>
        /// A pure integer hash of seed and turn mapped to -4..4, so both online seats and every
        /// replay of an offline match see the same wind.
        /// </summary>
        public static int LevelForTurn(int seed, int turn)
        {
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B1u ^ (uint)turn * 0x85EBCA77u;
                h ^= h >> 15; h *= 0x2C1B3C6Du;
                h ^= h >> 12; h *= 0x297A2D39u;
                h ^= h >> 15;
                return (int)(h % 9u) - 4;
            }
        }
    }

    /// <summary>
    /// Units in team order: side = unit / Size, slot = unit % Size. Owners are human indexes, or
    /// -1 for the computer. Turns alternate sides and cycle each side's living carriers.
    /// Plain C#: the duel builds one in a field initializer.
    /// </summary>
    public sealed class MM2Teams
    {
        private readonly int[] owners;
        private readonly bool[] alive;
        // The slot each side played last, so its next turn goes to the following living slot.
        private readonly int[] lastSlot = new int[2];
        private bool shotCommitted;

        public MM2Teams(int size, int humans)
        {
            Size = size;
            Humans = humans;
            Count = size * 2;
            owners = new int[Count];
            alive = new bool[Count];
            // Team A has max(1, humans / 2) people and Team B the rest; each side's slots are
            // shared among its people in turn. A side with no people is the computer's.
            int a = Math.Max(1, humans / 2), b = humans - a;
            for (int unit = 0; unit < Count; unit++)
            {
                int slot = unit % size;
                owners[unit] = Side(unit) == 0 ? slot % a : b > 0 ? a + slot % b : -1;
                alive[unit] = true;
            }
            lastSlot[1] = size - 1;
            ActiveUnit = 0;
            Turn = 1;
        }

        public int Size { get; private set; }
        public int Count { get; private set; }
        public int Humans { get; private set; }
        public int ActiveUnit { get; private set; }
        public int Turn { get; private set; }

        public int Side(int unit) { return unit / Size; }
        public int Owner(int unit) { return owners[unit]; }
        public bool Alive(int unit) { return alive[unit]; }
        public void KnockOut(int unit) { alive[unit] = false; }

        public int Living(int side)
        {
            int count = 0;
            for (int slot = 0; slot < Size; slot++) if (alive[side * Size + slot]) count++;
            return count;
        }

        /// <summary>
        /// -1 while both sides have a living carrier, the side left standing, or -2 when both
        /// are out together (a draw).
        /// </summary>
        public int Winner
        {
            get
            {
                bool a = Living(0) > 0, b = Living(1) > 0;
                return a && b ? -1 : a ? 0 : b ? 1 : -2;
            }
        }

        /// <summary>
        /// One shot a turn, only from the owner of the active carrier (Fire has checked that it
        /// lives), and only while there is no winner: an online replay's pre-shot report can
        /// knock a side out just before the replayed Fire.
        /// </summary>
        public bool CommitShot(int owner)
        {
            if (shotCommitted || Winner != -1 || owner != owners[ActiveUnit]) return false;
            shotCommitted = true;
            return true;
        }

        /// <summary>
        /// The turn goes to the other side's next living carrier after the one it played last.
        /// </summary>
        public void Advance()
        {
            int side = Side(ActiveUnit), next = 1 - side;
            lastSlot[side] = ActiveUnit % Size;
            for (int step = 1; step <= Size; step++)
            {
                int slot = (lastSlot[next] + step) % Size;
                if (!alive[next * Size + slot]) continue;
                lastSlot[next] = slot;
                ActiveUnit = next * Size + slot;
                break;
            }
            Turn++;
            shotCommitted = false;
        }
    }

    /// <summary>
    /// Opponents block each other's walk and teammates pass. A shot affects opponents and the
    /// shooter itself, never teammates.
    /// </summary>
    public static class MM2TeamInteraction
    {
        public static bool BlocksMovement(int mover, int other, int teamSize)
        {
            return mover / teamSize != other / teamSize;
        }

        public static bool ShotAffects(int firer, int target, int teamSize)
        {
            return firer == target || firer / teamSize != target / teamSize;
        }
    }

    public static class MM2PublicMatch
    {
        /// <summary>
        /// One to four people, at most one per carrier.
        /// </summary>
        public static int Humans(int requested)
        {
            return Math.Clamp(requested, 1, 4);
        }
    }

    /// <summary>
    /// The playing hand. A right-handed player in a Single Player match starts on the right.
    /// </summary>
    public static class MM2Handedness
    {
        public const string PreferenceKey = "mm2.hand.right";

        public static bool RightHanded
        {
            get { return PlayerPrefs.GetInt(PreferenceKey, 0) != 0; }
            set
            {
                PlayerPrefs.SetInt(PreferenceKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Only offline Single Player swaps, so online seats always share one geometry.
        /// </summary>
        public static bool HumanStartsRight(bool solo, bool online, bool preferRight)
        {
            return solo && !online && preferRight;
        }

        /// <summary>
        /// Whichever side stands on the left faces right.
        /// </summary>
        public static bool SideFacesRight(int side, bool humanOnRight)
        {
            return (side == 0) != humanOnRight;
        }

        /// <summary>
        /// Index into team-ordered spawn places: the same slot on the other side when swapped.
        /// </summary>
        public static int SpawnSource(int unit, int teamSize, bool humanOnRight)
        {
            return humanOnRight ? (unit + teamSize) % (2 * teamSize) : unit;
        }

        /// <summary>
        /// The two sides trade places slot for slot; each entry keeps its unit id and side.
        /// </summary>
        public static MM2LayeredSpawn[] SwapSides(MM2LayeredSpawn[] spawns, int teamSize)
        {
            var swapped = new MM2LayeredSpawn[spawns.Length];
            for (int unit = 0; unit < spawns.Length; unit++)
            {
                var place = spawns[SpawnSource(unit, teamSize, true)];
                swapped[unit] = new MM2LayeredSpawn(spawns[unit].UnitId, spawns[unit].Side, place.X, place.Y);
            }
            return swapped;
        }
    }
}
