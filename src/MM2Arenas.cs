using System;
using UnityEngine;
using TK = Moonmail2.MM2TerrainKind;

namespace Moonmail2
{
    // Keys 1–5 pick these in order. The values are saved and sent online, so they stay fixed.
    public enum MM2TerrainKind { Standard = 0, TwinBulwarks = 1, Ridge = 2, Ledges = 3, Boulder = 4 }
    public enum MM2LayoutKind { Default = 0, TwinBulwarks = 1, Ridge = 2 }
    public enum MM2LayeredPreset { None = 0, Ledges = 1 }

    public static class MM2Layout
    {
        /// <summary>
        /// A layout is named after the terrain it builds on its own.
        /// </summary>
        public static string Label(MM2LayoutKind kind)
        {
            return MM2TerrainSelection.Label(MM2TerrainSelection.From(kind, MM2LayeredPreset.None, false));
        }
    }

    public static class MM2ArenaCatalog
    {
        public sealed class Bundle
        {
            public readonly string Id;
            public readonly string Label;
            // Surface heights at evenly spaced x over 0..48, the first at x = 0 and the last at 48.
            public readonly float[] Ground;
            public readonly Color Dark, Light, Dust;

            internal Bundle(string id, string label, float[] ground, Color dark, Color light, Color dust)
            {
                Id = id; Label = label; Ground = ground; Dark = dark; Light = light; Dust = dust;
            }
        }

        // The six approved worlds in menu order. Heights run every 4 units from x = 0 to 48; the
        // spawn areas (x 8..16 and 32..40) stay nearly level and the middle rises gently.
        static readonly Bundle[] Table =
        {
            new Bundle("classic", "Classic Plain",
                new[] { 4.0f, 3.6f, 3.2f, 3.2f, 3.4f, 3.9f, 4.4f, 3.9f, 3.4f, 3.2f, 3.2f, 3.6f, 4.0f },
                new Color(0.28f, 0.27f, 0.26f), new Color(0.62f, 0.60f, 0.57f), new Color(0.74f, 0.72f, 0.68f)),
            new Bundle("tranquility", "Sea of Tranquility",
                new[] { 3.0f, 2.6f, 2.4f, 2.4f, 2.5f, 2.7f, 2.8f, 2.7f, 2.5f, 2.4f, 2.4f, 2.6f, 3.0f },
                new Color(0.22f, 0.23f, 0.25f), new Color(0.52f, 0.53f, 0.55f), new Color(0.66f, 0.66f, 0.67f)),
            new Bundle("tycho", "Tycho Rim",
                new[] { 6.6f, 5.8f, 5.0f, 5.0f, 5.2f, 5.9f, 6.5f, 6.0f, 5.3f, 5.1f, 5.0f, 5.7f, 6.8f },
                new Color(0.33f, 0.29f, 0.25f), new Color(0.70f, 0.64f, 0.56f), new Color(0.80f, 0.75f, 0.68f)),
            new Bundle("copernicus", "Copernicus Terraces",
                new[] { 5.6f, 4.6f, 4.0f, 4.0f, 4.3f, 5.0f, 5.6f, 5.0f, 4.4f, 4.1f, 4.1f, 4.8f, 5.8f },
                new Color(0.36f, 0.31f, 0.26f), new Color(0.66f, 0.58f, 0.49f), new Color(0.78f, 0.71f, 0.62f)),
            new Bundle("aristarchus", "Aristarchus Plateau",
                new[] { 7.6f, 7.2f, 6.8f, 6.8f, 6.9f, 7.2f, 7.5f, 7.3f, 7.0f, 6.8f, 6.8f, 7.1f, 7.8f },
                new Color(0.40f, 0.37f, 0.33f), new Color(0.78f, 0.75f, 0.70f), new Color(0.88f, 0.85f, 0.80f)),
            new Bundle("farside", "Far Side Basin",
                new[] { 4.2f, 3.2f, 2.6f, 2.5f, 2.4f, 2.2f, 2.0f, 2.2f, 2.4f, 2.5f, 2.6f, 3.2f, 4.2f },
                new Color(0.25f, 0.22f, 0.20f), new Color(0.55f, 0.49f, 0.44f), new Color(0.68f, 0.63f, 0.58f)),
        };

