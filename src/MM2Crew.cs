using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// The two sides' crew picks (two different carriers each, in pick order; slot 0 leads),
    /// and the draws a crew match makes: the computer's pair and the arena cell.
    /// </summary>
    public sealed class MM2CrewSelection
    {
        readonly Func<CarrierKind, bool> available;
        readonly List<CarrierKind>[] sides = { new List<CarrierKind>(), new List<CarrierKind>() };

        public MM2CrewSelection(Func<CarrierKind, bool> available)
        {
            this.available = available;
        }

        public void Clear() { sides[0].Clear(); sides[1].Clear(); }
        public void Clear(int side) => sides[side].Clear();
        public bool Contains(int side, CarrierKind kind) => sides[side].Contains(kind);
        public bool Full(int side) => sides[side].Count >= 2;
        public int Count(int side) => sides[side].Count;
        public int SlotOf(int side, CarrierKind kind) => sides[side].IndexOf(kind);
        // A copy, so callers may keep it.
        public CarrierKind[] Crew(int side) => sides[side].ToArray();

        /// <summary>
        /// Adds the carrier to the side and returns "", or returns why it was refused.
        /// </summary>
        public string Pick(int side, CarrierKind kind)
        {
            if (!available(kind)) return kind + " is unavailable. Choose another carrier.";
            if (Contains(side, kind) || Full(side)) return "Each crew needs two different carriers.";
            sides[side].Add(kind);
            return "";
        }

        public void Assign(int side, CarrierKind[] crew)
        {
            sides[side].Clear();
            sides[side].AddRange(crew);
        }

        // The later pick moves up; a slot that holds nothing is ignored.
        public void Remove(int side, int slot)
        {
            if (slot >= 0 && slot < sides[side].Count) sides[side].RemoveAt(slot);
        }

        // Exactly two distinct, defined carrier kinds.
        public static bool ValidCrew(CarrierKind[] crew)
        {
            return crew != null && crew.Length == 2 && crew[0] != crew[1]
                && Enum.IsDefined(typeof(CarrierKind), crew[0]) && Enum.IsDefined(typeof(CarrierKind), crew[1]);
        }

        /// <summary>
        /// Two different available carriers drawn uniformly, or null when fewer than two are
        /// available.
        /// </summary>
        public static CarrierKind[] RandomPair(Random rng, Func<CarrierKind, bool> available)
        {
            List<CarrierKind> pool = new List<CarrierKind>();
            foreach (CarrierKind kind in MM2Roster.All)
                if (available(kind)) pool.Add(kind);
            if (pool.Count < 2) return null;
            int first = rng.Next(pool.Count), second = rng.Next(pool.Count - 1);
            // Skipping the first pick keeps the second uniform over the rest.
            if (second >= first) second++;
            return new[] { pool[first], pool[second] };
        }

        /// <summary>
        /// Every offered arena/terrain pair, in menu order. The arena id is not read; the menu
        /// passes null.
        /// </summary>
        public static List<KeyValuePair<string, MM2TerrainKind>> OfferedCells(string arenaId)
        {
            var cells = new List<KeyValuePair<string, MM2TerrainKind>>();
            foreach (string id in MM2ArenaCatalog.PublicIds)
                foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
                    if (MM2TerrainSelection.Offered(id, kind))
                        cells.Add(new KeyValuePair<string, MM2TerrainKind>(id, kind));
            return cells;
        }

        // Picks uniformly; false for an empty list.
        public static bool PickCell(Random rng, List<KeyValuePair<string, MM2TerrainKind>> cells,
                                    out string arena, out MM2TerrainKind terrain)
        {
            arena = "";
            terrain = MM2TerrainKind.Standard;
            if (cells.Count == 0) return false;
            KeyValuePair<string, MM2TerrainKind> picked = cells[rng.Next(cells.Count)];
            arena = picked.Key;
            terrain = picked.Value;
            return true;
        }
    }
}
