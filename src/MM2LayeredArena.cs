using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// A layered arena as the scene holds it (Suite, Boulder or Layered): the simulation model,
    /// the drawn solid, the spawns, and the arena's theme colours.
    /// </summary>
    public sealed class MM2LayeredArena
    {
        private readonly float scale, cut;
        private readonly MM2SpacingOption option;
        private GameObject root;
        private Mesh mesh;
        private MM2LayeredTerrain shown;
        private int shownVersion;

        /// <summary>
        /// A suite cell ("world--SUFFIX") through the active spacing: its uniform scale and its
        /// platform cut.
        /// </summary>
        public static MM2LayeredArena Suite(string cellId, Transform parent, out string error)
        {
            MM2ArenaSuiteData data = MM2ArenaSuiteData.For(cellId);
            if (data == null)
            {
                error = "There is no suite cell " + cellId + ".";
                return null;
            }
            MM2SpacingOption o = MM2Spacing.Active;
            return Create(data, MM2Spacing.ScaleFor(cellId, o), MM2Spacing.CutFractionFor(cellId, o), o, parent, out error);
        }

        public static MM2LayeredArena Ledges(string arenaId, Transform parent, out string error)
        {
            return Create(new MM2ArenaSuiteData(null, arenaId, MM2LayeredPresets.Ledges), 1f, 0f, MM2Spacing.Active, parent, out error);
        }

        public static MM2LayeredArena Boulder(string arenaId, Transform parent, out string error)
        {
            return Create(new MM2ArenaSuiteData(null, arenaId, MM2BoulderGeometry.Solids), 1f, 0f, MM2Spacing.Active, parent, out error);
        }

        private static MM2LayeredArena Create(MM2ArenaSuiteData data, float scale, float cut, MM2SpacingOption option,
            Transform parent, out string error)
        {
            MM2ArenaCatalog.Bundle theme;
            if (!MM2ArenaCatalog.TryLoad(data.ArenaId, out theme, out error)) return null;
            error = "";
            return new MM2LayeredArena(data, theme, scale, cut, option, parent);
        }

        private MM2LayeredArena(MM2ArenaSuiteData data, MM2ArenaCatalog.Bundle theme, float scale, float cut,
            MM2SpacingOption option, Transform parent)
        {
            Data = data;
            Theme = theme;
            this.scale = scale;
            this.cut = cut;
            this.option = option;
            ResetTerrain();
            root = new GameObject("MM2 layered solid " + (data.CellId ?? data.ArenaId));
            if (parent != null) root.transform.SetParent(parent, false);
            root.AddComponent<MeshRenderer>().sharedMaterial = MM2Meshes.Paint(theme.Light);
            mesh = new Mesh { name = "MM2 layered solid" };
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            SyncMesh();
        }

        public MM2LayeredTerrain Model { get; private set; }
        /// <summary>
        /// The suite cell id; null for the Ledges and Boulder arenas.
        /// </summary>
        public string CellId { get { return Data.CellId; } }
        public MM2ArenaCatalog.Bundle Theme { get; }
        public MM2ArenaSuiteData Data { get; }

        /// <summary>
        /// Restores the uncarved, static world as a new model.
        /// </summary>
        public void ResetTerrain()
        {
            Model = Data.Build(scale, cut);
        }

        /// <summary>
        /// Rebuilds the mesh from the model only when its solid changed.
        /// </summary>
        public void SyncMesh()
        {
            if (mesh == null || Model == shown && Model.Version == shownVersion) return;
            shown = Model;
            shownVersion = Model.Version;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Model.AppendQuads(vertices, triangles);
            mesh.Clear();
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Units in team order. A suite takes the fitted spawn where the spacing has one, and
        /// otherwise the floor under the nominal x carried through the same scale and cut as
        /// its shape.
        /// </summary>
        public MM2LayeredSpawn[] Spawns(int teamSize)
        {
            MM2LayeredSpawn[] spawns = MM2LayeredSpawn.OnFloors(Model, teamSize, x => MM2ArenaSuiteData.Map(x, scale, cut));
            if (CellId == null || teamSize != 2) return spawns;
            for (int u = 0; u < spawns.Length; u++)
            {
                float x, y;
                if (MM2Spacing.TryFit(CellId, option, u / teamSize, u % teamSize, out x, out y))
                {
                    spawns[u].X = x;
                    spawns[u].Y = y;
                }
            }
            return spawns;
        }

        public void Destroy()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            root = null;
            mesh = null;
        }
    }

    public static class MM2LayeredPresets
    {
        /// <summary>
        /// Floors above floors: over each team's outer side a shelf on one pillar with room under
        /// it for a 2.2-tall carrier, and low cover in the middle. The outer carriers spawn on the
        /// shelves (x 8 and 40), the inner ones on the ground. Plain Rect (x, y, width, height)
        /// here, so this table never starts MM2ArenaSuiteData, which reads it.
        /// </summary>
        internal static readonly Rect[] Ledges =
        {
            new Rect(0f, -8f, 48f, 8f),
            new Rect(7.75f, 0f, 1f, 3.5f), new Rect(2f, 3.5f, 7.75f, 0.75f),
            new Rect(39.25f, 0f, 1f, 3.5f), new Rect(38.25f, 3.5f, 7.75f, 0.75f),
            new Rect(22f, 0f, 4f, 1.5f),
        };

        public static MM2LayeredSpawn[] Spawns(MM2LayeredTerrain model, int teamSize)
        {
            return MM2LayeredSpawn.OnFloors(model, teamSize, x => x);
        }
    }

    public static class MM2BoulderGeometry
    {
        private const float CenterX = 24f, CenterY = 4f, Radius = 4f, Slice = 0.5f;

        /// <summary>
        /// A round boulder resting on the floor, as horizontal slices half a unit tall; its narrow
        /// foot is all that holds it.
        /// </summary>
        internal static readonly Rect[] Solids = Build();

        private static Rect[] Build()
        {
            var solids = new List<Rect> { new Rect(0f, -8f, 48f, 8f) };
            for (float y = CenterY - Radius; y < CenterY + Radius - 0.01f; y += Slice)
            {
                float dy = y + Slice * 0.5f - CenterY, half = Mathf.Sqrt(Radius * Radius - dy * dy);
                solids.Add(new Rect(CenterX - half, y, 2f * half, Slice));
            }
            return solids.ToArray();
        }

        public static MM2LayeredSpawn[] Spawns(MM2LayeredTerrain model, int teamSize)
        {
            return MM2LayeredSpawn.OnFloors(model, teamSize, x => x);
        }
    }

    public static class MM2LayeredProof
    {
        /// <summary>
        /// The launch argument --moonmail-layered-proof.
        /// </summary>
        public static bool Requested
        {
            get { return Array.IndexOf(Environment.GetCommandLineArgs(), "--moonmail-layered-proof") >= 0; }
        }
    }

    /// <summary>
    /// A layered arena's shape (solid rectangles in world units, x 0..48 before the spacing,
    /// bottom -8), and the ten suite cells with their Closer20 scales and fitted spawns.
    /// </summary>
    public sealed class MM2ArenaSuiteData
    {
        public struct Spawn
        {
            public float x;
            public float y;
        }

        public sealed class SpawnFitTable
        {
            private readonly Dictionary<string, Spawn[]> fits;

            internal SpawnFitTable(Dictionary<string, Spawn[]> fits) { this.fits = fits; }

            public bool TryGet(string cellId, int side, int slot, out Spawn spawn)
            {
                spawn = new Spawn();
                Spawn[] cell;
                if (cellId == null || side < 0 || side > 1 || slot < 0 || slot > 1 ||
                    !fits.TryGetValue(cellId, out cell)) return false;
                spawn = cell[side * 2 + slot];
                return true;
            }
        }

        // The platform cut narrows the empty middle between the teams' inner nominal spawns.
        private const float MiddleStart = 14f, MiddleEnd = 34f;

        public readonly string CellId;
        public readonly string ArenaId;
        internal readonly Rect[] Solids;

        internal MM2ArenaSuiteData(string cellId, string arenaId, Rect[] solids)
        {
            CellId = cellId;
            ArenaId = arenaId;
            Solids = solids;
        }

        private static Rect R(float x0, float y0, float x1, float y1) { return new Rect(x0, y0, x1 - x0, y1 - y0); }

        // A plain floor with gentle steps (0.25 high, walkable) and a low central mound as cover.
        private static MM2ArenaSuiteData Standard(string arena, int v)
        {
            float h = 1f + 0.25f * v;
            return new MM2ArenaSuiteData(arena + "--CLASS", arena, new[]
            {
                R(0f, -8f, 48f, 0f), R(3f, 0f, 18f, 0.25f), R(30f, 0f, 45f, 0.25f),
                R(5f + v, 0.25f, 11f + v, 0.5f), R(37f - v, 0.25f, 43f - v, 0.5f),
                R(21.5f - 0.5f * v, 0f, 26.5f + 0.5f * v, h), R(23f, h, 25f, h + 1f),
            });
        }

        // A stepped central ridge between two gentle team floors.
        private static MM2ArenaSuiteData Ridge(string arena, int v)
        {
            return new MM2ArenaSuiteData(arena + "--ALQ", arena, new[]
            {
                R(0f, -8f, 48f, 0f), R(3f, 0f, 17f, 0.25f), R(31f, 0f, 45f, 0.25f),
                R(19f - v, 0f, 29f + v, 2f), R(20.5f - 0.5f * v, 2f, 27.5f + 0.5f * v, 4f), R(22f, 4f, 26f, 6f + v),
            });
        }

        private static readonly MM2ArenaSuiteData[] Cells =
        {
            Standard("tranquility", 0), Ridge("tranquility", 0), Standard("tycho", 2), Ridge("tycho", 1),
            Standard("copernicus", 1), Ridge("copernicus", 0),
            new MM2ArenaSuiteData("copernicus--CNDM", "copernicus", MM2LayeredPresets.Ledges),
            Standard("aristarchus", 3), Standard("farside", 4),
            new MM2ArenaSuiteData("farside--CNP", "farside", MM2BoulderGeometry.Solids),
        };

        /// <summary>
        /// The suite cell's data, or null for an unknown or null id.
        /// </summary>
        public static MM2ArenaSuiteData For(string cellId)
        {
            return Array.Find(Cells, c => c.CellId == cellId && cellId != null);
        }

        /// <summary>
        /// The Closer20 scale: 0.80, smaller where the cover would otherwise come too near a spawn.
        /// </summary>
        public static float CurrentScaleFor(string cellId)
        {
            switch (cellId)
            {
            case "tycho--ALQ": return 0.75f;
            case "copernicus--CNDM": return 0.775f;
            default: return 0.80f;
            }
        }

        /// <summary>
        /// Each suite's spawns at its Closer20 scale, fitted once from its shape.
        /// </summary>
        public static readonly SpawnFitTable CompactSpawnFits = FitCompact();

        private static SpawnFitTable FitCompact()
        {
            var fits = new Dictionary<string, Spawn[]>();
            foreach (MM2ArenaSuiteData cell in Cells)
            {
                float s = CurrentScaleFor(cell.CellId);
                MM2LayeredSpawn[] spawns = MM2LayeredSpawn.OnFloors(cell.Build(s, 0f), 2, x => Map(x, s, 0f));
                fits[cell.CellId] = Array.ConvertAll(spawns, p => new Spawn { x = p.X, y = p.Y });
            }
            return new SpawnFitTable(fits);
        }

        /// <summary>
        /// World x through the spacing: the platform cut keeps 1 - cut of the middle's width (a
        /// feature there gets narrower, full height) and the world narrows by the rest; then the
        /// uniform scale about the left edge.
        /// </summary>
        internal static float Map(float x, float scale, float cut)
        {
            if (x > MiddleEnd) x -= (MiddleEnd - MiddleStart) * cut;
            else if (x > MiddleStart) x = MiddleStart + (x - MiddleStart) * (1f - cut);
            return x * scale;
        }

        /// <summary>
        /// The model: every rectangle through Map in x and scaled about the bottom in y.
        /// </summary>
        internal MM2LayeredTerrain Build(float scale, float cut)
        {
            var solids = new Rect[Solids.Length];
            const float bottom = -8f;
            for (int i = 0; i < Solids.Length; i++)
            {
                Rect r = Solids[i];
                solids[i] = R(Map(r.xMin, scale, cut), bottom + (r.yMin - bottom) * scale,
                    Map(r.xMax, scale, cut), bottom + (r.yMax - bottom) * scale);
            }
            return new MM2LayeredTerrain(Map(48f, scale, cut), solids);
        }

        /// <summary>
        /// A simulation point in the presented solid's space. The solid is drawn in simulation
        /// space, so the point keeps its place.
        /// </summary>
        public Vector3 Project(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }
    }
}