        public static readonly string[] PublicIds = Array.ConvertAll(Table, b => b.Id);

        public static bool Public(string id) => Array.IndexOf(PublicIds, id) >= 0;

        /// <summary>
        /// The ground and theme come from the table above. An unknown id fails with a full
        /// sentence, which callers put between sentences of their own.
        /// </summary>
        public static bool TryLoad(string id, out Bundle bundle, out string message)
        {
            int i = Array.IndexOf(PublicIds, id);
            bundle = i >= 0 ? Table[i] : null;
            message = i >= 0 ? "" : "That arena is not installed.";
            return i >= 0;
        }

        // An unknown id is shown as it is.
        public static string Label(string id)
        {
            int i = Array.IndexOf(PublicIds, id);
            return i >= 0 ? Table[i].Label : id ?? "";
        }
    }

    public static class MM2TerrainSelection
    {
        public static readonly MM2TerrainKind[] PublicKinds =
            { TK.Standard, TK.TwinBulwarks, TK.Ridge, TK.Ledges, TK.Boulder };

        // Offered kinds per arena, in PublicIds order: 23 pairs in all.
        static readonly MM2TerrainKind[][] OfferedKinds =
        {
            new[] { TK.Standard, TK.TwinBulwarks, TK.Ridge },
            new[] { TK.Standard, TK.TwinBulwarks, TK.Ridge, TK.Ledges },
            new[] { TK.Standard, TK.Ridge, TK.Boulder },
            new[] { TK.Standard, TK.TwinBulwarks, TK.Ridge, TK.Ledges },
            new[] { TK.Standard, TK.TwinBulwarks, TK.Ridge, TK.Ledges, TK.Boulder },
            new[] { TK.Standard, TK.TwinBulwarks, TK.Ridge, TK.Boulder },
        };
        public static bool Public(MM2TerrainKind kind) => Array.IndexOf(PublicKinds, kind) >= 0;

        public static bool Offered(string arenaId, MM2TerrainKind kind)
        {
            int a = Array.IndexOf(MM2ArenaCatalog.PublicIds, arenaId);
            return a >= 0 && Array.IndexOf(OfferedKinds[a], kind) >= 0;
        }

        // The one kind retired from an arena's roster: Twin Bulwarks on Tycho Rim.
        public static bool RosterRetired(string arenaId, MM2TerrainKind kind) => arenaId == "tycho" && kind == TK.TwinBulwarks;

        // Offered and loadable, so both online seats can build the same match.
        public static bool Supported(string arenaId, MM2TerrainKind kind)
        {
            MM2ArenaCatalog.Bundle bundle; string message;
            return Offered(arenaId, kind) && MM2ArenaCatalog.TryLoad(arenaId, out bundle, out message);
        }

        // Standard when the arena offers nothing; callers check the answer with Offered.
        public static MM2TerrainKind FirstOffered(string arenaId)
        {
            foreach (MM2TerrainKind kind in PublicKinds)
                if (Offered(arenaId, kind)) return kind;
            return TK.Standard;
        }

        public static bool SuiteAvailable(string arenaId, MM2TerrainKind kind) => CellId(arenaId, kind) != null;

        /// <summary>
        /// The suite cell of this pair, or null where the pair has no suite. Never throws.
        /// </summary>
        public static string CellId(string arenaId, MM2TerrainKind kind)
        {
            string suffix = MM2ArenaSuiteProof.Suffix(kind);
            string id = arenaId + "--" + suffix;
            return suffix != null && Array.IndexOf(MM2ArenaSuiteProof.Cells, id) >= 0 ? id : null;
        }

        // A sentence ending in a full stop; callers add their own advice after it.
        public static string Unavailable(string arenaId, MM2TerrainKind kind)
        {
            if (!MM2ArenaCatalog.Public(arenaId)) return "That arena is not one of the approved worlds.";
            return Label(kind) + (RosterRetired(arenaId, kind) ? " has been retired from " : " is not installed in ")
                + MM2ArenaCatalog.Label(arenaId) + ".";
        }

        public static string Label(MM2TerrainKind kind)
        {
            return kind == TK.TwinBulwarks ? "Twin Bulwarks" : kind.ToString();
        }

