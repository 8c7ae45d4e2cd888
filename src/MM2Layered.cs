using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The layered world: square solid cells over x 0..WorldWidth, row 0 at BottomY. A solid cell
    /// holds the index of the shape rectangle it came from plus one (0 is empty). Solid that a carve
    /// cuts off from the bottom row falls as rigid pieces until it lands.
    /// </summary>
    public sealed class MM2LayeredTerrain
    {
        public const float Cell = 0.25f;
        public const float CarveRadius = 1.25f;
        public const float Gravity = 9.8f;
        private const float Bottom = -8f, Top = 24f;
        // Feet within On of a cell top stand on it; Inset keeps edges that only touch apart.
        private const float On = 0.001f, Inset = 0.01f;

        /// <summary>
        /// X, Y is the circle centre at contact, Normal points out of the rock and Fraction is the
        /// contact's position along the swept segment (1 when nothing was hit).
        /// </summary>
        public struct Hit
        {
            public float X, Y, NormalX, NormalY, Fraction;
        }

        public struct Support
        {
            public float Y;
        }

        private sealed class Piece
        {
            // Grid indices where the cells were when the piece broke off, the ids they carry, and
            // the cells with no piece cell under them.
            public int[] Cells, Ids, Bottoms;
            public float Offset, Speed;
            public int MinColumn, MaxColumn, MinRow, MaxRow;
        }

        private readonly int[] cells;
        private readonly List<Piece> falling = new List<Piece>();

        public MM2LayeredTerrain(float width, IList<Rect> solids)
        {
            Columns = Mathf.Max(1, Mathf.RoundToInt(width / Cell));
            Rows = Mathf.RoundToInt((Top - Bottom) / Cell);
            cells = new int[Columns * Rows];
            // Rectangle edges snap to the nearest cell boundary; later rectangles win.
            for (int i = 0; i < solids.Count; i++)
            {
                Rect r = solids[i];
                int c0 = Mathf.Max(0, Mathf.RoundToInt(r.xMin / Cell)), c1 = Mathf.Min(Columns, Mathf.RoundToInt(r.xMax / Cell));
                int r0 = Mathf.Max(0, Mathf.RoundToInt((r.yMin - Bottom) / Cell)), r1 = Mathf.Min(Rows, Mathf.RoundToInt((r.yMax - Bottom) / Cell));
                for (int row = r0; row < r1; row++)
                    for (int c = c0; c < c1; c++) cells[row * Columns + c] = i + 1;
            }
        }

        public int Columns { get; }
        public int Rows { get; }
        public float WorldWidth { get { return Columns * Cell; } }
        public float BottomY { get { return Bottom; } }
        /// <summary>
        /// Pieces still falling; 0 when the world is at rest.
        /// </summary>
        public int FallingCount { get { return falling.Count; } }
        /// <summary>
        /// Bumped whenever what is drawn changes (a carve, a falling step, a landing).
        /// </summary>
        internal int Version { get; private set; }

        /// <summary>
        /// Static solid only; falling pieces are not counted.
        /// </summary>
        public bool Occupied(int column, int row)
        {
            return column >= 0 && column < Columns && row >= 0 && row < Rows && cells[row * Columns + column] != 0;
        }

        private static float TopOf(int row) { return Bottom + (row + 1) * Cell; }
        // The row whose top is the highest at or below y.
        private static int RowBelow(float y) { return Mathf.FloorToInt((y - Bottom) / Cell) - 1; }
        private static int HeadRows(float headroom) { return Mathf.CeilToInt(headroom / Cell - On); }

        // Columns under x ± halfWidth, pulled in by Inset; a half width of 0.01 gives the one
        // column holding x (c1 is at least c0: float rounding would leave none at x = 0.25 and 32).
        private static void Span(float x, float halfWidth, out int c0, out int c1)
        {
            c0 = Mathf.FloorToInt((x - halfWidth + Inset) / Cell);
            c1 = Mathf.Max(c0, Mathf.FloorToInt((x + halfWidth - Inset) / Cell));
        }

        private bool SolidRow(int c0, int c1, int row)
        {
            for (int c = c0; c <= c1; c++) if (Occupied(c, row)) return true;
            return false;
        }

        private bool ClearRows(int c0, int c1, int r0, int r1)
        {
            for (int r = Mathf.Max(r0, 0); r <= r1 && r < Rows; r++)
                if (SolidRow(c0, c1, r)) return false;
            return true;
        }

        // Solid under some column of the footprint at row, and the headroom above it clear.
        private bool FloorAt(int c0, int c1, int row, float headroom)
        {
            return SolidRow(c0, c1, row) && ClearRows(c0, c1, row + 1, row + HeadRows(headroom));
        }

        /// <summary>
        /// Every floor height at x where a footprint of halfWidth has solid under it and headroom
        /// clear above it, lowest first.
        /// </summary>
        public IEnumerable<float> Floors(float x, float halfWidth, float headroom)
        {
            var floors = new List<float>();
            int c0, c1;
            Span(x, halfWidth, out c0, out c1);
            for (int r = 0; r < Rows; r++)
                if (FloorAt(c0, c1, r, headroom)) floors.Add(TopOf(r));
            return floors;
        }

        /// <summary>
        /// The first such floor at or below fromY; a floor exactly at fromY counts.
        /// </summary>
        public bool SupportBelow(float x, float fromY, float halfWidth, float headroom, out Support support)
        {
            support = new Support();
            int c0, c1;
            Span(x, halfWidth, out c0, out c1);
            for (int r = Mathf.Min(Rows - 1, RowBelow(fromY + On)); r >= 0; r--)
                if (FloorAt(c0, c1, r, headroom)) { support.Y = TopOf(r); return true; }
            return false;
        }

        /// <summary>
        /// The highest floor within reach above or below y.
        /// </summary>
        internal bool FloorNear(float x, float y, float halfWidth, float headroom, float reach, out float floorY)
        {
            int c0, c1;
            Span(x, halfWidth, out c0, out c1);
            for (int r = Mathf.Min(Rows - 1, RowBelow(y + reach + On)); r >= 0 && TopOf(r) >= y - reach - On; r--)
                if (FloorAt(c0, c1, r, headroom)) { floorY = TopOf(r); return true; }
            floorY = y;
            return false;
        }

        /// <summary>
        /// The highest solid top under the footprint from `from` down to `to`.
        /// </summary>
        internal bool LandingBetween(float x, float halfWidth, float from, float to, out float top)
        {
            int c0, c1;
            Span(x, halfWidth, out c0, out c1);
            for (int r = Mathf.Min(Rows - 1, RowBelow(from)); r >= 0 && TopOf(r) >= to; r--)
                if (SolidRow(c0, c1, r)) { top = TopOf(r); return true; }
            top = to;
            return false;
        }

        internal bool BoxClear(float x, float y, float halfWidth, float height)
        {
            int c0, c1;
            Span(x, halfWidth, out c0, out c1);
            return ClearRows(c0, c1, Mathf.FloorToInt((y + Inset - Bottom) / Cell),
                Mathf.FloorToInt((y + height - Inset - Bottom) / Cell));
        }

        /// <summary>
        /// For feet on the cell top under them: the id of the solid nearest x, and whether both
        /// edge columns of the footprint are solid.
        /// </summary>
        internal void FloorUnder(float x, float halfWidth, float feet, out int floorId, out bool braced)
        {
            int c0, c1;
            Span(x, halfWidth, out c0, out c1);
            int row = RowBelow(feet + On);
            floorId = -1;
            float best = float.MaxValue;
            for (int c = c0; c <= c1; c++)
            {
                float d = Mathf.Abs((c + 0.5f) * Cell - x);
                if (Occupied(c, row) && d < best) { best = d; floorId = cells[row * Columns + c] - 1; }
            }
            braced = Occupied(c0, row) && Occupied(c1, row);
        }

        /// <summary>
        /// Moves a circle of the given radius from (x0, y0) to (x1, y1) and stops at the first
        /// contact with static solid. Samples every 0.05 and refines the contact by bisection.
        /// </summary>
        public bool Sweep(float x0, float y0, float x1, float y1, float radius, out Hit hit)
        {
            hit = new Hit { X = x1, Y = y1, Fraction = 1f };
            float dx = x1 - x0, dy = y1 - y0, length = Mathf.Sqrt(dx * dx + dy * dy);
            int samples = Mathf.Max(1, Mathf.CeilToInt(length / 0.05f));
            float hi = 0f, px, py;
            if (!Touches(x0, y0, radius, out px, out py))
            {
                int k = 1;
                while (k <= samples && !Touches(x0 + dx * k / samples, y0 + dy * k / samples, radius, out px, out py)) k++;
                if (k > samples) return false;
                float lo = (float)(k - 1) / samples;
                hi = (float)k / samples;
                for (int i = 0; i < 16; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Touches(x0 + dx * mid, y0 + dy * mid, radius, out px, out py)) hi = mid; else lo = mid;
                }
                Touches(x0 + dx * hi, y0 + dy * hi, radius, out px, out py);
            }
            hit.Fraction = hi;
            hit.X = x0 + dx * hi;
            hit.Y = y0 + dy * hi;
            // Out of the nearest solid point; from inside rock, back along the path.
            float nx = hit.X - px, ny = hit.Y - py, n = Mathf.Sqrt(nx * nx + ny * ny);
            if (n < 1e-6f) { nx = -dx; ny = -dy; n = length; }
            if (n < 1e-6f) { nx = 0f; ny = 1f; n = 1f; }
            hit.NormalX = nx / n;
            hit.NormalY = ny / n;
            return true;
        }

        // Whether the circle reaches a solid cell, and the nearest solid point when it does.
        private bool Touches(float x, float y, float radius, out float px, out float py)
        {
            px = x; py = y;
            bool found = false;
            float best = radius * radius;
            int c0 = Mathf.Max(0, Mathf.FloorToInt((x - radius) / Cell)), c1 = Mathf.Min(Columns - 1, Mathf.FloorToInt((x + radius) / Cell));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((y - radius - Bottom) / Cell)), r1 = Mathf.Min(Rows - 1, Mathf.FloorToInt((y + radius - Bottom) / Cell));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    if (cells[r * Columns + c] == 0) continue;
                    float qx = Mathf.Clamp(x, c * Cell, (c + 1) * Cell), qy = Mathf.Clamp(y, TopOf(r) - Cell, TopOf(r));
                    float d = (x - qx) * (x - qx) + (y - qy) * (y - qy);
                    if (d <= best) { found = true; best = d; px = qx; py = qy; }
                }
            return found;
        }

        /// <summary>
        /// Clears the cells whose centres lie within CarveRadius of the hit and returns how many.
        /// Solid left without a link to the bottom row starts falling.
        /// </summary>
        public int Carve(Hit hit)
        {
            int removed = 0;
            int c0 = Mathf.Max(0, Mathf.FloorToInt((hit.X - CarveRadius) / Cell)), c1 = Mathf.Min(Columns - 1, Mathf.FloorToInt((hit.X + CarveRadius) / Cell));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((hit.Y - CarveRadius - Bottom) / Cell)), r1 = Mathf.Min(Rows - 1, Mathf.FloorToInt((hit.Y + CarveRadius - Bottom) / Cell));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    float cx = (c + 0.5f) * Cell - hit.X, cy = TopOf(r) - 0.5f * Cell - hit.Y;
                    if (cells[r * Columns + c] == 0 || cx * cx + cy * cy > CarveRadius * CarveRadius) continue;
                    cells[r * Columns + c] = 0;
                    removed++;
                }
            if (removed > 0)
            {
                Detach();
                Version++;
            }
            return removed;
        }

        // Cells linked side by side or one above the other to the bottom row stay; every other
        // linked group, found in grid order, becomes a falling piece.
        private void Detach()
        {
            var seen = new bool[cells.Length];
            var queue = new Queue<int>();
            for (int c = 0; c < Columns; c++)
                if (cells[c] != 0) { seen[c] = true; queue.Enqueue(c); }
            Flood(queue, seen, null);
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] == 0 || seen[i]) continue;
                var group = new List<int>();
                seen[i] = true;
                queue.Enqueue(i);
                Flood(queue, seen, group);
                falling.Add(BreakOff(group));
            }
        }

        private void Flood(Queue<int> queue, bool[] seen, List<int> group)
        {
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), c = i % Columns, r = i / Columns;
                if (group != null) group.Add(i);
                if (c > 0) Link(i - 1, queue, seen);
                if (c < Columns - 1) Link(i + 1, queue, seen);
                if (r > 0) Link(i - Columns, queue, seen);
                if (r < Rows - 1) Link(i + Columns, queue, seen);
            }
        }

        private void Link(int i, Queue<int> queue, bool[] seen)
        {
            if (cells[i] == 0 || seen[i]) return;
            seen[i] = true;
            queue.Enqueue(i);
        }

        private Piece BreakOff(List<int> group)
        {
            var members = new HashSet<int>(group);
            var bottoms = new List<int>();
            var piece = new Piece { Cells = group.ToArray(), Ids = new int[group.Count], MinColumn = Columns, MinRow = Rows };
            for (int k = 0; k < group.Count; k++)
            {
                int i = group[k], c = i % Columns, r = i / Columns;
                piece.Ids[k] = cells[i];
                if (!members.Contains(i - Columns)) bottoms.Add(i);
                piece.MinColumn = Mathf.Min(piece.MinColumn, c); piece.MaxColumn = Mathf.Max(piece.MaxColumn, c);
                piece.MinRow = Mathf.Min(piece.MinRow, r); piece.MaxRow = Mathf.Max(piece.MaxRow, r);
            }
            foreach (int i in group) cells[i] = 0;
            piece.Bottoms = bottoms.ToArray();
            return piece;
        }

        /// <summary>
        /// One fixed step of the falling pieces, in the order they broke off: each accelerates at
        /// Gravity, crushes any living body whose box it enters, and lands on the first static
        /// solid (or the bottom row) under it, where its cells become static again.
        /// </summary>
        internal void StepFalling(float dt, MM2LayeredBody[] bodies, bool[] alive)
        {
            if (falling.Count == 0) return;
            Version++;
            for (int p = 0; p < falling.Count;)
            {
                Piece piece = falling[p];
                piece.Speed += Gravity * dt;
                piece.Offset += piece.Speed * dt;
                int drop = Clearance(piece);
                bool landed = piece.Offset >= drop * Cell;
                if (landed) piece.Offset = drop * Cell;
                CrushUnder(piece, bodies, alive);
                if (!landed) { p++; continue; }
                for (int k = 0; k < piece.Cells.Length; k++) cells[piece.Cells[k] - drop * Columns] = piece.Ids[k];
                falling.RemoveAt(p);
            }
        }

        // Whole cells the piece can drop before a bottom cell meets static solid or row 0.
        private int Clearance(Piece piece)
        {
            int drop = int.MaxValue;
            foreach (int i in piece.Bottoms)
            {
                int c = i % Columns, r = i / Columns, d = 0;
                while (r - d - 1 >= 0 && cells[(r - d - 1) * Columns + c] == 0) d++;
                drop = Mathf.Min(drop, d);
            }
            return drop;
        }

        private void CrushUnder(Piece piece, MM2LayeredBody[] bodies, bool[] alive)
        {
            float h = MM2LayeredBody.HalfWidth - Inset;
            for (int b = 0; b < bodies.Length; b++)
            {
                MM2LayeredBody body = bodies[b];
                if (body == null || !alive[b] || body.Crushed) continue;
                float left = body.X - h, right = body.X + h, low = body.Y + Inset, high = body.Y + MM2LayeredBody.Height - Inset;
                if (right <= piece.MinColumn * Cell || left >= (piece.MaxColumn + 1) * Cell ||
                    high <= TopOf(piece.MinRow) - Cell - piece.Offset || low >= TopOf(piece.MaxRow) - piece.Offset) continue;
                foreach (int i in piece.Cells)
                {
                    int c = i % Columns;
                    float y0 = TopOf(i / Columns) - Cell - piece.Offset;
                    if (right > c * Cell && left < (c + 1) * Cell && high > y0 && low < y0 + Cell) { body.Crush(false); break; }
                }
            }
        }

        /// <summary>
        /// Quads for the solid as drawn: static rows as runs, falling cells where they are now.
        /// </summary>
        internal void AppendQuads(List<Vector3> vertices, List<int> triangles)
        {
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns;)
                {
                    if (cells[r * Columns + c] == 0) { c++; continue; }
                    int start = c;
                    while (c < Columns && cells[r * Columns + c] != 0) c++;
                    Quad(vertices, triangles, start * Cell, c * Cell, TopOf(r) - Cell);
                }
            foreach (Piece piece in falling)
                foreach (int i in piece.Cells)
                    Quad(vertices, triangles, i % Columns * Cell, (i % Columns + 1) * Cell, TopOf(i / Columns) - Cell - piece.Offset);
        }

        private static void Quad(List<Vector3> vertices, List<int> triangles, float x0, float x1, float y0)
        {
            int n = vertices.Count;
            vertices.Add(new Vector3(x0, y0, 0f));
            vertices.Add(new Vector3(x0, y0 + Cell, 0f));
            vertices.Add(new Vector3(x1, y0 + Cell, 0f));
            vertices.Add(new Vector3(x1, y0, 0f));
            triangles.Add(n); triangles.Add(n + 1); triangles.Add(n + 2);
            triangles.Add(n); triangles.Add(n + 2); triangles.Add(n + 3);
        }
    }

    /// <summary>
    /// A carrier's body: a 1.8 x 2.2 box standing on its feet at (X, Y).
    /// </summary>
    public sealed class MM2LayeredBody
    {
        public const float HalfWidth = 0.9f, Height = 2.2f, MaxStep = 0.3f;
        private const float On = 0.001f;

        /// <summary>
        /// Starts standing on the spawn's floor.
        /// </summary>
        public MM2LayeredBody(MM2LayeredSpawn spawn)
        {
            X = spawn.X;
            Y = spawn.Y;
            Grounded = true;
            FloorId = -1;
        }

        public float X { get; set; }
        public float Y { get; set; }
        /// <summary>
        /// Vertical speed, negative while falling.
        /// </summary>
        public float Velocity { get; set; }
        public bool Grounded { get; private set; }
        /// <summary>
        /// Grounded with solid under both edges of the footprint.
        /// </summary>
        public bool Braced { get; private set; }
        /// <summary>
        /// The id of the solid piece under the feet; -1 while airborne or on another carrier.
        /// </summary>
        public int FloorId { get; private set; }
        public bool Invalid { get; private set; }
        public bool Crushed { get; private set; }

        internal void Crush(bool invalid)
        {
            Crushed = true;
            Invalid = Invalid || invalid;
            Grounded = Braced = false;
            FloorId = -1;
        }

        /// <summary>
        /// Walks by up to amount in steps of at most 0.05, following the floor up or down by at
        /// most MaxStep. Rock in the way or the world edge stops the walk; open air walks off the
        /// ledge and leaves the body ungrounded. Returns the signed distance walked.
        /// </summary>
        public float Move(MM2LayeredTerrain model, float amount)
        {
            float start = X, target = Mathf.Clamp(X + amount, HalfWidth, model.WorldWidth - HalfWidth);
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(target - start) / 0.05f));
            for (int i = 1; i <= steps; i++)
            {
                float x = start + (target - start) * i / steps, y;
                if (model.FloorNear(x, Y, HalfWidth, Height, MaxStep, out y))
                {
                    X = x;
                    Y = y;
                    Grounded = true;
                    continue;
                }
                if (model.BoxClear(x, Y, HalfWidth, Height))
                {
                    X = x;
                    Grounded = Braced = false;
                    FloorId = -1;
                }
                break;
            }
            return X - start;
        }

        /// <summary>
        /// One fixed step: a body that cannot be placed (not finite, or inside rock) is Invalid and
        /// Crushed; one on a floor or on a blocking carrier's head stays put; any other falls at
        /// Gravity and lands on the first of those it reaches.
        /// </summary>
        internal void Step(MM2LayeredTerrain model, MM2LayeredBody[] bodies, bool[] alive, int self, float dt, int teamSize)
        {
            if (Crushed) return;
            if (!float.IsFinite(X) || !float.IsFinite(Y) || !model.BoxClear(X, Y, HalfWidth, Height))
            {
                Crush(true);
                return;
            }
            float top;
            if (!Rest(model, bodies, alive, self, teamSize, Y, Y, out top))
            {
                Velocity -= MM2LayeredTerrain.Gravity * dt;
                float next = Y + Velocity * dt;
                if (!Rest(model, bodies, alive, self, teamSize, Y, next, out top))
                {
                    Y = next;
                    Grounded = Braced = false;
                    FloorId = -1;
                    return;
                }
            }
            Y = top;
            Velocity = 0f;
            Grounded = true;
            int floor;
            bool braced;
            model.FloorUnder(X, HalfWidth, Y, out floor, out braced);
            FloorId = floor;
            Braced = braced;
        }

        // The highest solid top or blocking head between from and to (each with the tolerance).
        private bool Rest(MM2LayeredTerrain model, MM2LayeredBody[] bodies, bool[] alive, int self, int teamSize,
            float from, float to, out float top)
        {
            bool found = model.LandingBetween(X, HalfWidth, from + On, to - On, out top);
            for (int j = 0; j < bodies.Length; j++)
            {
                MM2LayeredBody other = bodies[j];
                if (j == self || other == null || !alive[j] || other.Crushed ||
                    Mathf.Abs(other.X - X) >= 2f * HalfWidth - 0.02f ||
                    !MM2TeamInteraction.BlocksMovement(self, j, teamSize)) continue;
                float head = other.Y + Height;
                if (head <= from + On && head >= to - On && (!found || head > top)) { top = head; found = true; }
            }
            return found;
        }
    }

    public static class MM2LayeredWorld
    {
        /// <summary>
        /// One fixed step: falling terrain first, then each living body in unit order.
        /// </summary>
        public static void Step(MM2LayeredTerrain model, MM2LayeredBody[] bodies, bool[] alive, float dt, int teamSize)
        {
            model.StepFalling(dt, bodies, alive);
            for (int i = 0; i < bodies.Length; i++)
                if (alive[i] && bodies[i] != null) bodies[i].Step(model, bodies, alive, i, dt, teamSize);
        }
    }

    public struct MM2LayeredSpawn
    {
        public int UnitId;
        public int Side;
        public float X;
        public float Y;

        public MM2LayeredSpawn(int unitId, int side, float x, float y)
        {
            UnitId = unitId;
            Side = side;
            X = x;
            Y = y;
        }

        /// <summary>
        /// The nominal line-up in world units before any spacing: 8, 14 | 34, 40 for two a side,
        /// mirrored about 24.
        /// </summary>
        internal static float NominalX(int unit, int teamSize)
        {
            int slot = unit % teamSize;
            return unit < teamSize ? 8f + 6f * slot : 40f - 6f * (teamSize - 1 - slot);
        }

        /// <summary>
        /// The top floor a body fits on at x, or at the nearest x within 1.5 (quarter steps) that
        /// has one.
        /// </summary>
        internal static bool Fit(MM2LayeredTerrain model, float x, out float fx, out float fy)
        {
            float h = MM2LayeredBody.HalfWidth;
            for (int k = 0; k <= 12; k++)
            {
                fx = Mathf.Clamp(x + (k + 1) / 2 * (k % 2 == 1 ? 0.25f : -0.25f), h, model.WorldWidth - h);
                fy = float.NegativeInfinity;
                foreach (float floor in model.Floors(fx, h, MM2LayeredBody.Height)) fy = Mathf.Max(fy, floor);
                if (fy > float.NegativeInfinity) return true;
            }
            fx = x;
            fy = model.BottomY;
            return false;
        }

        /// <summary>
        /// One spawn per unit in team order, fitted on the top floor under each nominal x after map.
        /// </summary>
        internal static MM2LayeredSpawn[] OnFloors(MM2LayeredTerrain model, int teamSize, Func<float, float> map)
        {
            var spawns = new MM2LayeredSpawn[teamSize * 2];
            for (int u = 0; u < spawns.Length; u++)
            {
                float x, y;
                Fit(model, map(NominalX(u, teamSize)), out x, out y);
                spawns[u] = new MM2LayeredSpawn(u, u / teamSize, x, y);
            }
            return spawns;
        }
    }
}
