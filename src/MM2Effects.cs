using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// What one heightfield carve removed: the surface point it was centred on, the
    /// area taken out of the profile and the x span that actually changed (Left == Right == centre
    /// when nothing was removed).
    /// </summary>
    public struct MM2CarveResult
    {
        public Vector3 Center;
        public float Area;
        public float Left;
        public float Right;
    }

    /// <summary>
    /// The parcel in flight. It draws a small box in the side's accent and turns along its
    /// velocity.
    /// </summary>
    public sealed class MM2ShotVisual : MonoBehaviour
    {
        private Color accent = Color.white;

        public void Initialize(Color accentColor)
        {
            accent = accentColor;
            var box = MM2Meshes.Solid("Parcel", new Vector3(-0.19f, -0.14f, -0.14f),
                new Vector3(0.19f, 0.14f, 0.14f), accent);
            box.transform.SetParent(transform, false);
        }

        public void SetPose(Vector3 position, Vector3 velocity)
        {
            transform.position = position;
            if (velocity.sqrMagnitude > 0f)
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Leaves a short-lived burst at the last pose as a new root object (the duel adopts it)
        /// and removes the parcel.
        /// </summary>
        public void Finish()
        {
            var burst = MM2Meshes.Solid("Parcel burst", new Vector3(-0.45f, -0.45f, -0.45f),
                new Vector3(0.45f, 0.45f, 0.45f), accent);
            burst.transform.position = transform.position;
            burst.AddComponent<MM2Debris>().Launch(Vector3.zero, null, 0.35f);
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    public static class MM2Impact
    {
        private static readonly Color DefaultDark = new Color(0.3f, 0.29f, 0.28f);
        private static readonly Color DefaultLight = new Color(0.64f, 0.62f, 0.58f);
        private static readonly Color DefaultDust = new Color(0.76f, 0.74f, 0.7f);

        /// <summary>
        /// Scatters six seeded debris pieces from origin as new root objects. With a ground query
        /// they are thrown up and fall to ground(x, z); without one they stop where they are
        /// scattered. dust adds three dust puffs. Everything removes itself within 1.2 s. Null
        /// colours use plain greys.
        /// </summary>
        public static void Spawn(Vector3 origin, float radius, int seed, Func<float, float, float> ground,
            bool dust, Color? dark, Color? light, Color? dustColor)
        {
            var random = new System.Random(seed);
            for (int i = 0; i < 6; i++)
            {
                float angle = (float)(random.NextDouble() * Math.PI);
                float reach = radius * (0.3f + 0.7f * (float)random.NextDouble());
                float size = 0.1f + 0.12f * (float)random.NextDouble();
                var direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var piece = MM2Meshes.Solid("Impact debris", new Vector3(-size, -size, -size),
                    new Vector3(size, size, size), i % 2 == 0 ? dark ?? DefaultDark : light ?? DefaultLight);
                piece.transform.position = ground == null ? origin + direction * reach : origin;
                piece.AddComponent<MM2Debris>().Launch(direction * reach * 2.5f, ground, 1.2f);
            }
            if (!dust) return;
            for (int i = 0; i < 3; i++)
            {
                float x = radius * ((float)random.NextDouble() * 2f - 1f) * 0.6f;
                var puff = MM2Meshes.Solid("Impact dust", new Vector3(-0.6f, 0f, -0.3f),
                    new Vector3(0.6f, 0.5f, 0.3f), dustColor ?? DefaultDust);
                puff.transform.position = origin + new Vector3(x, 0f, 0f);
                puff.AddComponent<MM2Debris>().Launch(Vector3.zero, null, 0.8f);
            }
        }
    }

    /// <summary>
    /// Added by the scene on heightfield arenas. Each carve becomes seeded turquoise chunks thrown
    /// up from the crater span; they fall onto the carved ground and remove themselves. The chunks
    /// are children of this object, so a restart can clear them.
    /// </summary>
    public sealed class MM2TurquoiseDestruction : MonoBehaviour
    {
        private static readonly Color Turquoise = new Color(0.25f, 0.82f, 0.78f);
        private readonly List<GameObject> chunks = new List<GameObject>();
        internal Func<float, float> Ground;

        /// <summary>
        /// One chunk per half unit of removed area, 3 to 14. Nothing when the carve removed
        /// nothing.
        /// </summary>
        public void OnImpact(MM2CarveResult carve, int seed)
        {
            chunks.RemoveAll(c => c == null);
            if (carve.Area <= 0f || Ground == null) return;
            var random = new System.Random(seed);
            var ground = Ground;
            int count = Mathf.Clamp(Mathf.CeilToInt(carve.Area * 2f), 3, 14);
            for (int i = 0; i < count; i++)
            {
                float x = carve.Left + (carve.Right - carve.Left) * (float)random.NextDouble();
                float size = 0.08f + 0.14f * (float)random.NextDouble();
                var chunk = MM2Meshes.Solid("Turquoise chunk", new Vector3(-size, -size, -size),
                    new Vector3(size, size, size), Turquoise);
                chunk.transform.SetParent(transform, false);
                chunk.transform.position = new Vector3(x, carve.Center.y, 0f);
                var velocity = new Vector3((x - carve.Center.x) * 1.5f, 3f + 4f * (float)random.NextDouble(), 0f);
                chunk.AddComponent<MM2Debris>().Launch(velocity, (cx, cz) => ground(cx), 1.5f);
                chunks.Add(chunk);
            }
        }

        internal void Clear()
        {
            foreach (var chunk in chunks)
                if (chunk != null) { chunk.SetActive(false); Destroy(chunk); }
            chunks.Clear();
        }
    }

    /// <summary>
    /// A thrown piece: falls at 9.8 until it reaches ground(x, z) (at rest at once without a
    /// ground) and destroys its object when its life runs out.
    /// </summary>
    internal sealed class MM2Debris : MonoBehaviour
    {
        private Vector3 velocity;
        private Func<float, float, float> ground;
        private float life;
        private bool resting;

        internal void Launch(Vector3 start, Func<float, float, float> floor, float seconds)
        {
            velocity = start;
            ground = floor;
            life = seconds;
            resting = floor == null;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            life -= dt;
            if (life <= 0f)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }
            if (resting) return;
            velocity.y -= 9.8f * dt;
            Vector3 p = transform.position + velocity * dt;
            float floor = ground(p.x, p.z);
            if (p.y <= floor)
            {
                p.y = floor;
                resting = true;
            }
            transform.position = p;
        }
    }

    /// <summary>
    /// Plain box objects for carriers and effects, and one unlit material per colour.
    /// </summary>
    internal static class MM2Meshes
    {
        private static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();

        internal static GameObject Solid(string name, Vector3 min, Vector3 max, Color color)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = Box(min, max);
            go.AddComponent<MeshRenderer>().sharedMaterial = Paint(color);
            return go;
        }

        internal static Material Paint(Color color)
        {
            Material material;
            if (!materials.TryGetValue(color, out material) || material == null)
            {
                material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                material.SetColor("_BaseColor", color);
                materials[color] = material;
            }
            return material;
        }

        private static Mesh Box(Vector3 a, Vector3 b)
        {
            var mesh = new Mesh();
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z);
            mesh.vertices = v;
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
