using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The start object Unity finds in the scene. It adds the scene, duel, menu and computer
    /// player to its own GameObject, restores the saved arena and terrain (else classic /
    /// Standard), loads the arena and hands over to the duel and the menu.
    /// </summary>
    public sealed class MM2Game : MonoBehaviour
    {
        // Written by MM2Menu.SaveTerrainSelection.
        public const string ArenaKey = "Moonmail2.Arena.v1";
        public const string TerrainKey = "mm2.terrain.approved.v1";

        void Awake()
        {
            var scene = gameObject.AddComponent<MM2Scene>();
            var duel = gameObject.AddComponent<MM2Duel>();
            var menu = gameObject.AddComponent<MM2Menu>();
            gameObject.AddComponent<MM2ComputerPlayer>();
            string arena = PlayerPrefs.GetString(ArenaKey, "classic");
            var terrain = (MM2TerrainKind)PlayerPrefs.GetInt(TerrainKey, (int)MM2TerrainKind.Standard);
            scene.SelectedArenaId = arena;
            scene.SelectedTerrain = terrain;
            string error;
            // A saved pair that is no longer offered or no longer loads starts on classic instead.
            if (!MM2TerrainSelection.Offered(arena, terrain) || !scene.ReloadArena(out error))
            {
                scene.SelectedArenaId = "classic";
                scene.SelectedTerrain = MM2TerrainKind.Standard;
                scene.ReloadArena(out error);
            }
            duel.Initialize(scene);
            menu.Initialize(duel);
        }
    }

    /// <summary>
    /// Owns the arena: the selection, what loaded, the camera, the heightfield (always present)
    /// and at most one layered holder.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2Scene : MonoBehaviour
    {
        public string SelectedArenaId { get; set; } = "classic";
        public MM2LayoutKind SelectedLayout { get; set; }
        public MM2LayeredPreset SelectedLayeredPreset { get; set; }
        public bool SelectedBoulder { get; set; }

        /// <summary>
        /// Derived from layout, layered preset and boulder; the getter throws when they name no
        /// kind. The setter fans out into the three.
        /// </summary>
        public MM2TerrainKind SelectedTerrain
        {
            get { return MM2TerrainSelection.From(SelectedLayout, SelectedLayeredPreset, SelectedBoulder); }
            set
            {
                SelectedLayout = MM2TerrainSelection.LayoutFor(value);
                SelectedLayeredPreset = MM2TerrainSelection.LayeredFor(value);
                SelectedBoulder = value == MM2TerrainKind.Boulder;
            }
        }

        /// <summary>
        /// The arena actually loaded ("" before the first load).
        /// </summary>
        public string ArenaId { get; private set; } = "";
        public Camera SceneCamera { get; private set; }
        public MM2HeightfieldTerrain Terrain { get; private set; }
        public MM2LayeredArena Suite { get; private set; }
        // No approved layout ships in this build.
        public MM2LayeredArena ApprovedLayouts { get; }
        public MM2LayeredArena Boulder { get; private set; }
        public MM2LayeredArena Layered { get; private set; }
        public MM2TurquoiseDestruction Destruction { get; private set; }

        void Awake()
        {
            var eye = new GameObject("MM2 camera");
            eye.transform.SetParent(transform, false);
            SceneCamera = eye.AddComponent<Camera>();
            SceneCamera.orthographic = true;
        }

        /// <summary>
        /// Builds the selected arena: a suite cell where the pair has one, else the Ledges or
        /// Boulder layered world, else the heightfield alone; a fresh heightfield of the arena's
        /// profile and layout is built in every case. The new parts replace the old only when all
        /// of them built, so a failure leaves the loaded arena as it was.
        /// </summary>
        public bool ReloadArena(out string error)
        {
            MM2TerrainKind kind;
            try { kind = SelectedTerrain; }
            catch (ArgumentException)
            {
                error = "The selected terrain names no arena kind.";
                return false;
            }
            MM2ArenaCatalog.Bundle bundle;
            if (!MM2ArenaCatalog.TryLoad(SelectedArenaId, out bundle, out error)) return false;
            string cell = MM2TerrainSelection.CellId(SelectedArenaId, kind);
            MM2LayeredArena suite = null, boulder = null, layered = null;
            if (cell != null)
            {
                suite = MM2LayeredArena.Suite(cell, transform, out error);
                if (suite == null) return false;
            }
            else if (kind == MM2TerrainKind.Ledges)
            {
                layered = MM2LayeredArena.Ledges(SelectedArenaId, transform, out error);
                if (layered == null) return false;
            }
            else if (kind == MM2TerrainKind.Boulder)
            {
                boulder = MM2LayeredArena.Boulder(SelectedArenaId, transform, out error);
                if (boulder == null) return false;
            }
            error = "";
            bool heightfield = suite == null && boulder == null && layered == null;
            if (Terrain != null) Terrain.Destroy();
            if (Suite != null) Suite.Destroy();
            if (Boulder != null) Boulder.Destroy();
            if (Layered != null) Layered.Destroy();
            Terrain = new MM2HeightfieldTerrain(bundle, MM2TerrainSelection.LayoutFor(kind), transform, heightfield);
            Suite = suite;
            Boulder = boulder;
            Layered = layered;
            if (heightfield && Destruction == null)
            {
                var effects = new GameObject("MM2 turquoise destruction");
                effects.transform.SetParent(transform, false);
                Destruction = effects.AddComponent<MM2TurquoiseDestruction>();
            }
            else if (!heightfield && Destruction != null)
            {
                Destruction.gameObject.SetActive(false);
                Destroy(Destruction.gameObject);
                Destruction = null;
            }
            if (Destruction != null)
            {
                Destruction.Clear();
                Destruction.Ground = Terrain.HeightAt;
            }
            ArenaId = SelectedArenaId;
            return true;
        }

        /// <summary>
        /// A carrier root at its feet: the kind's model (when installed) and a box body
        /// MM2Roster.Height(kind) tall that the drag anchor measures.
        /// </summary>
        public GameObject CreateCarrier(CarrierKind kind, Vector3 feet, bool facesRight)
        {
            var root = new GameObject(kind.ToString());
            root.transform.position = feet;
            root.transform.rotation = Quaternion.Euler(0f, facesRight ? 0f : 180f, 0f);
            var model = Resources.Load<GameObject>("Carriers/" + kind + "/model");
            if (model != null)
            {
                var art = UnityEngine.Object.Instantiate(model);
                art.name = "Model";
                art.transform.SetParent(root.transform, false);
                art.SetActive(true);
            }
            float height = MM2Roster.Height(kind);
            var body = MM2Meshes.Solid("Body", new Vector3(-0.8f, 0f, -0.5f), new Vector3(0.8f, height, 0.5f),
                new Color(0.9f, 0.88f, 0.82f));
            body.transform.SetParent(root.transform, false);
            return root;
        }

        /// <summary>
        /// Clears leftover turquoise chunks and frames the arena: its whole width plus a unit each
        /// side, the bottom 5 below the lowest ground (the layered bottom on layered arenas).
        /// </summary>
        public void ResetArenaPresentation()
        {
            if (Destruction != null) Destruction.Clear();
            if (SceneCamera == null || Terrain == null) return;
            var holder = Suite != null ? Suite : Boulder != null ? Boulder : Layered;
            var model = holder != null ? holder.Model : null;
            float width = model != null ? model.WorldWidth : MM2HeightfieldTerrain.Width;
            float bottom = model != null ? model.BottomY : Terrain.Lowest - 5f;
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1.6f;
            float size = (width * 0.5f + 1f) / aspect;
            SceneCamera.orthographicSize = size;
            SceneCamera.transform.position = new Vector3(width * 0.5f, bottom + size, -20f);
            SceneCamera.transform.rotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// The heightfield: 385 samples over x 0..48 (one every 1/8) from the arena's ground profile
    /// plus the layout's features, drawn as one mesh.
    /// </summary>
    public sealed class MM2HeightfieldTerrain
    {
        public const float Width = 48f;
        public const int Samples = 385;
        private const float SampleStep = Width / (Samples - 1);
        private const float Bottom = -12f;
        private readonly float[] support = new float[Samples];
        private readonly float[] start = new float[Samples];
        private readonly float[] heights = new float[Samples];
        private readonly GameObject view;
        private readonly Mesh mesh;

        public MM2HeightfieldTerrain(MM2ArenaCatalog.Bundle bundle, MM2LayoutKind layout, Transform parent, bool visible)
        {
            Layout = layout;
            float[] ground = bundle.Ground;
            for (int i = 0; i < Samples; i++)
            {
                float t = i * SampleStep / Width * (ground.Length - 1);
                int j = Mathf.Min((int)t, ground.Length - 2);
                support[i] = ground[j] + (ground[j + 1] - ground[j]) * (t - j);
                start[i] = support[i] + Feature(layout, i * SampleStep);
            }
            Array.Copy(start, heights, Samples);
            view = new GameObject("MM2 heightfield");
            view.transform.SetParent(parent, false);
            mesh = new Mesh();
            view.AddComponent<MeshFilter>().sharedMesh = mesh;
            view.AddComponent<MeshRenderer>().sharedMaterial = MM2Meshes.Paint(bundle.Light);
            view.SetActive(visible);
            Rebuild();
        }

        public MM2LayoutKind Layout { get; private set; }
        /// <summary>
        /// The central ridge layout, whose spawns are MM2ApprovedRidge's fixed places.
        /// </summary>
        public bool ApprovedRidge { get { return Layout == MM2LayoutKind.Ridge; } }
        internal float Lowest { get { float low = heights[0]; foreach (float h in heights) low = Mathf.Min(low, h); return low; } }

        /// <summary>
        /// Linear between samples; x is clamped to 0..48 (NaN reads as 0).
        /// </summary>
        public float HeightAt(float x) { return Sample(heights, x); }

        /// <summary>
        /// The arena's ground without the layout's bulwarks or ridge, for choosing spawns.
        /// </summary>
        public float SpawnSupportAt(float x) { return Sample(support, x); }

        /// <summary>
        /// Lowers the ground to a half-ellipse bowl of this radius and depth under center (which
        /// sits on the surface). Ground already below the bowl stays; nothing is ever raised.
        /// </summary>
        public MM2CarveResult CarveMeasured(Vector3 center, float radius, float depth)
        {
            var result = new MM2CarveResult { Center = center, Left = center.x, Right = center.x };
            bool any = false;
            int first = Mathf.Max(0, Mathf.CeilToInt((center.x - radius) / SampleStep));
            int last = Mathf.Min(Samples - 1, Mathf.FloorToInt((center.x + radius) / SampleStep));
            for (int i = first; i <= last; i++)
            {
                float x = i * SampleStep, d = (x - center.x) / radius;
                if (d * d >= 1f) continue;
                float bowl = center.y - depth * Mathf.Sqrt(1f - d * d);
                if (heights[i] <= bowl) continue;
                result.Area += (heights[i] - bowl) * SampleStep;
                heights[i] = bowl;
                if (!any) result.Left = x;
                result.Right = x;
                any = true;
            }
            if (any) Rebuild();
            return result;
        }

        /// <summary>
        /// Restores the start profile in place, so functions bound to HeightAt stay valid.
        /// </summary>
        public void ResetTerrain()
        {
            Array.Copy(start, heights, Samples);
            Rebuild();
        }

        internal void Destroy()
        {
            view.SetActive(false);
            UnityEngine.Object.Destroy(view);
        }

        // Twin bulwarks: steep walls 3 high at x 20 and 28, in front of each crew. Ridge: a
        // central rise 6 high across x 19..29.
        private static float Feature(MM2LayoutKind layout, float x)
        {
            if (layout == MM2LayoutKind.TwinBulwarks) return Bump(x, 20f, 1.2f, 3f) + Bump(x, 28f, 1.2f, 3f);
            if (layout == MM2LayoutKind.Ridge) return Bump(x, 24f, 5f, 6f);
            return 0f;
        }

        private static float Bump(float x, float center, float halfWidth, float height)
        {
            float d = Mathf.Abs(x - center) / halfWidth;
            return d >= 1f ? 0f : height * (0.5f + 0.5f * Mathf.Cos(d * Mathf.PI));
        }

        private static float Sample(float[] values, float x)
        {
            float t = (x > 0f ? (x < Width ? x : Width) : 0f) / SampleStep;
            int i = Mathf.Min((int)t, Samples - 2);
            return values[i] + (values[i + 1] - values[i]) * (t - i);
        }

        private void Rebuild()
        {
            var vertices = new Vector3[Samples * 2];
            var triangles = new int[(Samples - 1) * 6];
            for (int i = 0; i < Samples; i++)
            {
                vertices[i * 2] = new Vector3(i * SampleStep, Bottom, 0f);
                vertices[i * 2 + 1] = new Vector3(i * SampleStep, heights[i], 0f);
                if (i == Samples - 1) continue;
                int v = i * 2, k = i * 6;
                triangles[k] = v; triangles[k + 1] = v + 1; triangles[k + 2] = v + 2;
                triangles[k + 3] = v + 2; triangles[k + 4] = v + 1; triangles[k + 5] = v + 3;
            }
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Heightfield spawns, indexed by MM2Handedness.SpawnSource: side A's slots left to right
    /// from x 8, six apart, then side B's slots mirrored about 24.
    /// </summary>
    public static class MM2TeamSpawns
    {
        public const float Center = 24f;

        /// <summary>
        /// The nominal places drawn toward 24 by the applied spacing scale, each then moved up to
        /// 1.5 to the flattest ground of support (the nearest on a tie).
        /// </summary>
        public static float[] Build(int teamSize, Func<float, float> support)
        {
            float scale = MM2Spacing.ScaleFor(MM2Spacing.AppliedCell, MM2Spacing.Active);
            var xs = Nominal(teamSize);
            for (int i = 0; i < xs.Length; i++)
                xs[i] = Flattest(Center + (xs[i] - Center) * scale, support);
            return xs;
        }

        internal static float[] Nominal(int teamSize)
        {
            var xs = new float[teamSize * 2];
            for (int slot = 0; slot < teamSize; slot++)
            {
                xs[slot] = 8f + 6f * slot;
                xs[teamSize + slot] = Center * 2f - xs[slot];
            }
            return xs;
        }

        private static float Flattest(float x, Func<float, float> support)
        {
            float best = x, bestSlope = float.PositiveInfinity;
            for (int step = 0; step <= 24; step++)
            {
                // Candidates alternate outward from x: 0, +1/8, -1/8, +2/8, ...
                float candidate = x + (step + 1) / 2 * 0.125f * (step % 2 == 0 ? -1f : 1f);
                float slope = Mathf.Abs(support(candidate + 0.5f) - support(candidate - 0.5f));
                if (slope < bestSlope - 0.0001f) { best = candidate; bestSlope = slope; }
            }
            return best;
        }
    }

    /// <summary>
    /// Fixed heightfield spawns for the central ridge: the nominal places, clear of x 19..29.
    /// </summary>
    public static class MM2ApprovedRidge
    {
        public static float[] Spawns(int teamSize) { return MM2TeamSpawns.Nominal(teamSize); }
    }

    public static class MM2CameraFraming
    {
        // This build's framing scales the world and the carriers alike, so tags and drag pulls
        // use the camera's own scale.
        public const float CarrierHeightScale = 1f;
        public const float PullPixelScale = 1f;
    }

    public static class MM2WindowLayout
    {
        /// <summary>
        /// The whole window: the controls float over the world edges.
        /// </summary>
        public static Rect NormalizedViewport(int screenWidth, int screenHeight)
        {
            return new Rect(0f, 0f, 1f, 1f);
        }
    }
}
