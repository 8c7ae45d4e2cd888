/*
 * Chooses and reports how close together the two teams are placed in an arena. The player's choice
 * is read lazily from PlayerPrefs and saved whenever it changes. At each arena load,
 * BeginArenaLoad turns it into the applied option: it forces Closer20 online, and it falls back to
 * Closer20 when a lossless option's registered cell bank lacks the cell. SubstituteForSelected
 * runs before that load and can swap in a sibling or bank cell that fits, leaving a pending reason
 * and chip that the next BeginArenaLoad consumes and clears. The scale, spawn and note queries
 * pass through Effective, so a cell an option cannot serve is answered as Closer20.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The integer values matter: they are what PlayerPrefs stores, and they form the prefix of the
    /// Excluded keys.
    /// </summary>
    public enum MM2SpacingOption { Original = 0, Closer15 = 1, Closer20 = 2, Closer25 = 3, Uniform30 = 4, Platform30 = 5, Platform40 = 6 }

    public static class MM2Spacing
    {
        public const string PreferenceKey = "mm2.spacing57.v1";
        public const MM2SpacingOption Default = MM2SpacingOption.Platform30;   // player's save overrides
        /// <summary>
        /// Holds four entries, Closer20 and the three lossless options; Original, Closer15 and
        /// Closer25 are not in it.
        /// </summary>
        public static readonly MM2SpacingOption[] Options = {
            MM2SpacingOption.Closer20, MM2SpacingOption.Uniform30,
            MM2SpacingOption.Platform30, MM2SpacingOption.Platform40 };
        /// <summary>
        /// Online loads always request this option, whatever Selected holds, and accept it without
        /// a fit check.
        /// </summary>
        public const MM2SpacingOption NetworkGeometry = MM2SpacingOption.Closer20;
        /// <summary>
        /// Cache behind Selected; loaded stays false until the first read or write, so PlayerPrefs
        /// is read at most once per run.
        /// </summary>
        static bool loaded;
        static MM2SpacingOption selected;
        /// <summary>
        /// Messages left by SubstituteForSelected; the next BeginArenaLoad copies them into
        /// AppliedReason and AppliedChip, then empties them.
        /// </summary>
        static string pendingReason = "", pendingChip = "";

        /// <summary>
        /// These three options are the ones keyed in BankTable, so Fits treats them by bank
        /// membership rather than fitting them everywhere.
        /// </summary>
        public static bool IsLossless(MM2SpacingOption o)
        {
            return o == MM2SpacingOption.Uniform30 || o == MM2SpacingOption.Platform30
                || o == MM2SpacingOption.Platform40;
        }

        /// <summary>
        /// The default arm covers Closer25 and also any integer outside the enum.
        /// </summary>
        public static string Short(MM2SpacingOption o)
        {
            switch (o)
            {
            case MM2SpacingOption.Uniform30: return "Uniform 30%";
            case MM2SpacingOption.Platform30: return "Platform 30%";
            case MM2SpacingOption.Platform40: return "Platform 40%";
            case MM2SpacingOption.Original: return "ORIG";
            case MM2SpacingOption.Closer15: return "15%";
            case MM2SpacingOption.Closer20: return "20%";
            default: return "25%";
            }
        }
        /// <summary>
        /// Closer15, Closer20 and Closer25 reach the default, giving for example "20% closer".
        /// </summary>
        public static string Label(MM2SpacingOption o)
        {
            switch (o)
            {
            case MM2SpacingOption.Uniform30: return "Uniform shrink 30%";
            case MM2SpacingOption.Platform30: return "Platform move 30%";
            case MM2SpacingOption.Platform40: return "Platform move 40%";
            case MM2SpacingOption.Original: return "Original spacing";
            default: return Short(o) + " closer";
            }
        }
        /// <summary>
        /// Only the lossless options have a description; every other option yields an empty string.
        /// </summary>
        public static string Meaning(MM2SpacingOption o)
        {
            switch (o)
            {
            case MM2SpacingOption.Uniform30:
                return "The whole arena at 0.70 of Original: cover smaller, carriers unchanged.";
            case MM2SpacingOption.Platform30:
                return "Teams 30% closer: the empty middle is removed (a central ridge gets skinnier, full height)."
                    + " Cover and carriers full size.";
            case MM2SpacingOption.Platform40:
                return "Teams 40% closer: the empty middle is removed (a central ridge gets skinnier, full height)."
                    + " Cover and carriers full size.";
            default: return "";
            }
        }

        // The chosen cut's fraction of each extent.
        public static float CutFraction(MM2SpacingOption o)
        {
            switch (o)
            {
            case MM2SpacingOption.Platform30: return 0.30f;
            case MM2SpacingOption.Platform40: return 0.40f;
            default: return 0f;
            }
        }

        /// <summary>
        /// Platform options return 1.00 because they cut the middle out instead of scaling.
        /// ScaleFor and AppliedPercent read Closer20's real value per cell from MM2ArenaSuiteData
        /// rather than this 0.80.
        /// </summary>
        public static float Scale(MM2SpacingOption o)
        {
            switch (o)
            {
            case MM2SpacingOption.Original: case MM2SpacingOption.Platform30:
            case MM2SpacingOption.Platform40: return 1.00f;
            case MM2SpacingOption.Closer15: return 0.85f;
            case MM2SpacingOption.Closer20: return 0.80f;
            case MM2SpacingOption.Uniform30: return 0.70f;
            default: return 0.75f;
            }
        }

        // Player selection (lazy-loaded; never reads launch flags).
        public static MM2SpacingOption Selected
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    // A missing key gives Platform30. A stored value that is not a defined
                    // lossless option also becomes Platform30, so non-lossless choices do not
                    // survive a reload.
                    int v = PlayerPrefs.GetInt(PreferenceKey, (int)MM2SpacingOption.Platform30);
                    selected = Enum.IsDefined(typeof(MM2SpacingOption), v) && IsLossless((MM2SpacingOption)v)
                        ? (MM2SpacingOption)v : MM2SpacingOption.Platform30;
                }
                return selected;
            }
            set
            {
                // Undefined integers cast to the enum are ignored; any defined option, lossless or
                // not, is cached and written to PlayerPrefs at once.
                if (!Enum.IsDefined(typeof(MM2SpacingOption), value)) return;
                selected = value; loaded = true;
                PlayerPrefs.SetInt(PreferenceKey, (int)value);
                PlayerPrefs.Save();
            }
        }

        // The current applied result, set per arena load from Selected, the
        // fit and online forcing; online always plays Closer20.
        public static MM2SpacingOption Active { get; private set; }
        public static MM2SpacingOption Requested { get; private set; }
        public static string AppliedCell { get; private set; } = "";
        public static string AppliedReason { get; private set; } = "";
        public static string AppliedChip { get; private set; } = "";
        public static bool OnlineForced { get; private set; }

        /// <summary>
        /// Single-level snapshot taken by BeginArenaLoad; a second BeginArenaLoad overwrites it, so
        /// RevertArenaLoad can undo only the latest load.
        /// </summary>
        static MM2SpacingOption prevActive, prevRequested;
        static string prevCell, prevReason, prevChip;
        static bool prevOnline;
        /// <summary>
        /// Restores the applied fields from that snapshot; the pending messages that load consumed
        /// are not brought back.
        /// </summary>
        public static void RevertArenaLoad()
        {
            Active = prevActive; Requested = prevRequested; AppliedCell = prevCell;
            AppliedReason = prevReason; AppliedChip = prevChip; OnlineForced = prevOnline;
        }

        /// <summary>
        /// Snapshots the current state first, then sets the requested and active options along with
        /// the chip texts for this cell.
        /// </summary>
        public static void BeginArenaLoad(bool network, string cellId)
        {
            prevActive = Active; prevRequested = Requested; prevCell = AppliedCell;
            prevReason = AppliedReason; prevChip = AppliedChip; prevOnline = OnlineForced;
            OnlineForced = network;
            AppliedCell = cellId ?? "";
            Requested = network ? NetworkGeometry : Selected;
            // Pending messages are copied before the fit check, so the fallback below overwrites
            // them when the requested option fails.
            AppliedReason = pendingReason; AppliedChip = pendingChip; pendingReason = pendingChip = "";
            // Offline, Fits decides. For example, Platform40 on a cell absent from Platform40Cells
            // drops to the fallback and shows the chip "Playing 20% · Platform 40% not in this
            // arena".
            if (network || Fits(cellId, Requested)) { Active = Requested; return; }
            // No safe fit — serve the unchanged 20% layout, say so.
            Active = MM2SpacingOption.Closer20;
            AppliedReason = Label(Requested) + " has no layout in this arena, so the standard 20% layout is playing.";
            AppliedChip = "Playing 20% · " + Short(Requested) + " not in this arena";
        }

        /// <summary>
        /// When the selected lossless option (Uniform 30 / Platform 30 / Platform 40)
        /// has no layout in the requested cell, a sibling cell that does fit is
        /// played instead, and the reason is recorded for the next arena load.
        /// </summary>
        public static bool SubstituteForSelected(string cellId, out string newCell)
        {
            // newCell stays equal to cellId whenever false is returned.
            newCell = cellId;
            MM2SpacingOption pref = Selected;
            // There is nothing to substitute for a null cell, a non-lossless preference, or a cell
            // that already fits.
            if (cellId == null || !IsLossless(pref) || Fits(cellId, pref)) return false;
            string sub = FindSubstitute(cellId, pref);
            if (sub == null) return false;
            newCell = sub;
            // These take effect only at the next BeginArenaLoad, which copies and clears them.
            pendingReason = Label(pref) + " has no layout in " + CellLabel(cellId)
                + ", so " + CellLabel(sub) + " is playing.";
            pendingChip = Short(pref) + " · " + CellLabel(sub)
                + " (not in " + TerrainLabel(cellId) + ")";
            return true;
        }

        // Same world first, then the registered bank, in listing order.
        static readonly string[] SameWorldOrder = { "CLASS", "ALQ", "CNDM", "CNP" };
        /// <summary>
        /// Builds candidates from the split world plus "--" plus each suffix, skipping the cell
        /// itself and any candidate that does not fit or is not offered. Bank entries only need to
        /// be offered, since for lossless options bank membership is the fit. Returns null for an
        /// unsplittable cell or when nothing qualifies; a non-lossless option has an empty bank.
        /// </summary>
        public static string FindSubstitute(string cellId, MM2SpacingOption o)
        {
            string world, rest; MM2TerrainKind kind;
            if (cellId == null || !MM2ArenaSuiteProof.TrySplit(cellId, out world, out rest, out kind))
                return null;
            foreach (string r in SameWorldOrder)
            {
                string id = world + "--" + r;
                if (id != cellId && Fits(id, o) && Offered(id)) return id;
            }
            string[] bank = Bank(o);
            for (int i = 0; i < bank.Length; i++)
                if (Offered(bank[i])) return bank[i];
            return null;
        }

        /// <summary>
        /// A cell counts as offered only if it splits and MM2TerrainSelection offers both its world
        /// and its terrain kind.
        /// </summary>
        static bool Offered(string cell)
        {
            string world, rest; MM2TerrainKind kind;
            return MM2ArenaSuiteProof.TrySplit(cell, out world, out rest, out kind)
                && MM2TerrainSelection.Offered(world, kind);
        }

        public static string CellLabel(string cell)
        {
            string world, rest; MM2TerrainKind kind;
            // Falls back to the raw cell id when it cannot be split.
            if (!MM2ArenaSuiteProof.TrySplit(cell, out world, out rest, out kind)) return cell;
            return MM2ArenaCatalog.Label(world) + " · " + MM2TerrainSelection.Label(kind);
        }

        // What is actually playing, in the chip's voice.
        public static string PlayedArenaShort()
        {
            string world, rest; MM2TerrainKind kind;
            // An AppliedCell that cannot be split is returned as it is.
            if (!MM2ArenaSuiteProof.TrySplit(AppliedCell, out world, out rest, out kind)) return AppliedCell;
            string l = MM2ArenaCatalog.Label(world);
            // Keeps only the text after the first " / " in the catalog label, so "A / B" becomes
            // "B · " plus the terrain label; a label without the separator is used whole.
            int cut = l.IndexOf(" / ", StringComparison.Ordinal);
            return (cut >= 0 ? l.Substring(cut + 3) : l) + " · " + MM2TerrainSelection.Label(kind);
        }

        /// <summary>
        /// Returns only the terrain kind's label, used in the chip's "not in" note; the raw cell is
        /// returned when it cannot be split.
        /// </summary>
        static string TerrainLabel(string cell)
        {
            string world, rest; MM2TerrainKind kind;
            if (!MM2ArenaSuiteProof.TrySplit(cell, out world, out rest, out kind)) return cell;
            return MM2TerrainSelection.Label(kind);
        }
        public static bool AutomationLock { get; set; }          // gates the picker rows
        /// <summary>
        /// Refuses the change and returns false while AutomationLock is set; otherwise writes
        /// through the persisting Selected setter.
        /// </summary>
        public static bool TrySelectFromUi(MM2SpacingOption o)
        {
            if (AutomationLock) return false;
            Selected = o;
            return true;
        }
        /// <summary>
        /// Sets Active directly, with no snapshot and no fit check.
        /// </summary>
        public static void SetActiveForTest(MM2SpacingOption o) { Active = o; }

        // ---- Fit answers ---------------------------------------------------
        public static readonly string[] Rejected25 = new string[0];
        public static readonly MM2ArenaSuiteData.SpawnFitTable Fits15;
        public static readonly MM2ArenaSuiteData.SpawnFitTable Fits25;
        public static readonly MM2ArenaSuiteData.SpawnFitTable Fits30;

        public static bool Fits(string cellId, MM2SpacingOption o)
        {
            // With a null cell, lossless options never fit while Closer25 does.
            if (IsLossless(o)) return cellId != null && InBank(o, cellId);   // lossless bank
            if (o == MM2SpacingOption.Closer25) return cellId == null || Array.IndexOf(Rejected25, cellId) < 0;
            return true;                                // Original/15/20 are universal
        }

        // The applied percent for HUD/console, derived from the actual
        // per-cell scale.
        public static string AppliedPercent(string cellId, MM2SpacingOption o)
        {
            if (IsLossless(o)) return Short(o);
            if (o == MM2SpacingOption.Original) return "Original";
            float s = o == MM2SpacingOption.Closer20
                ? MM2ArenaSuiteData.CurrentScaleFor(cellId) : Scale(o);
            // Rounds to one decimal. A scale of 0.8 gives 200/10 = 20.0, printed "20%"; 0.775
            // gives 225/10 = 22.5, printed "22.5%". Closer25's 0.75 prints "25%".
            float pct = Mathf.Round((1f - s) * 1000f) / 10f;
            return (Mathf.Abs(pct - Mathf.Round(pct)) < 0.05f
                ? Mathf.RoundToInt(pct).ToString() : pct.ToString("0.0")) + "%";
        }

        public static MM2SpacingOption Effective(string cellId, MM2SpacingOption o)
        {
            // Any option that does not fit degrades to Closer20, which fits every cell.
            return Fits(cellId, o) ? o : MM2SpacingOption.Closer20;
        }

        public static float ScaleFor(string cellId, MM2SpacingOption o)
        {
            // For example, Platform30 on a banked cell gives 1.00, but off the bank it becomes
            // Closer20 and returns that cell's own scale.
            o = Effective(cellId, o);
            return o == MM2SpacingOption.Closer20 ? MM2ArenaSuiteData.CurrentScaleFor(cellId) : Scale(o);
        }

        // For the world: which lossless terrain shapes a geometry changes.
        // 0 on every uniform option (their terrain is scaled, not cut).
        public static float CutFractionFor(string cellId, MM2SpacingOption o)
        {
            // Zero unless the option is lossless and the cell is in its bank; Uniform30 still gets
            // 0 from CutFraction.
            if (cellId == null || !IsLossless(o) || !Fits(cellId, o)) return 0f;
            return CutFraction(o);
        }

        public static string Note(string cellId, MM2SpacingOption o)
        {
            if (IsLossless(o))
            {
                // Appends the Excluded reason in parentheses when one is registered for this
                // option and cell.
                if (!Fits(cellId, o))
                    return Label(o) + " has no layout in this arena"
                        + (ExclusionReason(o, cellId) is string r && r.Length > 0 ? " (" + r + ")." : ".");
                return "";
            }
            // A failing fit here can only be Closer25, since Original, Closer15 and Closer20
            // always fit.
            if (!Fits(cellId, o)) return "No safe fit: at 25% this arena's cover would overlap a carrier.";
            // Say the distance when the closer option actually recessed this cell.
            if (Effective(cellId, o) == MM2SpacingOption.Closer20)
            {
                // Only Closer20 gets here, because after the fit check Effective returns the
                // option itself. A per-cell scale of 0.77 reads "23% closer", while a scale of
                // exactly 0.8 returns nothing.
                float s = MM2ArenaSuiteData.CurrentScaleFor(cellId);
                if (Mathf.Abs(s - 0.8f) > 0.0001f)
                    return "This arena is " + (Mathf.RoundToInt((1f - s) * 1000f) / 10f) + "% closer so its cover stays clear.";
            }
            return "";
        }

        /// <summary>
        /// The exact fitted spawn for one geometry.
        /// </summary>
        public static bool TryFit(string cellId, MM2SpacingOption o, int side, int slot,
                                  out float x, out float y)
        {
            x = y = 0f;
            // Degrades first, so an option that does not fit reads Closer20's compact table.
            o = Effective(cellId, o);
            MM2ArenaSuiteData.SpawnFitTable table =
                o == MM2SpacingOption.Uniform30 ? Fits30
                : o == MM2SpacingOption.Closer25 ? Fits25
                : o == MM2SpacingOption.Closer15 ? Fits15
                : o == MM2SpacingOption.Closer20 ? MM2ArenaSuiteData.CompactSpawnFits
                : null;
            MM2ArenaSuiteData.Spawn s;
            // Platform30, Platform40 and Original map to no table, so they return false with x and
            // y at 0, as does a cell, side or slot the table lacks.
            if (table == null || !table.TryGet(cellId, side, slot, out s)) return false;
            x = s.x; y = s.y;
            return true;
        }

        // ---- The registered geometry bank ----------------------------------
        // A registered option is exactly one of these arrays; anything else
        // it asks about plays Closer 20%.
        static readonly Dictionary<MM2SpacingOption, string[]> BankTable =
            new Dictionary<MM2SpacingOption, string[]>
            {
                { MM2SpacingOption.Uniform30, MM2ScaleBank.Uniform30Cells },
                { MM2SpacingOption.Platform30, MM2ScaleBank.Platform30Cells },
                { MM2SpacingOption.Platform40, MM2ScaleBank.Platform40Cells },
            };
        // Cells a geometry deliberately leaves out, by option:cell -> reason.
        static readonly Dictionary<string, string> Excluded =
            new Dictionary<string, string>
        {
            { "2:AMtr", "its centre crossing passes over the unchanged corridor mid-terrain, and the source itself tests this spawn cell against the map's own traversal boards — an out-of-board value, not a shortage" },
            { "2:CASp", "same out-of-board centre crossing as Trench at the 20% fit" },
            { "3:AMtr", "same out-of-board centre crossing as Trench at the 25% fit" },
        };

        static bool InBank(MM2SpacingOption o, string cell)
        {
            string[] b;
            // False for options that have no registered bank.
            return BankTable.TryGetValue(o, out b) && Array.IndexOf(b, cell) >= 0;
        }

        public static string[] Bank(MM2SpacingOption o)
        {
            string[] b;
            // Unregistered options get a fresh empty array, so callers can loop over the result
            // without a null check.
            return BankTable.TryGetValue(o, out b) ? b : new string[0];
        }

        public static string ExclusionReason(MM2SpacingOption o, string cell)
        {
            string r;
            // The key is the option's integer, a colon and the cell; for example, Closer20 (2)
            // with "AMtr" looks up "2:AMtr". A missing key gives an empty string.
            return Excluded.TryGetValue(((int)o) + ":" + cell, out r) ? r : "";
        }
    }
}