        public static string Description(MM2TerrainKind kind)
        {
            switch (kind)
            {
            case TK.TwinBulwarks: return "A rock bulwark shields each crew";
            case TK.Ridge: return "A tall central ridge to lob over";
            case TK.Ledges: return "Stacked rock ledges that break away";
            case TK.Boulder: return "One great boulder between the crews";
            default: return "Open rolling ground between the crews";
            }
        }

        // What builds the ground when the pair has no suite.
        public static string ArtLabel(string arenaId, MM2TerrainKind kind)
        {
            return SuiteAvailable(arenaId, kind) ? "layered suite" : "original heightfield";
        }

        public static MM2LayoutKind LayoutFor(MM2TerrainKind kind)
        {
            return kind == TK.TwinBulwarks ? MM2LayoutKind.TwinBulwarks
                : kind == TK.Ridge ? MM2LayoutKind.Ridge : MM2LayoutKind.Default;
        }

        public static MM2LayeredPreset LayeredFor(MM2TerrainKind kind)
        {
            return kind == TK.Ledges ? MM2LayeredPreset.Ledges : MM2LayeredPreset.None;
        }

        /// <summary>
        /// The kind whose layout, layered preset and boulder are exactly these. Throws when no
        /// kind has them.
        /// </summary>
        public static MM2TerrainKind From(MM2LayoutKind layout, MM2LayeredPreset preset, bool boulder)
        {
            foreach (MM2TerrainKind kind in PublicKinds)
                if (LayoutFor(kind) == layout && LayeredFor(kind) == preset && (kind == TK.Boulder) == boulder)
                    return kind;
            throw new ArgumentException("No terrain has layout " + layout + ", layered preset " + preset
                + (boulder ? " and a boulder." : " and no boulder."));
        }
    }

    public static class MM2ArenaSuiteProof
    {
        // Suite suffixes and the terrain each builds. Twin Bulwarks has no suite.
        static readonly string[] Suffixes = { "CLASS", "ALQ", "CNDM", "CNP" };
        static readonly MM2TerrainKind[] SuffixKinds = { TK.Standard, TK.Ridge, TK.Ledges, TK.Boulder };

        // The ten suite cells, in listing order.
        internal static readonly string[] Cells =
        {
            "tranquility--CLASS", "tranquility--ALQ", "tycho--CLASS", "tycho--ALQ",
            "copernicus--CLASS", "copernicus--ALQ", "copernicus--CNDM",
            "aristarchus--CLASS", "farside--CLASS", "farside--CNP",
        };

        internal static string Suffix(MM2TerrainKind kind)
        {
            int i = Array.IndexOf(SuffixKinds, kind);
            return i >= 0 ? Suffixes[i] : null;
        }

        /// <summary>
        /// Splits "world--SUFFIX" into the world, the suffix and the terrain the suffix builds.
        /// Returns false for null, a string without "--" or an unknown suffix. The world is not
        /// checked: callers ask Offered.
        /// </summary>
        public static bool TrySplit(string cellId, out string world, out string rest, out MM2TerrainKind kind)
        {
            world = rest = ""; kind = TK.Standard;
            int cut = cellId == null ? -1 : cellId.IndexOf("--", StringComparison.Ordinal);
            int i = cut < 0 ? -1 : Array.IndexOf(Suffixes, cellId.Substring(cut + 2));
            if (i < 0) return false;
            world = cellId.Substring(0, cut); rest = Suffixes[i]; kind = SuffixKinds[i];
            return true;
        }
    }

    // The registered geometry bank: the cells where each lossless spacing has a layout, in
    // listing order (the order a substitute is chosen in).
    public static class MM2ScaleBank
    {
        public static readonly string[] Uniform30Cells =
        {
            "tranquility--CLASS", "tranquility--ALQ", "tycho--CLASS", "tycho--ALQ",
            "copernicus--CLASS", "copernicus--ALQ", "aristarchus--CLASS", "farside--CLASS",
        };
        public static readonly string[] Platform30Cells = (string[])MM2ArenaSuiteProof.Cells.Clone();
        public static readonly string[] Platform40Cells =
            { "tranquility--CLASS", "tycho--CLASS", "copernicus--CLASS", "aristarchus--CLASS", "farside--CLASS" };
    }
}
