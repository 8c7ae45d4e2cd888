/*
 * Runs a two-sided, turn-based artillery duel in which carriers walk, aim and launch a parcel
 * across either a layered block terrain (LayeredModel) or a plain height function (heightAt).
 * Initialize must run first. It wires the scene, HUD and drag input, then StartDuel builds the
 * teams, spawns the carriers and enters the State machine: Ready, then Flight, then Settling, then
 * either Ready again or Finished. Update feeds clamped frame time into AdvanceSimulation, which
 * steps the shot and the falling bodies on a fixed Step. Per-unit arrays (hp, angles, powers,
 * dragSpeeds, kinds, carriers) are shared by input, physics and networking, and ActionVersion
 * changes whenever visible state changes. In an online match, NetworkAdvance drives the same
 * simulation in lockstep: it replays the other seat's aim, move and fire commands, and it
 * cross-checks positions, health, wind, the winner and a terrain hash after each turn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    [DisallowMultipleComponent]
    public sealed class MM2Duel : MonoBehaviour
    {
        /// <summary>
        /// One simulated body per unit, indexed like carriers. It stays null on the height-function
        /// path, and several methods test this to choose between the two terrain models.
        /// </summary>
        private MM2LayeredBody[] layeredBodies;
        /// <summary>
        /// Leftover time for StepLayeredSupport's fixed steps. It is zeroed whenever a new settle
        /// phase begins, so earlier time never spills into the next one.
        /// </summary>
        private float layeredAccumulator;
        /// <summary>
        /// When set, the end of settling hands control back to the same carrier (see
        /// FinishSupportTurn) instead of completing the turn. Walking off a floor, the diagnostic
        /// cut and UpdateSupport set it. A resolved impact clears it.
        /// </summary>
        private bool settlingAfterWalk;
        /// <summary>
        /// A non-null session marks an online match. The online-only paths below check it first.
        /// </summary>
        private MM2OnlineSession network;
        /// <summary>
        /// True while remote commands are re-run through MoveActive and Fire. It lets CanAct pass,
        /// and it stops NetworkRecordMove and NetworkFired from sending the replayed action back.
        /// </summary>
        private bool networkReplay;
        /// <summary>
        /// Raised only around the StartDuel call inside StartNetworkMatch, so that
        /// NetworkBlocksRestart lets that one restart through.
        /// </summary>
        private bool networkStarting;
        /// <summary>
        /// Once set by NetworkConnectionLost, it stops queueing of incoming commands, simulation
        /// stepping in NetworkAdvance and all local sends.
        /// </summary>
        private bool networkFrozen;
        /// <summary>
        /// Records that the network code raised InputBlocked itself, so NetworkDetach lowers only a
        /// block it placed.
        /// </summary>
        private bool networkBlockedInput;
        /// <summary>
        /// The turn number both seats have agreed on. Local input and remote commands are both held
        /// back until it equals TurnNumber.
        /// </summary>
        private int netVerifiedTurn;
        /// <summary>
        /// The side that owned the verified turn. It is captured in BeginVerifiedTurn so the code
        /// still knows who played after CompleteTurn has moved ActiveSide on.
        /// </summary>
        private int netTurnSide;
        /// <summary>
        /// Unspent time for network lockstep stepping. It is capped at eight Steps per frame in
        /// NetworkAdvance.
        /// </summary>
        private float netAccumulator;
        /// <summary>
        /// Time since the last aim snapshot check. Together with netMoveClock it paces
        /// NetworkSendLocal.
        /// </summary>
        private float netAimClock;
        private float netMoveClock;
        /// <summary>
        /// The turn the queued netMoves belong to. FlushMoves labels the packet with it, not with
        /// the current TurnNumber.
        /// </summary>
        private int netMoveTurn;
        /// <summary>
        /// Once this many walk inputs are queued they are sent at once, whatever the time since the
        /// last flush.
        /// </summary>
        public const int NetworkMaxBatchedMoves = 40;
        /// <summary>
        /// Aim is checked at most every 0.125 s (eight times a second), and a snapshot is sent only
        /// when a value differs from the last one sent.
        /// </summary>
        public const float NetworkAimInterval = 0.125f;
        /// <summary>
        /// Queued walk inputs go out once 0.1 s has passed since the last flush.
        /// </summary>
        public const float NetworkMoveInterval = 0.1f;
        /// <summary>
        /// Position differences at or below this many world units are treated as agreement in
        /// ApplyMove and ApplyUnits. Larger differences snap the unit and count a correction.
        /// </summary>
        public const float NetworkPositionTolerance = 0.0005f;
        /// <summary>
        /// Two arrays, one per side, each holding exactly two validated kinds. Null means StartDuel
        /// falls back to its own kind pattern in RosterKind.
        /// </summary>
        private CarrierKind[][] selectedCrews;
        private bool menuOpen;
        private bool inputBlocked;
        /// <summary>
        /// True only while ComputerAction runs its callback. CanAct uses it to let computer turns
        /// act.
        /// </summary>
        private bool computerInput;
        public const float HitRadius = 0.7117647f;
        /// <summary>
        /// The horizontal distance a carrier may walk per turn. MovesRemaining is reset to this at
        /// the start of each turn.
        /// </summary>
        public const float WalkBudget = 3f;
        /// <summary>
        /// The fixed simulation step, about 1/120 s. Shot flight, layered settling, network
        /// lockstep and the arc forecast all use it, so every seat advances by identical
        /// increments.
        /// </summary>
        private const float Step = 0.008333334f;
        /// <summary>
        /// The launch speed at drag strength 1. DragStrength and SetDragAim scale against it.
        /// </summary>
        public const float MaxLaunchSpeed = 23f;
        private MM2Scene scene;
        private MM2DragLaunch dragInput;
        /// <summary>
        /// The surface height of the height-function terrain. It is re-read from scene.Terrain
        /// after every arena reload, and RefreshAimGuide compares it to detect a terrain swap.
        /// </summary>
        private Func<float, float> heightAt;
        private State state;
        private GameObject effectRoot;
        private MM2ShotVisual shot;
        /// <summary>
        /// The parcel's position is recomputed from this origin, shotVelocity, flightTime and
        /// ShotWind at each step rather than integrated. Identical inputs therefore give identical
        /// arcs on both seats.
        /// </summary>
        private Vector2 shotOrigin;
        private Vector2 shotVelocity;
        private float flightTime;
        /// <summary>
        /// Unspent flight time. SimulateShot consumes it in whole Steps.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// Time spent in Settling. The height-function path waits at least 0.65 s of it.
        /// </summary>
        private float settleTime;
        /// <summary>
        /// The unit that fired the current shot. Damage filtering and the network fire payload use
        /// it, not ActivePlayer.
        /// </summary>
        private int shooter;
        /// <summary>
        /// Set when Initialize changed the scene camera's viewport. Only then does RestoreCamera
        /// put previousCameraRect back.
        /// </summary>
        private bool ownsCameraRect;
        private Rect previousCameraRect;
        private LineRenderer[] aimGuide;
        private Material aimMaterial;
        /// <summary>
        /// These cache the inputs of the last aim-guide build. RefreshAimGuide skips work while
        /// they all still match.
        /// </summary>
        private Vector2 guideOrigin;
        private Vector2 guideVelocity;
        private float guideWind;
        private bool guideReady;
        private Func<float, float> guideHeight;
        private MM2ControlTelemetry telemetry;

        /// <summary>
        /// Picks the layered model by a fixed priority: Suite, ApprovedLayouts, Boulder, then
        /// Layered. Null selects the height-function path. SyncSolidMesh, InitializeLayeredBodies
        /// and StartDuel's terrain reset follow the same order, so any new source must be added to
        /// all four.
        /// </summary>
        public MM2LayeredTerrain LayeredModel =>
            scene == null ? null :
            scene.Suite != null ? scene.Suite.Model :
            scene.ApprovedLayouts != null ? scene.ApprovedLayouts.Model :
            scene.Boulder != null ? scene.Boulder.Model :
            scene.Layered == null ? null : scene.Layered.Model;
        /// <summary>
        /// Pushes carved solidity to the visible mesh of whichever source LayeredModel used.
        /// Without a layered source it does nothing.
        /// </summary>
        private void SyncSolidMesh()
        {
            if (scene.Suite != null) scene.Suite.SyncMesh();
            else if (scene.ApprovedLayouts != null) scene.ApprovedLayouts.SyncMesh();
            else if (scene.Boulder != null) scene.Boulder.SyncMesh();
            else if (scene.Layered != null) scene.Layered.SyncMesh();
        }
        /// <summary>
        /// Returns -1 on the height-function path, where there are no floors.
        /// </summary>
        public int FloorOf(int unit) { ValidatePlayer(unit); return layeredBodies != null ? layeredBodies[unit].FloorId : -1; }
        public float HealthOf(int unit) { ValidatePlayer(unit); return hp[unit]; }
        /// <summary>
        /// On the height-function path a unit counts as grounded only when its fall speed is
        /// exactly zero and its feet are within 0.001 of the surface at its x.
        /// </summary>
        public bool UnitGrounded(int unit)
        {
            ValidatePlayer(unit);
            if (layeredBodies != null) return layeredBodies[unit].Grounded;
            return supportVelocity[unit] == 0f &&
                   Mathf.Abs(CarrierPosition(unit).y - heightAt(CarrierPosition(unit).x)) < 0.001f;
        }

        /// <summary>
        /// Always false without layered bodies.
        /// </summary>
        public bool UnitBraced(int unit)
        {
            ValidatePlayer(unit);
            return layeredBodies != null && layeredBodies[unit].Braced;
        }
        /// <summary>
        /// Reports whether the segment from `from` to `to` hits solid ground. `fraction` gives how
        /// far along it the hit lies. The layered sweep is widened by the parcel radius, and the
        /// height-function sweep is delegated to MM2Ballistics.
        /// </summary>
        public bool SweepGround(Vector2 from, Vector2 to, out float fraction)
        {
            if (LayeredModel == null)
                return MM2Ballistics.SweepTerrain(from, to, heightAt, out fraction);
            MM2LayeredTerrain.Hit hit;
            bool impact = LayeredModel.Sweep(from.x, from.y, to.x, to.y,
                MM2BodyGeometry.ParcelRadius, out hit);
            fraction = hit.Fraction;
            return impact;
        }
        /// <summary>
        /// The layered floor used for the fall-out test. It is -8 whenever there is no Suite model,
        /// even if another layered source is active.
        /// </summary>
        private float LayeredBottom => scene != null && scene.Suite != null && scene.Suite.Model != null ?
            scene.Suite.Model.BottomY :
            -8f;
        /// <summary>
        /// Builds the ground function handed to debris. It ignores z and probes downward from 0.5
        /// above the impact point. Where nothing supports that spot it returns 20 below the model
        /// bottom, so debris falls out of view. Without a Suite model it returns null.
        /// </summary>
        private Func<float, float, float> SuiteDebrisGround(Vector2 point)
        {
            var model = scene == null || scene.Suite == null ? null : scene.Suite.Model;
            if (model == null) return null;
            var bottom = model.BottomY;
            var start = point.y + 0.5f;
            return (x, z) =>
            {
                MM2LayeredTerrain.Support hit;
                return model.SupportBelow(x, start, 0.01f, 0f, out hit) ?
                    hit.Y : bottom - 20f;
            };
        }
        /// <summary>
        /// Resets the layered walk and settle state, asks the active source for spawns using the
        /// same priority as LayeredModel, checks Suite rosters, mirrors the sides when the human
        /// starts on the right and builds one body per spawn. Returning null tells StartDuel to use
        /// height-function spawns.
        /// </summary>
        private MM2LayeredSpawn[] InitializeLayeredBodies()
        {
            layeredBodies = null;
            layeredAccumulator = 0f;
            settlingAfterWalk = false;
            if (LayeredModel == null) return null;
            var spawns = scene.Suite != null ?
                scene.Suite.Spawns(TeamSize) :
                scene.ApprovedLayouts != null ?
                scene.ApprovedLayouts.Spawns(TeamSize) :
                scene.Boulder != null ?
                MM2BoulderGeometry.Spawns(LayeredModel, TeamSize) :
                MM2LayeredPresets.Spawns(LayeredModel, TeamSize);
            if (scene.Suite != null) ValidateSuiteRoster(spawns);
            if (HumanOnRight) spawns = MM2Handedness.SwapSides(spawns, TeamSize);
            layeredBodies = new MM2LayeredBody[spawns.Length];
            for (int i = 0; i < spawns.Length; i++)
                layeredBodies[i] = new MM2LayeredBody(spawns[i]);
            return spawns;
        }

        /// <summary>
        /// Rejects a Suite roster unless it has exactly UnitCount spawns in unit order on the
        /// matching sides, with finite in-arena coordinates and a floor under each. It also
        /// requires equal team sizes. Each failure throws InvalidOperationException, which
        /// StartNetworkMatch turns into an error message.
        /// </summary>
        private void ValidateSuiteRoster(MM2LayeredSpawn[] spawns)
        {
            var cell = scene.Suite.CellId;
            if (spawns == null || spawns.Length != UnitCount)
                throw new InvalidOperationException("Suite " + cell + " returned " + (spawns == null ? 0 : spawns.Length) + " spawns for " + UnitCount + " units");
            var sideCount = new int[2];
            for (int i = 0; i < spawns.Length; i++)
            {
                var s = spawns[i];
                if (s.UnitId != i || s.Side != SideOf(i) || s.Side < 0 || s.Side > 1)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + i + " is not in team order");
                if (!MM2Ballistics.Finite(s.X) || !MM2Ballistics.Finite(s.Y) ||
                    s.X < 0f || s.X > LayeredModel.WorldWidth)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + i + " is outside the arena");
                var supported = false;
                // A spawn counts as supported when any floor reported for its column lies within
                // 0.001 of its Y.
                foreach (var floor in LayeredModel.Floors(s.X,
                    MM2LayeredBody.HalfWidth, MM2LayeredBody.Height))
                    supported = supported || Mathf.Abs(floor - s.Y) <= 0.001f;
                if (!supported)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + i + " has no supporting floor");
                sideCount[s.Side]++;
            }
            // Both sides must end with exactly TeamSize spawns. Otherwise one team would start
            // short.
            if (sideCount[0] != TeamSize || sideCount[1] != TeamSize)
                throw new InvalidOperationException("Suite " + cell + " teams are unequal");
        }

        /// <summary>
        /// Sweeps from the body's center height to the nominal muzzle. If solid terrain lies
        /// between them, the muzzle moves to the contact point so the parcel never starts inside a
        /// wall. The z of the nominal point is kept.
        /// </summary>
        public Vector3 ClampLayeredMuzzle(Vector3 feet, Vector3 nominal)
        {
            if (LayeredModel == null) return nominal;
            var start = feet + Vector3.up * MM2BodyGeometry.CenterHeight;
            MM2LayeredTerrain.Hit hit;
            return LayeredModel.Sweep(start.x, start.y, nominal.x, nominal.y,
                MM2BodyGeometry.ParcelRadius, out hit) ?
                new Vector3(hit.X, hit.Y, nominal.z) :
                nominal;
        }

        /// <summary>
        /// Uses a zero-radius sweep. A hit beyond 0.9999 of the way only touches the target end, so
        /// it does not count as cover and splash still lands.
        /// </summary>
        public bool LayeredCoverBlocks(Vector2 from, Vector2 to)
        {
            if (LayeredModel == null) return false;
            MM2LayeredTerrain.Hit hit;
            return LayeredModel.Sweep(from.x, from.y, to.x, to.y, 0f, out hit) &&
                   hit.Fraction < 0.9999f;
        }
        /// <summary>
        /// Clamps the request to the remaining budget, shortens it so the walker stops 2.1 short of
        /// any living blocking unit ahead within 2.2 vertically, then walks the body. For example,
        /// a request of 2 toward a blocker 3 away becomes min(2, 3 − 2.1) = 0.9. A blocker already
        /// within 2.1 reduces the request to 0.
        /// </summary>
        private void MoveLayered(float distance)
        {
            var body = layeredBodies[ActivePlayer];
            var desired = Mathf.Clamp(distance, -MovesRemaining, MovesRemaining);
            for (int other = 0; other < UnitCount; other++)
            {
                if (!Living(other) || !MM2TeamInteraction.BlocksMovement(ActivePlayer, other, TeamSize) ||
                    Mathf.Abs(CarrierPosition(other).y - body.Y) >= 2.2f) continue;
                float delta = CarrierPosition(other).x - body.X;
                if (desired > 0f && delta >= 0f)
                    desired = Mathf.Min(desired, Mathf.Max(0f, delta - 2.1f));
                if (desired < 0f && delta <= 0f)
                    desired = Mathf.Max(desired, Mathf.Min(0f, delta + 2.1f));
            }
            // The budget is charged by the horizontal distance the body actually covered, not by
            // the request, so a walk cut short by a wall costs less.
            float horizontal = WalkLayeredBody(body, LayeredModel, desired);
            MovesRemaining = Mathf.Max(0f,
                MovesRemaining - Mathf.Abs(horizontal));
            carriers[ActivePlayer].transform.position = new Vector3(body.X, body.Y, 0f);
            // A walker that lost its floor settles like any other body.
            if (!body.Grounded)
            {
                // Entering Settling with settlingAfterWalk set returns this same carrier to Ready
                // once everything lands, so falling off a ledge does not end the turn.
                state = State.Settling;
                settlingAfterWalk = true;
                settleTime = 0f;
                layeredAccumulator = 0f;
                Status = "Finding the next floor";
                ActionVersion++;
            }
            FaceEachOther();
        }

        /// <summary>
        /// Requests smaller than 0.00001 in size are treated as no movement and return 0 without
        /// touching the body.
        /// </summary>
        internal static float WalkLayeredBody(
            MM2LayeredBody body, MM2LayeredTerrain model, float amount) =>
            Mathf.Abs(amount) < 0.00001f ? 0f : body.Move(model, amount);
        /// <summary>
        /// Carves the layered terrain where the shot landed and restarts layered settling.
        /// </summary>
        private void CarveLayeredImpact(Vector2 point, int directPlayer)
        {
            settlingAfterWalk = false;
            layeredAccumulator = 0f;
            MM2LayeredTerrain.Hit hit;
            // Recover the final step's original direction instead of
            // sampling the surface from an arbitrary vertical ray; only
            // direct hits and unobstructed misses use the ray.
            var previous = MM2Ballistics.Position(shotOrigin, shotVelocity,
                Mathf.Max(0f, flightTime - Step), ShotWind);
            var current = MM2Ballistics.Position(shotOrigin, shotVelocity,
                flightTime, ShotWind);
            // When the re-run sweep finds nothing, for example on a direct hit, the crater is
            // placed above the support found below the impact, pointing straight up.
            if (directPlayer < 0 && LayeredModel.Sweep(previous.x, previous.y,
                    current.x, current.y, MM2BodyGeometry.ParcelRadius,
                    out hit))
            {
                LayeredModel.Carve(hit);
            }
            else
            {
                MM2LayeredTerrain.Support support;
                // On a direct hit the search for support starts at the struck carrier's feet
                // rather than at the parcel's height.
                var impactY = directPlayer >= 0 ?
                    CarrierPosition(directPlayer).y : point.y;
                if (LayeredModel.SupportBelow(point.x, impactY,
                        0.01f, 0f, out support))
                    LayeredModel.Carve(new MM2LayeredTerrain.Hit
                    {
                        X = point.x,
                        Y = support.Y + MM2BodyGeometry.ParcelRadius,
                        NormalY = 1f
                    });
            }
            SyncSolidMesh();
        }

        /// <summary>
        /// Advances layered bodies in fixed Steps. At most 16 steps run per call (about 0.13 s),
        /// and any remaining time stays in the accumulator. After each step, bodies that stayed
        /// valid and inside the arena move their carriers, and crushed bodies or bodies more than 2
        /// below the bottom are eliminated.
        /// </summary>
        private void StepLayeredSupport(float dt)
        {
            layeredAccumulator += dt;
            int guard = 16;
            while (layeredAccumulator >= Step && guard-- > 0)
            {
                layeredAccumulator -= Step;
                // The alive flags are refreshed every step because an elimination earlier in the
                // same loop can change them.
                for (int i = 0; i < UnitCount; i++) layeredAlive[i] = Living(i);
                MM2LayeredWorld.Step(LayeredModel, layeredBodies, layeredAlive, Step, TeamSize);
                for (int unit = 0; unit < UnitCount; unit++)
                {
                    if (!Living(unit)) continue;
                    var body = layeredBodies[unit];
                    // An invalid, non-finite or out-of-range body leaves its carrier where it last
                    // was, so the transform never receives a bad value.
                    if (!body.Invalid && MM2Ballistics.Finite(body.X) &&
                        MM2Ballistics.Finite(body.Y) && body.X >= 0f &&
                        body.X <= LayeredModel.WorldWidth)
                        carriers[unit].transform.position = new Vector3(body.X, body.Y, 0f);
                    if (body.Crushed || body.Y < LayeredBottom - 2f)
                        EliminateUnsupported(unit, body.Invalid ?
                            "lost the route (invalid body state)" :
                            body.Crushed ? "lost under falling terrain" :
                            "fell out of the route");
                }
            }
        }
        /// <summary>
        /// The layered path has no minimum settle time. The turn moves on as soon as nothing is
        /// falling and every living body is grounded.
        /// </summary>
        private void FinishSupportSettling(float dt)
        {
            settleTime += dt;
            if (SupportSettled()) FinishSupportTurn();
        }

        /// <summary>
        /// After a walk-triggered settle, the same carrier gets control back if the match is
        /// undecided and it survived. In every other case the turn completes.
        /// </summary>
        private void FinishSupportTurn()
        {
            if (settlingAfterWalk && teams.Winner == -1 && Living(ActivePlayer))
            {
                settlingAfterWalk = false;
                state = State.Ready;
                ActionVersion++;
                Status = WithSupportNotice(PlayerLabel(ActivePlayer) + ", your parcel is ready");
            }
            else
            {
                settlingAfterWalk = false;
                CompleteTurn();
            }
        }
        /// <summary>
        /// Snaps a foot height to the layered floor below only when that floor is within 0.55 of
        /// it. Otherwise the input height is returned unchanged. On the height-function path it
        /// returns the surface height.
        /// </summary>
        public float SurfaceNear(float x, float feet)
        {
            if (LayeredModel == null) return heightAt(x);
            MM2LayeredTerrain.Support support;
            return LayeredModel.SupportBelow(x, feet + 0.5f,
                0.01f, 0f, out support) &&
                Mathf.Abs(support.Y - feet) <= 0.55f ?
                support.Y : feet;
        }

        // Debug-only exercise: cut the owned layers once and stop.
        // No player position is changed.
        internal bool LayeredDiagnosticCut(
            float ax, float ay, float bx, float by)
        {
            // The cut runs only when MM2LayeredProof.Requested is true, a layered model exists and
            // the duel is Ready. It returns false when the sweep hits nothing or the carve removes
            // nothing.
            if (!MM2LayeredProof.Requested || LayeredModel == null ||
                state != State.Ready)
                return false;
            MM2LayeredTerrain.Hit hit;
            if (!LayeredModel.Sweep(ax, ay, bx, by,
                    MM2BodyGeometry.ParcelRadius, out hit)) return false;
            if (LayeredModel.Carve(hit) == 0) return false;
            // The cut enters walk-style settling, so the active carrier keeps its turn afterwards.
            state = State.Settling;
            settlingAfterWalk = true;
            settleTime = layeredAccumulator = 0f;
            ActionVersion++;
            Status = "Support excavation / diagnostic capture";
            SyncSolidMesh();
            return true;
        }

        public bool IsNetworkMatch { get { return network != null; } }
        public int NetworkLocalSide { get { return network != null ? network.LocalSide : -1; } }
        public int NetworkCorrections { get; private set; }
        public int NetworkCommandsApplied { get; private set; }
        /// <summary>
        /// Offline this is always true. Online, input needs a live, unfrozen match, the local side
        /// to be active and the current turn to be verified.
        /// </summary>
        private bool NetworkInputAllowed =>
            network == null || !networkFrozen && network.MatchLive &&
            ActiveSide == network.LocalSide && netVerifiedTurn == TurnNumber;
        public bool NetworkLocalTurn { get { return network != null && NetworkInputAllowed; } }
        /// <summary>
        /// True while an online match waits on the other seat, meaning it is not frozen, not
        /// finished and local input is not allowed.
        /// </summary>
        public bool NetworkWaiting { get { return network != null && !networkFrozen && !IsFinished && !NetworkInputAllowed; } }

        /// <summary>
        /// Validates the session, scene and both crews, then applies the session's arena, terrain,
        /// crews, team setup and seed, and starts the duel with each crew's first kind. If anything
        /// throws, the arena selection is rolled back, network is cleared and the error is returned
        /// instead of thrown.
        /// </summary>
        public bool StartNetworkMatch(MM2OnlineSession session, out string error)
        {
            error = "";
            if (session == null || !session.MatchReady || !session.MatchLive)
            {
                error = "The online match is not ready.";
                return false;
            }
            if (scene == null)
            {
                error = "Call Initialize(scene) first.";
                return false;
            }
            if (!MM2OnlineSession.ValidCrew(session.CrewA) || !MM2OnlineSession.ValidCrew(session.CrewB))
            {
                error = "Invalid online crews.";
                return false;
            }
            // The previous selection is saved so a failed start leaves the offline arena choice as
            // it was.
            string previousArena = scene.SelectedArenaId;
            MM2TerrainKind previousTerrain = scene.SelectedTerrain;
            try
            {
                scene.SelectedArenaId = session.ArenaId;
                scene.SelectedTerrain = session.Terrain;
                SetSelectedCrews(session.CrewA, session.CrewB);
                ConfigureTeams(2, 2);
                SetSolo(false);
                Seed = session.Seed;
                network = session;
                // StartDuel would otherwise refuse to restart, because network is already set at
                // this point.
                networkStarting = true;
                StartDuel(session.CrewA[0], session.CrewB[0]);
            }
            catch (Exception e)
            {
                network = null;
                scene.SelectedArenaId = previousArena;
                scene.SelectedTerrain = previousTerrain;
                error = "The online arena could not start: " + e.Message;
                return false;
            }
            finally { networkStarting = false; }
            // These are reset only after StartDuel succeeded. A failed start therefore leaves no
            // half-initialised network bookkeeping.
            networkFrozen = false;
            NetworkEndReason = "";
            NetworkCorrections = NetworkCommandsApplied = 0;
            netInbox.Clear();
            netMoves.Clear();
            netAccumulator = 0f;
            netAimClock = netMoveClock = 0f;
            // NaN never compares equal, so the first aim check after the start always sends a
            // snapshot.
            netSentAngle = netSentPower = netSentSpeed = float.NaN;
            // Turn 1 is verified locally before the session is told about this duel, so incoming
            // commands meet a consistent state.
            BeginVerifiedTurn();
            session.AttachDuel(this);
            return true;
        }

        /// <summary>
        /// Unlinks from the session and drops any queued or unsent commands. InputBlocked is
        /// released only if the network code raised it.
        /// </summary>
        internal void NetworkDetach()
        {
            if (network != null) network.DetachDuel(this);
            network = null;
            networkFrozen = false;
            netInbox.Clear();
            netMoves.Clear();
            if (networkBlockedInput) { networkBlockedInput = false; InputBlocked = false; }
        }

        /// <summary>
        /// Messages are queued rather than applied here. They take effect only when NetworkPump
        /// runs inside NetworkAdvance.
        /// </summary>
        internal void NetworkReceive(MM2OnlineWire w)
        {
            if (network != null && !networkFrozen && w != null) netInbox.Enqueue(w);
        }

        /// <summary>
        /// Freezes the match once. Later calls do nothing. Pointer aiming is cancelled, input is
        /// blocked, and the message becomes the status unless the match already finished.
        /// </summary>
        internal void NetworkConnectionLost(string message)
        {
            if (network == null || networkFrozen) return;
            networkFrozen = true;
            NetworkEndReason = message;
            PointerAimHeld = PointerAimArmed = false;
            if (!InputBlocked)
            {
                networkBlockedInput = true;
                InputBlocked = true;
            }
            if (!IsFinished) Status = message;
        }

        // A disagreement between the two games means every later frame would be
        // a guess. Tell the other seat too, and refuse to record the match.
        private void NetworkDesync(string what)
        {
            // The other seat is told the current turn, at least 1, before this side freezes
            // itself.
            if (network == null || networkFrozen) return;
            network.SendAct("desync", Mathf.Max(1, TurnNumber), null,
                new[] { TurnNumber });
            NetworkConnectionLost("Match stopped: the two games disagreed (" +
                what + "). No result was recorded.");
        }

        /// <summary>
        /// Marks the current turn as agreed and remembers its side. Online, it also sets the status
        /// to either "your turn" or "waiting".
        /// </summary>
        private void BeginVerifiedTurn()
        {
            netVerifiedTurn = TurnNumber;
            netTurnSide = ActiveSide;
            if (network != null && !networkFrozen && !IsFinished)
                Status = ActiveSide == network.LocalSide
                    ? PlayerLabel(ActivePlayer) + ", your parcel is ready"
                    : "Waiting for the other player's delivery";
        }

        /// <summary>
        /// Returns false offline, so Update runs AdvanceSimulation directly. Online it always
        /// returns true, even when frozen, so the simulation is driven only from here or not at
        /// all.
        /// </summary>
        private bool NetworkAdvance(float dt)
        {
            if (network == null) return false;
            if (networkFrozen) return true;
            if (!network.MatchLive)
            {
                NetworkConnectionLost(string.IsNullOrEmpty(network.Error)
                    ? "Connection lost. The match can't continue."
                    : network.Error);
                return true;
            }
            // Pumping before and after every step applies each command at the first frame where it
            // becomes applicable.
            NetworkPump();
            netAccumulator += dt;
            // Allow more steps per frame while commands are waiting.
            int guard = netInbox.Count > 0 ? 36 : 14;
            // With commands waiting, up to 36 Steps (about 0.3 s) may run in one frame, so a seat
            // that fell behind catches up faster.
            while (netAccumulator >= Step && guard-- > 0 && !networkFrozen)
            {
                netAccumulator -= Step;
                AdvanceSimulation(Step);
                NetworkPump();
            }
            // The carried-over time is capped at 8 Steps, so a long stall cannot trigger a burst
            // later.
            if (netAccumulator > 0.06666667f) netAccumulator = 0.06666667f;
            NetworkSendLocal(dt);
            return true;
        }

        private bool NetworkBlocksRestart()
        {
            if (network == null || networkStarting) return false;
            Status = networkFrozen ? NetworkEndReason :
                IsFinished ? "Online match over. Leave the room to return to the menu." :
                "Online match in progress. Leave the room to quit.";
            return true;
        }

        /// <summary>
        /// Queues a local walk input for the other seat. Replays, frozen matches and the remote
        /// side's turns are ignored.
        /// </summary>
        private void NetworkRecordMove(float direction)
        {
            if (network == null || networkReplay || networkFrozen || ActiveSide != network.LocalSide) return;
            // Moves still queued from an earlier turn are flushed under that turn's number before
            // this turn's first move joins the list.
            if (netMoves.Count > 0 && netMoveTurn != TurnNumber) FlushMoves();
            netMoveTurn = TurnNumber;
            netMoves.Add(direction);
            // A move that left the carrier unable to act, for example walking off a floor into
            // Settling, is flushed at once so the receiver replays it before the settle.
            if (netMoves.Count >= NetworkMaxBatchedMoves || state != State.Ready) FlushMoves();
        }

        /// <summary>
        /// Sends the exact launch. It carries the aim triple, origin, velocity and frozen wind,
        /// followed by three values per unit. The integer fields are shooter, wind level, shot
        /// count and alive mask. Queued moves are flushed first so they arrive before the shot.
        /// </summary>
        private void NetworkFired()
        {
            if (network == null || networkReplay || networkFrozen) return;
            FlushMoves();
            // With four units the value list holds 8 + 4 × 3 = 20 entries, which is the length
            // ApplyFire requires.
            var f = new List<int>(8 + UnitCount * 3);
            f.Add(MM2OnlineBits.Of(angles[shooter]));
            f.Add(MM2OnlineBits.Of(powers[shooter]));
            f.Add(MM2OnlineBits.Of(dragSpeeds[shooter]));
            f.Add(MM2OnlineBits.Of(shotOrigin.x));
            f.Add(MM2OnlineBits.Of(shotOrigin.y));
            f.Add(MM2OnlineBits.Of(shotVelocity.x));
            f.Add(MM2OnlineBits.Of(shotVelocity.y));
            f.Add(MM2OnlineBits.Of(ShotWind));
            AppendUnits(f);
            network.SendAct("fire", TurnNumber, f.ToArray(),
                new[] { shooter, WindLevel, ShotsFired, AliveMask() });
        }

        private void NetworkTurnCompleted()
        {
            if (network == null || networkReplay || networkFrozen) return;
            // Only the seat that played the turn reports its resolution.
            if (netTurnSide != network.LocalSide) return;
            FlushMoves();
            // `next` names the frame this game will decide now - our own
            // forward CompleteTurn has already advanced. At the last shot
            // there is no following frame, so the receiver compares against
            // its own last one instead.
            var resolved = IsFinished ? TurnNumber : TurnNumber - 1;
            var f = new List<int>(UnitCount * 3);
            AppendUnits(f);
            // The integer fields are, in order: next active unit, wind level, winner or -2 while
            // undecided, alive mask, terrain hash and shot count. ApplyEnd checks each at the same
            // index.
            network.SendAct("end", resolved, f.ToArray(),
                new[] { ActivePlayer, WindLevel, IsFinished ? Winner : -2,
                        AliveMask(), NetworkTerrainHash(), ShotsFired },
                TurnNumber, ActiveSide, IsFinished ? 1 : 0);
            // Nothing is decided between two seats until the other confirms.
            BeginVerifiedTurn();
        }

        /// <summary>
        /// Runs only while the local seat may act and is Ready. It flushes walk inputs that have
        /// waited at least 0.1 s and at most every 0.125 s sends the aim triple if it changed.
        /// </summary>
        private void NetworkSendLocal(float dt)
        {
            if (networkFrozen || !NetworkInputAllowed || state != State.Ready) return;
            netMoveClock += dt;
            netAimClock += dt;
            if (netMoves.Count > 0 && netMoveClock >= NetworkMoveInterval) FlushMoves();
            if (netAimClock < NetworkAimInterval) return;
            netAimClock = 0f;
            int p = ActivePlayer;
            // Aim is a fixed snapshot, never a sequence: only the value that
            // actually changed is worth a packet, and a held key sends nothing.
            if (angles[p] == netSentAngle && powers[p] == netSentPower &&
                dragSpeeds[p] == netSentSpeed) return;
            netSentAngle = angles[p];
            netSentPower = powers[p];
            netSentSpeed = dragSpeeds[p];
            network.SendAct("aim", TurnNumber,
                new[] { MM2OnlineBits.Of(netSentAngle), MM2OnlineBits.Of(netSentPower), MM2OnlineBits.Of(netSentSpeed) },
                new[] { p });
        }

        // One move action is a list of Walk steps with the carrier's position
        // and remaining budget after the last one - the receiver replays the
        // same input and the halt decision is verified against those figures.
        private void FlushMoves()
        {
            netMoveClock = 0f;
            if (netMoves.Count == 0 || network == null) return;
            // With five queued moves the packet holds 5 + 3 = 8 values: the five inputs, then the
            // final x, y and remaining budget. The integer fields carry the active unit and the
            // count 5.
            var f = new int[netMoves.Count + 3];
            for (int i = 0; i < netMoves.Count; i++) f[i] = MM2OnlineBits.Of(netMoves[i]);
            var pos = CarrierPosition(ActivePlayer);
            f[netMoves.Count] = MM2OnlineBits.Of(pos.x);
            f[netMoves.Count + 1] = MM2OnlineBits.Of(pos.y);
            f[netMoves.Count + 2] = MM2OnlineBits.Of(MovesRemaining);
            network.SendAct("move", netMoveTurn, f,
                new[] { ActivePlayer, netMoves.Count });
            netMoves.Clear();
        }

        /// <summary>
        /// NetworkApply returns 1 when a command was applied, 0 when it must wait and -1 when it
        /// was rejected. Rejected commands are dequeued but not counted. A waiting command blocks
        /// everything behind it.
        /// </summary>
        private void NetworkPump()
        {
            // Head-of-line: an action the local simulation cannot reach yet
            // stays queued so every seat applies the stream in the same order.
            while (netInbox.Count > 0 && !networkFrozen)
            {
                int applied = NetworkApply(netInbox.Peek());
                if (applied == 0) return;
                netInbox.Dequeue();
                if (applied > 0) NetworkCommandsApplied++;
            }
        }

        /// <summary>
        /// Checks run in order: the sender's seat, then a desync notice, then end-of-turn snapshots
        /// (which have their own timing), then staleness, then waiting, then ownership. Only after
        /// all of them are aim, move or fire applied.
        /// </summary>
        private int NetworkApply(MM2OnlineWire w)
        {
            int them = 1 - network.LocalSide;
            if (w.from != them)
            {
                NetworkDesync("command from the wrong seat");
                return -1;
            }
            if (w.k == "desync")
            {
                NetworkConnectionLost("Match stopped: the other player's game disagreed with this one. No result was recorded.");
                return -1;
            }
            var v = w.f ?? new int[0];
            var c = w.i ?? new int[0];
            if (w.k == "end") return ApplyEnd(w, v, c);
            // A command for a turn already passed, or arriving after the match ended, can never be
            // applied in order, so it stops the match.
            if (w.turn < TurnNumber || IsFinished)
            {
                NetworkDesync("stale " + w.k + " for turn " + w.turn);
                return -1;
            }
            // Early actions wait at the head of the stream until local play
            // reaches the same frame.
            if (w.turn > TurnNumber || state != State.Ready || netVerifiedTurn != TurnNumber)
                return 0;
            // The first integer field must name the unit this game considers active, and the
            // active side must be the remote one.
            if (ActiveSide != them || c.Length < 1 || c[0] != ActivePlayer)
            {
                NetworkDesync(w.k + " for the wrong carrier");
                return -1;
            }
            switch (w.k)
            {
                // Aim only checks its length here. Its three values are written after the switch,
                // and the other kinds return from inside it.
                case "aim":
                    if (v.Length != 3) { NetworkDesync("bad aim"); return -1; }
                    break;
                case "move": return ApplyMove(v, c);
                case "fire": return ApplyFire(v, c);
                default:
                    NetworkDesync("unknown command " + w.k);
                    return -1;
            }
            angles[ActivePlayer] = MM2OnlineBits.To(v[0]);
            powers[ActivePlayer] = MM2OnlineBits.To(v[1]);
            dragSpeeds[ActivePlayer] = MM2OnlineBits.To(v[2]);
            return 1;
        }

        /// <summary>
        /// Replays each recorded input through MoveActive with sends suppressed, stopping early if
        /// a step leaves Ready. It then compares the final position with the sender's figures and
        /// snaps beyond the tolerance.
        /// </summary>
        private int ApplyMove(int[] f, int[] i)
        {
            int steps = i.Length > 1 ? i[1] : -1;
            if (steps < 1 || f.Length != steps + 3)
            {
                NetworkDesync("bad move");
                return -1;
            }
            networkReplay = true;
            try
            {
                for (int s = 0; s < steps && state == State.Ready; s++) MoveActive(MM2OnlineBits.To(f[s]));
            }
            finally { networkReplay = false; }
            var pos = CarrierPosition(ActivePlayer);
            float ex = MM2OnlineBits.To(f[steps]), ey = MM2OnlineBits.To(f[steps + 1]);
            // Differences within the tolerance are not counted as corrections.
            if (Mathf.Abs(pos.x - ex) > NetworkPositionTolerance ||
                Mathf.Abs(pos.y - ey) > NetworkPositionTolerance)
            {
                PlaceUnit(ActivePlayer, ex, ey);
                NetworkCorrections++;
            }
            // The remaining budget is always taken from the sender, even when the positions
            // agreed.
            MovesRemaining = MM2OnlineBits.To(f[steps + 2]);
            return 1;
        }

        /// <summary>
        /// The length must be 8 plus three per unit, and there must be exactly four integer fields.
        /// The units are reconciled first so the shot starts from the sender's positions.
        /// </summary>
        private int ApplyFire(int[] f, int[] i)
        {
            if (f.Length != 8 + UnitCount * 3 || i.Length != 4)
            {
                NetworkDesync("bad fire");
                return -1;
            }
            if (!ApplyUnits(f, 8, i[3], "pre-shot")) return -1;
            int p = ActivePlayer;
            angles[p] = MM2OnlineBits.To(f[0]);
            powers[p] = MM2OnlineBits.To(f[1]);
            dragSpeeds[p] = MM2OnlineBits.To(f[2]);
            // Fire commits the shot under InputOwner, so it is set to the owner of the active unit
            // before the replay.
            InputOwner = ActiveOwner;
            networkReplay = true;
            bool fired;
            try { fired = Fire(); }
            finally { networkReplay = false; }
            if (!fired) { NetworkDesync("shot refused"); return -1; }
            // Fire computed its own launch from local state. That launch is replaced with the
            // sender's exact origin, velocity and wind, and the parcel visual is repositioned to
            // match.
            shotOrigin = new Vector2(MM2OnlineBits.To(f[3]), MM2OnlineBits.To(f[4]));
            LastLaunchVelocity = shotVelocity = new Vector2(MM2OnlineBits.To(f[5]), MM2OnlineBits.To(f[6]));
            ShotWind = MM2OnlineBits.To(f[7]);
            if (shot != null) shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0f),
                new Vector3(shotVelocity.x, shotVelocity.y, 0f));
            // ShotsFired has already been incremented by Fire here, so it must now equal the
            // sender's count.
            if (ShotsFired != i[2])
            {
                NetworkDesync("shot count");
                return -1;
            }
            return 1;
        }

        // The trailer is the other game's own account of the turn it just
        // decided: the state the next frame is judged against, the hashed
        // terrain, and the total shot count as a cross-check of the replayed
        // physics. It is applied only once local play has reached the frame
        // it resolves.
        private int ApplyEnd(MM2OnlineWire w, int[] f, int[] i)
        {
            // There must be three values per unit and exactly six integer fields.
            if (f.Length != UnitCount * 3 || i.Length != 6)
            {
                NetworkDesync("bad snapshot");
                return -1;
            }
            // Snapshots are only accepted for turns the other seat played. Our own turns are
            // reported by us.
            if (netTurnSide == network.LocalSide)
            {
                NetworkDesync("snapshot for our own turn");
                return -1;
            }
            // For the final shot, the check waits until this game has also finished. It desyncs
            // only if we are Ready on a turn beyond the one they finished on.
            if (w.over == 1)
            {
                if (!IsFinished)
                {
                    // Our own last shot has not resolved yet, so the winner is
                    // not decided here either - wait instead of comparing a
                    // half-state.
                    if (state == State.Ready && TurnNumber > w.turn)
                    {
                        NetworkDesync("match end");
                        return -1;
                    }
                    return 0;
                }
            }
            else
            {
                if (IsFinished)
                {
                    NetworkDesync("we finished, they did not");
                    return -1;
                }
                // For an ordinary turn, the check waits until this game is Ready on the turn the
                // sender moved to, and desyncs if it has already gone past it.
                if (state != State.Ready || TurnNumber < w.next) return 0;
                if (TurnNumber > w.next)
                {
                    NetworkDesync("turn order");
                    return -1;
                }
            }
            // Positions, health and knockouts are reconciled before the scalar checks, so a forced
            // knockout can still change the winner check that follows.
            if (!ApplyUnits(f, 0, i[3], "end of turn")) return -1;
            if (ActivePlayer != i[0])
            {
                NetworkDesync("next carrier");
                return -1;
            }
            if (WindLevel != i[1])
            {
                NetworkDesync("wind");
                return -1;
            }
            // -2 encodes "no winner yet", matching the value NetworkTurnCompleted sends.
            if ((IsFinished ? Winner : -2) != i[2])
            {
                NetworkDesync("result");
                return -1;
            }
            if (ShotsFired != i[5])
            {
                NetworkDesync("shot count");
                return -1;
            }
            // The terrain hash is compared last, after every unit correction has been applied.
            if (NetworkTerrainHash() != i[4])
            {
                NetworkDesync("terrain");
                return -1;
            }
            // Both games agree on `next` here, so the same frame is decided.
            BeginVerifiedTurn();
            return 1;
        }

        /// <summary>
        /// Appends x, y and health for each unit in index order, three values per unit. ApplyUnits
        /// reads them back at offset + unit × 3.
        /// </summary>
        private void AppendUnits(List<int> f)
        {
            for (int u = 0; u < UnitCount; u++)
            {
                var p = CarrierPosition(u);
                f.Add(MM2OnlineBits.Of(p.x));
                f.Add(MM2OnlineBits.Of(p.y));
                f.Add(MM2OnlineBits.Of(hp[u]));
            }
        }

        /// <summary>
        /// Bit u is set when unit u is alive. For example, units 0 and 2 alive gives 0b101 = 5.
        /// </summary>
        private int AliveMask()
        {
            int mask = 0;
            for (int u = 0; u < UnitCount; u++)
                if (Living(u)) mask |= 1 << u;
            return mask;
        }

        /// <summary>
        /// A unit alive here but reported dead is forced out and counted as a correction. The
        /// reverse case, dead here but reported alive, stops the match. For each unit still alive,
        /// non-finite values stop the match, and position or health differences beyond tolerance
        /// are overwritten.
        /// </summary>
        private bool ApplyUnits(int[] f, int offset, int aliveMask, string when)
        {
            for (int u = 0; u < UnitCount; u++)
            {
                bool sayAlive = (aliveMask >> u & 1) != 0;
                if (sayAlive && !Living(u))
                {
                    NetworkDesync(when + " knockout");
                    return false;
                }
                if (!sayAlive && Living(u))
                {
                    // Force the knockout the other game reported and count it
                    // as a correction.
                    hp[u] = 0f;
                    teams.KnockOut(u);
                    ActionVersion++;
                    NetworkCorrections++;
                }
                if (!Living(u)) continue;
                // For example, unit 2 with offset 8 reads indices 14, 15 and 16.
                float x = MM2OnlineBits.To(f[offset + u * 3]);
                float y = MM2OnlineBits.To(f[offset + u * 3 + 1]);
                float h = MM2OnlineBits.To(f[offset + u * 3 + 2]);
                if (!MM2Ballistics.Finite(x) || !MM2Ballistics.Finite(y) || !MM2Ballistics.Finite(h))
                {
                    NetworkDesync(when + " values");
                    return false;
                }
                var p = CarrierPosition(u);
                if (Mathf.Abs(p.x - x) > NetworkPositionTolerance ||
                    Mathf.Abs(p.y - y) > NetworkPositionTolerance)
                {
                    PlaceUnit(u, x, y);
                    NetworkCorrections++;
                }
                // Health differences above 0.0001 are overwritten and counted once per unit.
                if (Mathf.Abs(hp[u] - h) > 0.0001f) { hp[u] = h; NetworkCorrections++; }
            }
            return true;
        }

        /// <summary>
        /// Moves the carrier and its layered body, and clears both kinds of fall velocity so the
        /// unit does not keep falling from its old motion. Facing is then recomputed for every
        /// unit.
        /// </summary>
        private void PlaceUnit(int u, float x, float y)
        {
            // Only this machine's bookkeeping is touched.
            if (carriers[u] != null) carriers[u].transform.position = new Vector3(x, y, 0f);
            if (layeredBodies != null && u < layeredBodies.Length)
            {
                layeredBodies[u].X = x;
                layeredBodies[u].Y = y;
                layeredBodies[u].Velocity = 0f;
            }
            supportVelocity[u] = 0f;
            FaceEachOther();
        }

        // 32-bit FNV-1a over a coarse solidity fingerprint. It only decides
        // whether two machines noticed the same topology - never a restore.
        private int NetworkTerrainHash()
        {
            uint h = 2166136261u;
            var model = LayeredModel;
            if (model != null)
            {
                // Every occupied cell's flat index feeds the hash in row-major order, followed by
                // the falling-piece count. Both machines therefore need identical solidity and the
                // same number of pieces in motion to agree.
                int columns = model.Columns, rows = model.Rows;
                for (int row = 0; row < rows; row++)
                    for (int column = 0; column < columns; column++)
                        if (model.Occupied(column, row))
                            h = (h ^ (uint)(row * columns + column)) * 16777619u;
                h = (h ^ (uint)model.FallingCount) * 16777619u;
            }
            else if (heightAt != null)
            {
                // Sample the surface every 1/8 unit; carving changes its height.
                for (int s = 0; s <= 384; s++)
                    h = (h ^ (uint)MM2OnlineBits.Of(heightAt(s * (MM2HeightfieldTerrain.Width / 384f)))) * 16777619u;
            }
            return (int)h;
        }

        public bool HasSelectedCrews { get { return selectedCrews != null; } }

        /// <summary>
        /// Returns a copy, so callers cannot alter the stored crew. It returns null when no crews
        /// are selected.
        /// </summary>
        public CarrierKind[] SelectedCrew(int side)
        {
            if (side < 0 || side > 1) throw new ArgumentOutOfRangeException("side");
            return selectedCrews == null ? null : (CarrierKind[])selectedCrews[side].Clone();
        }

        /// <summary>
        /// Both crews are validated before anything is stored, so a bad second crew leaves the
        /// previous selection untouched. Copies are stored, not the caller's arrays.
        /// </summary>
        public void SetSelectedCrews(CarrierKind[] teamA, CarrierKind[] teamB)
        {
            ValidateCrew(teamA, "teamA");
            ValidateCrew(teamB, "teamB");
            selectedCrews = new[] { (CarrierKind[])teamA.Clone(), (CarrierKind[])teamB.Clone() };
        }

        public void ClearSelectedCrews() { selectedCrews = null; }

        /// <summary>
        /// A crew must be exactly two defined kinds with no repeats.
        /// </summary>
        private static void ValidateCrew(CarrierKind[] crew, string name)
        {
            if (crew == null || crew.Length != 2)
                throw new ArgumentException("A crew is exactly 2 carriers.", name);
            for (int i = 0; i < crew.Length; i++)
            {
                if (!Enum.IsDefined(typeof(CarrierKind), crew[i]))
                    throw new ArgumentOutOfRangeException(name);
                for (int j = 0; j < i; j++)
                    if (crew[j] == crew[i])
                        throw new ArgumentException("A crew cannot repeat a carrier.", name);
            }
        }

        /// <summary>
        /// Takes the unit's position among earlier units of its side and picks that entry of the
        /// side's crew. For example, if units 0 and 2 are on one side, unit 2 is position 1.
        /// Positions beyond the crew's length keep the fallback kind.
        /// </summary>
        private CarrierKind RosterKind(int unit, CarrierKind legacy)
        {
            if (selectedCrews == null) return legacy;
            int side = SideOf(unit), position = 0;
            for (int p = 0; p < unit; p++) if (SideOf(p) == side) position++;
            var crew = selectedCrews[side];
            return position < crew.Length ? crew[position] : legacy;
        }
        /// <summary>
        /// Clears every height-function fall speed and the elimination notice at the start of each
        /// duel.
        /// </summary>
        private void ResetSupport()
        {
            Array.Clear(supportVelocity, 0, supportVelocity.Length);
            supportNotice = "";
        }
        /// <summary>
        /// The notice from the latest elimination is appended to later status lines until the next
        /// duel resets it.
        /// </summary>
        private string WithSupportNotice(string message)
        {
            return supportNotice.Length == 0 ? message :
                message + " · " + supportNotice;
        }
        /// <summary>
        /// Knocks a living unit out and records who was lost and why. Units already out are
        /// ignored, so a second cause never overwrites the first notice.
        /// </summary>
        private void EliminateUnsupported(int unit, string reason)
        {
            if (!Living(unit)) return;
            hp[unit] = 0f;
            teams.KnockOut(unit);
            ActionVersion++;
            supportNotice = kinds[unit] + " / " + SideLabel(SideOf(unit)) + " " + reason;
            Status = WithSupportNotice("Route lost");
        }
        /// <summary>
        /// Layered: nothing may be falling and every living body must be grounded. Height function:
        /// every living unit must have zero fall speed and rest within 0.001 of the surface.
        /// </summary>
        private bool SupportSettled()
        {
            if (LayeredModel != null)
            {
                if (LayeredModel.FallingCount != 0) return false;
                for (int i = 0; i < UnitCount; i++)
                    if (Living(i) && !layeredBodies[i].Grounded) return false;
                return true;
            }
            for (int unit = 0; unit < UnitCount; unit++)
            {
                if (!Living(unit)) continue;
                if (supportVelocity[unit] != 0f ||
                    Mathf.Abs(CarrierPosition(unit).y - heightAt(CarrierPosition(unit).x)) > 0.001f)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Moves falling bodies and then checks whether a Ready turn must pause. On the
        /// height-function path each living unit is, in order: eliminated if out of bounds or its
        /// support is invalid, eliminated below -10, eliminated if buried more than 0.3 under the
        /// surface, held if resting on the surface, or otherwise dropped under gravity.
        /// </summary>
        private void UpdateSupport(float dt)
        {
            if (LayeredModel != null) StepLayeredSupport(dt);
            else
            {
                for (int unit = 0; unit < UnitCount; unit++)
                {
                    if (!Living(unit)) continue;
                    Vector3 position = CarrierPosition(unit);
                    // Out-of-range units are checked before heightAt is read, so heightAt is never
                    // called with a non-finite or off-map x.
                    if (!MM2Ballistics.Finite(position.x) || !MM2Ballistics.Finite(position.y) ||
                        position.x < 0f || position.x > MM2HeightfieldTerrain.Width ||
                        position.y > 32f)
                    {
                        EliminateUnsupported(unit, "lost the route (invalid position)");
                        continue;
                    }
                    float support = heightAt(position.x);
                    if (!MM2Ballistics.Finite(support))
                    {
                        EliminateUnsupported(unit, "lost the route (invalid support)");
                    }
                    else if (position.y < -10f)
                    {
                        EliminateUnsupported(unit, "fell out of the route");
                    }
                    else if (support > position.y + 0.3f)
                    {
                        EliminateUnsupported(unit, "caught in terrain");
                    }
                    else if (position.y <= support + 0.001f && support <= position.y + 0.001f)
                    {
                        supportVelocity[unit] = 0f;
                    }
                    else
                    {
                        // Free fall for one step uses y + v·dt − ½·g·dt², then v loses g·dt. From
                        // rest the first step drops ½·g·dt².
                        float fallen = position.y +
                            supportVelocity[unit] * dt - 0.5f * MM2Ballistics.Gravity * dt * dt;
                        supportVelocity[unit] -= MM2Ballistics.Gravity * dt;
                        // A unit that starts above the surface and would pass through it this step
                        // is snapped onto it with zero speed.
                        if (position.y >= support - 0.001f && fallen <= support)
                        {
                            fallen = support;
                            supportVelocity[unit] = 0f;
                        }
                        carriers[unit].transform.position =
                            new Vector3(position.x, fallen, position.z);
                    }
                }
            }
            SyncSolidMesh();
            // A Ready turn switches to walk-style settling if something is still falling, the
            // active carrier died or a winner emerged. Pointer aiming is cancelled so a drag
            // cannot fire mid-fall.
            if (state == State.Ready &&
                (!SupportSettled() || !Living(ActivePlayer) || teams.Winner != -1))
            {
                state = State.Settling;
                settlingAfterWalk = true;
                settleTime = 0f;
                PointerAimHeld = PointerAimArmed = false;
                ActionVersion++;
                Status = WithSupportNotice("Finding the next floor");
            }
        }

        public int ActivePlayer { get; private set; }
        public int TurnNumber { get; private set; }
        public bool IsFlying { get { return state == State.Flight; } }
        public bool IsFinished { get { return state == State.Finished; } }
        public float AimDegrees { get { return angles[ActivePlayer]; } }
        public float Power { get { return powers[ActivePlayer]; } }
        public int ShotsFired { get; private set; }
        public int ImpactsResolved { get; private set; }
        public Vector2 LastImpact { get; private set; }
        public string Phase { get { return state.ToString(); } }
        public float MovesRemaining { get; private set; }
        // -4..+4.
        public int WindLevel { get; private set; }
        /// <summary>
        /// The forecast acceleration for the current wind level, used by the aim guide and
        /// forecast. Shots copy it into ShotWind when fired.
        /// </summary>
        public float Wind { get { return MM2SolarWind.Acceleration(WindLevel); } }
        // The wind fixed when the current carrier's shot left its hand. Kept
        // separate from Wind so changing the forecast cannot redirect an
        // already-created projectile.
        public float ShotWind { get; private set; }
        public int ShotWindTurn { get; private set; }
        /// <summary>
        /// Only allowed while Ready. Levels outside -4..4 return false. Setting the same level
        /// again returns true without bumping ActionVersion.
        /// </summary>
        public bool SetWindLevel(int level)
        {
            if (state != State.Ready || level < -4 ||
                level > 4) return false;
            if (WindLevel != level)
            {
                WindLevel = level;
                ActionVersion++;
            }
            return true;
        }
        public int MatchId { get; private set; }
        /// <summary>
        /// Bumped on state changes the HUD or computer player react to. ComputerAction rejects
        /// callbacks captured under an older value.
        /// </summary>
        public int ActionVersion { get; private set; }
        public bool Solo { get; private set; }
        public bool PreferHumanOnRight { get; set; }
        public bool HumanOnRight { get; private set; }
        /// <summary>
        /// A negative owner marks a computer-controlled unit.
        /// </summary>
        public bool IsComputerTurn { get { return teams.Owner(ActivePlayer) < 0; } }
        public int TeamSize { get { return teams.Size; } }
        public int UnitCount { get { return teams.Count; } }
        public int HumanCount { get { return teams.Humans; } }
        public int ActiveSide { get { return teams.Side(ActivePlayer); } }
        public int ActiveOwner { get { return teams.Owner(ActivePlayer); } }
        public int SideOf(int unit) { return teams.Side(unit); }
        public int OwnerOf(int unit) { return teams.Owner(unit); }
        public bool Living(int unit) { return teams.Alive(unit); }
        public bool CanShotAffect(int firingUnit, int targetUnit)
        {
            return Living(targetUnit) &&
                   MM2TeamInteraction.ShotAffects(firingUnit, targetUnit, TeamSize);
        }
        public int LivingOnSide(int side) { return teams.Living(side); }
        public int InputOwner { get; private set; }
        /// <summary>
        /// Only the human count is kept, normalised by MM2PublicMatch.Humans. It takes effect at
        /// the next StartDuel.
        /// </summary>
        public void ConfigureTeams(int size, int humans)
        {
            configuredSize = 2;   // a match is two carriers per side, always
            configuredHumans = MM2PublicMatch.Humans(humans);
        }
        /// <summary>
        /// With more than one carrier per side, labels are "Team A" or "Team B". Single-carrier
        /// labels depend on Solo.
        /// </summary>
        public string SideLabel(int side)
        {
            if (TeamSize != 1) return "Team " + (side == 0 ? "A" : "B");
            return Solo ? (side == 0 ? "You" : "Computer") : "Player " + (side + 1);
        }
        public CarrierKind KindOf(int unit) { ValidatePlayer(unit); return kinds[unit]; }
        /// <summary>
        /// Compares squared distances to living units on the other side. The first closest unit
        /// wins ties, and -1 means none are left.
        /// </summary>
        public int NearestOpponent(int unit)
        {
            ValidatePlayer(unit);
            int best = -1; float bestDist = float.PositiveInfinity;
            for (int i = 0; i < UnitCount; i++)
            {
                if (SideOf(i) == SideOf(unit) || !Living(i)) continue;
                float d = (CarrierPosition(i) - CarrierPosition(unit)).sqrMagnitude;
                if (d < bestDist) { best = i; bestDist = d; }
            }
            return best;
        }
        /// <summary>
        /// The setter bumps ActionVersion only on a real change, so repeated assignments do not
        /// invalidate pending computer actions.
        /// </summary>
        public bool MenuOpen { get { return menuOpen; } set { if (menuOpen != value) { menuOpen = value; ActionVersion++; } } }
        public bool InputBlocked { get { return inputBlocked; } set { if (inputBlocked != value) { inputBlocked = value; ActionVersion++; } } }
        internal bool TurnReady => !MenuOpen && !InputBlocked && state == State.Ready;
        /// <summary>
        /// Returns the active unit only when the component is enabled, the turn is Ready and
        /// unblocked, a turn has begun, the unit is alive with health above zero and its carrier is
        /// active in the hierarchy. Otherwise it returns -1.
        /// </summary>
        public int ActionableUnit
        {
            get
            {
                int unit = ActivePlayer;
                if (!isActiveAndEnabled || !TurnReady || TurnNumber <= 0 || unit < 0 || unit >= UnitCount ||
                    !Living(unit) || Health(unit) <= 0f) return -1;
                var carrier = carriers[unit];
                return carrier != null && carrier.activeInHierarchy ? unit : -1;
            }
        }
        public bool CanAct
        {
            get
            {
                if (!TurnReady || !Living(ActivePlayer)) return false;
                // A replay re-runs these with human authority the remote
                // seat owns, so it must not be gated on `computerInput`.
                if (networkReplay) return true;
                // Computer turns act only from inside ComputerAction. Human turns need the
                // selected owner to match the unit's owner, and online also need
                // NetworkInputAllowed.
                return IsComputerTurn ? computerInput : InputOwner == ActiveOwner && NetworkInputAllowed;
            }
        }
        /// <summary>
        /// Multi-unit labels add the owner and the unit's slot on its side. For example, unit 3
        /// owned by human 1 with TeamSize 2 on side B reads "Team B / P2 · 2".
        /// </summary>
        public string PlayerLabel(int player)
        {
            ValidatePlayer(player);
            return TeamSize == 1 ? SideLabel(SideOf(player)) :
                SideLabel(SideOf(player)) + (OwnerOf(player) < 0 ? " / CPU" : " / P" + (OwnerOf(player) + 1)) + " · " + (player % TeamSize + 1);
        }
        /// <summary>
        /// Fails for owners outside the human range, while a pointer drag is held or outside Ready.
        /// </summary>
        public bool SelectInputOwner(int owner)
        {
            if (owner < 0 || owner >= HumanCount || PointerAimHeld || state != State.Ready) return false;
            InputOwner = owner;
            ActionVersion++;
            return true;
        }
        /// <summary>
        /// Solo sets one configured human and otherwise two. The change takes effect at the next
        /// StartDuel.
        /// </summary>
        public void SetSolo(bool value)
        {
            if (Solo == value) return;
            Solo = value;
            configuredHumans = value ? 1 : 2;
            ActionVersion++;
        }
        /// <summary>
        /// Runs the callback only if the match, turn and ActionVersion captured by the caller still
        /// match and a computer turn is actionable. computerInput is cleared even if the callback
        /// throws.
        /// </summary>
        internal bool ComputerAction(int match, int turn, int version, Action action)
        {
            if (!isActiveAndEnabled || !IsComputerTurn || !TurnReady || MatchId != match ||
                TurnNumber != turn || ActionVersion != version) return false;
            computerInput = true;
            try { action(); return true; } finally { computerInput = false; }
        }
        public MM2LayoutKind Layout { get { return scene != null && scene.Terrain != null ? scene.Terrain.Layout : MM2LayoutKind.Default; } }
        public CarrierKind LeftKind { get; private set; }
        public Camera ArenaCamera { get { return scene != null ? scene.SceneCamera : null; } }
        /// <summary>
        /// Returns -1 while aim uses the angle/power setting, otherwise the drag speed as a
        /// fraction of MaxLaunchSpeed. For example, 11.5 gives 0.5.
        /// </summary>
        public float DragStrength
        {
            get
            {
                float speed = dragSpeeds[ActivePlayer];
                return speed < 0f ? -1f : speed / MaxLaunchSpeed;
            }
        }
        /// <summary>
        /// A negative drag speed means the launch comes from angle and power via
        /// MM2Ballistics.Launch. Otherwise the aim direction is scaled by the stored drag speed.
        /// </summary>
        public Vector2 LaunchVelocity
        {
            get
            {
                float speed = dragSpeeds[ActivePlayer];
                return speed < 0f ? MM2Ballistics.Launch(AimDegrees, Power, Facing(ActivePlayer)) :
                    MM2Ballistics.Direction(AimDegrees, Facing(ActivePlayer)) * speed;
            }
        }
        public Vector2 LastLaunchVelocity { get; private set; }
        public Vector2 GuideVelocity { get { return guideVelocity; } }
        public bool PointerAimHeld { get; internal set; }
        internal bool RemoteOwnsInput { get; set; }
        public bool PointerAimArmed { get; internal set; }
        public int GuideTraces { get; private set; }
        public int GuideFrame { get; private set; } = -1;
        public int GuideVisibleDashes { get; private set; }
        public float Health(int player) { ValidatePlayer(player); return hp[player]; }
        public GameObject CarrierObject(int player)
        { ValidatePlayer(player); return carriers[player]; }
        public Vector3 CarrierPosition(int player)
        {
            ValidatePlayer(player);
            return carriers[player] == null ? Vector3.zero : carriers[player].transform.position;
        }
        /// <summary>
        /// The nominal muzzle sits one unit ahead in the facing direction at body-center height,
        /// plus 1.25 along the aim direction. It is then pulled back if layered terrain is in the
        /// way.
        /// </summary>
        public Vector3 MuzzlePosition
        {
            get
            {
                Vector2 dir = MM2Ballistics.Direction(AimDegrees, Facing(ActivePlayer));
                Vector3 nominal = CarrierPosition(ActivePlayer) + new Vector3(Facing(ActivePlayer), MM2BodyGeometry.CenterHeight, 0f) + new Vector3(dir.x, dir.y, 0f) * 1.25f;
                return ClampLayeredMuzzle(CarrierPosition(ActivePlayer), nominal);
            }
        }

        void ValidatePlayer(int player)
        {
            if (player < 0 || player >= UnitCount) throw new ArgumentOutOfRangeException("player");
        }

        /// <summary>
        /// Restores any camera viewport taken by an earlier Initialize before taking the new
        /// scene's. It then ensures an MM2Hud and an MM2DragLaunch exist on this object and starts
        /// the first duel.
        /// </summary>
        public void Initialize(MM2Scene suppliedScene)
        {
            if (suppliedScene == null || suppliedScene.Terrain == null)
                throw new ArgumentException("Moonmail 2 needs a scene with initialized terrain.", "suppliedScene");
            RestoreCamera();
            scene = suppliedScene;
            heightAt = scene.Terrain.HeightAt;
            if (scene.SceneCamera != null)
            {
                previousCameraRect = scene.SceneCamera.rect;
                ownsCameraRect = true;
                scene.SceneCamera.rect = MM2WindowLayout.NormalizedViewport(Screen.width, Screen.height);
            }
            MM2Hud hud = GetComponent<MM2Hud>();
            if (hud == null) hud = gameObject.AddComponent<MM2Hud>();
            hud.Initialize(this);
            if (GetComponent<MM2DragLaunch>() == null) gameObject.AddComponent<MM2DragLaunch>();
            dragInput = GetComponent<MM2DragLaunch>();
            StartDuel();
        }


        /// <summary>
        /// Rebuilds the whole match: it resolves and reloads the arena, destroys old carriers and
        /// effects, resets terrain, rebuilds teams and bodies, spawns carriers with fresh aim and
        /// health, and enters Ready on turn 1. During an online match (outside StartNetworkMatch)
        /// it only sets a status and returns.
        /// </summary>
        public void StartDuel(
            CarrierKind left = CarrierKind.Post, CarrierKind right = CarrierKind.Cargo)
        {
            if (NetworkBlocksRestart()) return;
            // A match always fields a full two-carrier crew per side.
            configuredSize = 2;
            configuredHumans = MM2PublicMatch.Humans(configuredHumans);
            if (scene == null || scene.Terrain == null)
                throw new InvalidOperationException("Call Initialize(scene) first.");
            if (!Enum.IsDefined(typeof(CarrierKind), left) ||
                !Enum.IsDefined(typeof(CarrierKind), right))
                throw new ArgumentOutOfRangeException("Unknown carrier kind.");
            // Resolve the selected suite cell before the arena is reloaded,
            // substituting another cell for an offline match where offered.
            string cell = null;
            try
            {
                if (MM2TerrainSelection.SuiteAvailable(
                        scene.SelectedArenaId, scene.SelectedTerrain))
                    cell = MM2TerrainSelection.CellId(
                        scene.SelectedArenaId, scene.SelectedTerrain);
            }
            catch (Exception) { /* no suite for this selection */ }
            string substitute;
            MM2TerrainKind substituteTerrain;
            string substituteArena;
            string suffix;
            // Substitution happens only offline, because both online seats must load exactly the
            // session's arena.
            if (!IsNetworkMatch &&
                MM2Spacing.SubstituteForSelected(cell, out substitute) &&
                MM2ArenaSuiteProof.TrySplit(substitute, out substituteArena,
                    out suffix, out substituteTerrain))
            {
                scene.SelectedArenaId = substituteArena;
                scene.SelectedTerrain = substituteTerrain;
                cell = substitute;
            }
            MM2Spacing.BeginArenaLoad(IsNetworkMatch, cell);
            string reloadError;
            // A failed reload reverts the load bookkeeping begun just above and throws, leaving
            // the previous carriers in place.
            if (!scene.ReloadArena(out reloadError))
            {
                MM2Spacing.RevertArenaLoad();
                throw new InvalidOperationException(reloadError);
            }
            heightAt = scene.Terrain.HeightAt;
            state = State.Uninitialized;
            // A new MatchId invalidates pending ComputerAction callbacks and forces the aim guide
            // to rebuild.
            MatchId++;
            ActionVersion++;
            CancelEffects();
            for (int unit = 0; unit < carriers.Length; unit++)
            {
                if (carriers[unit] != null)
                {
                    carriers[unit].SetActive(false);
                    Destroy(carriers[unit]);
                }
                carriers[unit] = null;
            }
            // The reset follows LayeredModel's source priority. With no layered source, the
            // height-function terrain is reset.
            if (scene.Suite != null) scene.Suite.ResetTerrain();
            else if (scene.ApprovedLayouts != null) scene.ApprovedLayouts.ResetTerrain();
            else if (scene.Boulder != null) scene.Boulder.ResetTerrain();
            else if (scene.Layered == null) scene.Terrain.ResetTerrain();
            else scene.Layered.ResetTerrain();
            LeftKind = left;
            RightKind = right;
            effectRoot = new GameObject("MM2 duel effects");
            effectRoot.transform.SetParent(transform, false);

            // Teams are rebuilt from the configured values, so Solo and HumanOnRight are
            // re-derived here rather than carried over.
            teams = new MM2Teams(configuredSize, configuredHumans);
            Solo = configuredHumans == 1;
            HumanOnRight = MM2Handedness.HumanStartsRight(Solo, network != null, PreferHumanOnRight);
            ResetSupport();
            MM2LayeredSpawn[] layeredSpawns = InitializeLayeredBodies();
            // Spawn x values come from the layered spawns, an approved ridge, the layout's own
            // support function, fixed positions 6 and 39 for single carriers, or a default
            // builder, in that order of preference.
            float[] approvedSpawns = layeredSpawns != null ? null :
                scene.Terrain.ApprovedRidge ? MM2ApprovedRidge.Spawns(TeamSize) :
                scene.Terrain.Layout != MM2LayoutKind.Default ?
                    MM2TeamSpawns.Build(TeamSize, scene.Terrain.SpawnSupportAt) :
                TeamSize == 1 ? new[] { 6f, 39f } : MM2TeamSpawns.Build(TeamSize, heightAt);
            SpawnXs = new float[UnitCount];
            for (int unit = 0; unit < UnitCount; unit++)
                SpawnXs[unit] = layeredSpawns == null ?
                    approvedSpawns[MM2Handedness.SpawnSource(unit, TeamSize, HumanOnRight)] :
                    layeredSpawns[unit].X;
            for (int unit = 0; unit < UnitCount; unit++)
            {
                // Each side's first unit takes the left or right kind. Other units take (slot +
                // side × 2) mod 4 as a kind, unless a selected crew overrides it. For example,
                // slot 1 on side 1 gives kind index 3.
                kinds[unit] = RosterKind(unit, unit % TeamSize == 0 ? SideOf(unit) == 0 ? left : right :
                    (CarrierKind)((unit % TeamSize + SideOf(unit) * 2) % 4));
                var spawn = layeredSpawns != null ?
                    new Vector3(layeredSpawns[unit].X, layeredSpawns[unit].Y, 0f) :
                    GroundPosition(SpawnXs[unit]);
                carriers[unit] = scene.CreateCarrier(
                    kinds[unit], spawn,
                    MM2Handedness.SideFacesRight(SideOf(unit), HumanOnRight));
                if (carriers[unit] == null) throw new InvalidOperationException("CreateCarrier must return a carrier root.");
                // Every carrier starts at 100 health, 45° and power 80, with drag speed -1 meaning
                // angle/power aim.
                hp[unit] = 100f; angles[unit] = 45f; powers[unit] = 80f; dragSpeeds[unit] = -1f;
                carriers[unit].name = PlayerLabel(unit) + " / " + kinds[unit];
            }
            PointerAimHeld = false;
            PointerAimArmed = false;
            ActivePlayer = 0;
            InputOwner = teams.Owner(0);
            TurnNumber = 1;
            // Wind depends only on the seed and turn number, so both online seats derive the same
            // level without sending it.
            WindLevel = MM2SolarWind.LevelForTurn(Seed, TurnNumber);
            ShotWind = 0f;
            ShotWindTurn = 0;
            Winner = -1;
            ShotsFired = 0;
            ImpactsResolved = 0;
            LastImpact = Vector2.zero;
            MovesRemaining = WalkBudget;
            flightTime = accumulator = settleTime = 0f;
            FaceEachOther();
            state = State.Ready;
            scene.ResetArenaPresentation();
            if (aimGuide != null) foreach (var dash in aimGuide) if (dash != null) dash.enabled = false;
            Status = PlayerLabel(0) + ", make a delivery";
            // The layout name is appended only for non-default height-function layouts.
            if (Layout != MM2LayoutKind.Default && LayeredModel == null)
                Status += " · " + MM2Layout.Label(Layout);
        }

        /// <summary>
        /// Clamps the angle to 10..80 and power to 10..100. It switches back to angle/power aim by
        /// clearing the drag speed to -1.
        /// </summary>
        public void SetAim(float degrees, float power)
        {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(power)) return;
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = Mathf.Clamp(power, 10f, 100f);
            dragSpeeds[ActivePlayer] = -1f;
        }
        /// <summary>
        /// Strength is clamped to 0..1 and scaled by MaxLaunchSpeed. For example, 0.5 gives speed
        /// 11.5, with power set to its ballistic equivalent.
        /// </summary>
        public void SetDragAim(float degrees, float strength)
        {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(strength)) return;
            float speed = MaxLaunchSpeed * Mathf.Clamp01(strength);
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = MM2Ballistics.EquivalentPower(speed);
            dragSpeeds[ActivePlayer] = speed;
        }
        /// <summary>
        /// Power is clamped to 20..100 and mapped linearly to speed. For example, 50 gives 23 × 50
        /// / 100 = 11.5.
        /// </summary>
        public void SetOriginalDragAim(float degrees, float power)
        {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(power)) return;
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = Mathf.Clamp(power, 20f, 100f);
            dragSpeeds[ActivePlayer] = MaxLaunchSpeed * powers[ActivePlayer] / 100f;
        }
        /// <summary>
        /// Projects all eight bounding-box corners of each enabled, visible mesh renderer of the
        /// active carrier and uses the center of the screen rectangle as the anchor. It fails if
        /// any corner is behind the camera. bodyPixels is the on-screen height of 2.2 world units,
        /// scaled.
        /// </summary>
        public bool TryDragAnchor(out Vector2 anchor, out float bodyPixels, out int facing)
        {
            anchor = Vector2.zero; bodyPixels = 0f; facing = Facing(ActivePlayer);
            Camera camera = ArenaCamera; GameObject carrier = carriers[ActivePlayer];
            if (!TurnReady || camera == null || carrier == null) return false;
            Vector2 lower = Vector2.zero, upper = Vector2.zero; bool has = false;
            anchorRenderers.Clear();
            carrier.GetComponentsInChildren(false, anchorRenderers);
            foreach (Renderer renderer in anchorRenderers)
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                if (!renderer.enabled || renderer.forceRenderingOff ||
                    !renderer.gameObject.activeInHierarchy ||
                    (camera.cullingMask & 1 << renderer.gameObject.layer) == 0) continue;
                Bounds b = renderer.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index choose the minus or plus extent on x, y
                    // and z respectively.
                    Vector3 point = camera.WorldToScreenPoint(b.center +
                        Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                            (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (point.z <= 0f) return false;
                    Vector2 p = point; if (!has) { lower = upper = p; has = true; }
                    else { lower = Vector2.Min(lower, p); upper = Vector2.Max(upper, p); }
                }
            }
            if (!has) return false;
            Vector3 root = carrier.transform.position;
            bodyPixels = Mathf.Abs(camera.WorldToScreenPoint(root + Vector3.up * 2.2f).y -
                camera.WorldToScreenPoint(root).y) * MM2CameraFraming.PullPixelScale;
            anchor = (lower + upper) * 0.5f;
            return bodyPixels > 0f && MM2Ballistics.Finite(anchor.x) && MM2Ballistics.Finite(anchor.y);
        }

        /// <summary>
        /// Casts the screen anchor back onto the z plane through the carrier's root and stores the
        /// offset from the root, so later frames can follow the same body point as the carrier
        /// moves.
        /// </summary>
        internal bool TryLatchDragAnchor(Vector2 anchor, out int unit,
            out Vector3 rootOffset)
        {
            unit = ActivePlayer;
            rootOffset = Vector3.zero;
            Camera camera = ArenaCamera;
            GameObject carrier = carriers[ActivePlayer];
            if (camera == null || carrier == null ||
                !MM2Ballistics.Finite(anchor.x) || !MM2Ballistics.Finite(anchor.y))
                return false;
            Vector3 root = carrier.transform.position;
            Ray ray = camera.ScreenPointToRay(
                new Vector3(anchor.x, anchor.y, 0f));
            Plane gameplayPlane = new Plane(Vector3.forward, root);
            float playerDistance;
            if (!gameplayPlane.Raycast(ray, out playerDistance)) return false;
            rootOffset = ray.GetPoint(playerDistance) - root;
            return MM2Ballistics.Finite(rootOffset.x) &&
                   MM2Ballistics.Finite(rootOffset.y) &&
                   MM2Ballistics.Finite(rootOffset.z);
        }

        /// <summary>
        /// Reprojects a latched offset for the still-active unit. Facing falls back to 1 when the
        /// unit index is out of range.
        /// </summary>
        internal bool TryHeldDragAnchor(int unit, Vector3 rootOffset,
            out Vector2 anchor, out float bodyPixels, out int facing)
        {
            anchor = Vector2.zero; bodyPixels = 0f;
            facing = unit >= 0 && unit < UnitCount ? Facing(unit) : 1;
            Camera camera = ArenaCamera;
            if (!TurnReady || camera == null || unit != ActivePlayer ||
                carriers[unit] == null) return false;
            Vector3 root = carriers[unit].transform.position;
            Vector3 point = camera.WorldToScreenPoint(root + rootOffset);
            if (point.z <= 0f) return false;
            anchor = point;
            bodyPixels = Mathf.Abs(camera.WorldToScreenPoint(
                root + Vector3.up * 2.2f).y - camera.WorldToScreenPoint(root).y) *
                MM2CameraFraming.PullPixelScale;
            return bodyPixels > 0f && MM2Ballistics.Finite(anchor.x) &&
                MM2Ballistics.Finite(anchor.y);
        }

        // Render-only copy of the same simulated steps the shot physically
        // uses, sampled once per rendered frame until the arc hits terrain or
        // a carrier.
        internal int ForecastOriginalDragArc(Vector3[] points, float z)
        {
            // Points are spaced 1/60 s apart. Each interval is swept in sub-steps of at most Step,
            // so it matches the real flight's 1/120 s segments. The result is the number of points
            // written before the first terrain or carrier hit.
            if (!CanAct || !PointerAimArmed || points == null) return 0;
            Vector2 origin = MuzzlePosition, velocity = LaunchVelocity;
            float wind = Wind;
            int used = 0;
            float t = 0f;
            for (int i = 1; i <= points.Length; i++)
            {
                float end = i * 0.016666668f;
                while (t < end - 0.000001f)
                {
                    float next = Mathf.Min(end, t + Step);
                    Vector2 a = MM2Ballistics.Position(origin, velocity, t, wind);
                    Vector2 b = MM2Ballistics.Position(origin, velocity, next, wind);
                    float d;
                    if (SweepGround(a, b, out d)) return used;
                    for (int unit = 0; unit < UnitCount; unit++)
                        if (CanShotAffect(ActivePlayer, unit) &&
                            MM2BodyGeometry.SweepShot(a, b, CarrierPosition(unit),
                                unit == ActivePlayer, out d)) return used;
                    t = next;
                }
                Vector2 p = MM2Ballistics.Position(origin, velocity, end, wind);
                points[used++] = new Vector3(p.x, p.y, z);
            }
            return used;
        }
        /// <summary>
        /// Copies the active carrier's aim triple so it can be written back with RestoreAim.
        /// RestoreAim is ignored unless the carrier can act.
        /// </summary>
        internal AimSnapshot CaptureAim()
        {
            return new AimSnapshot
            {
                angle = angles[ActivePlayer], power = powers[ActivePlayer],
                speed = dragSpeeds[ActivePlayer]
            };
        }
        internal void RestoreAim(AimSnapshot aim)
        {
            if (!CanAct) return;
            angles[ActivePlayer] = aim.angle; powers[ActivePlayer] = aim.power;
            dragSpeeds[ActivePlayer] = aim.speed;
        }

        /// <summary>
        /// Layered terrains walk through MoveLayered. Otherwise x is clamped to the budget, the
        /// 1..47 range and 2.1 from blocking units, then walked in 0.08 sub-steps that stop at any
        /// height change greater than 0.3. In either case the raw request is what goes to the other
        /// seat.
        /// </summary>
        public void MoveActive(float direction)
        {
            if (!CanAct || !MM2Ballistics.Finite(direction) || Mathf.Abs(direction) < 0.00001f) return;
            if (LayeredModel != null)
            {
                MoveLayered(direction);
                NetworkRecordMove(direction);
                return;
            }
            Vector3 from = CarrierPosition(ActivePlayer);
            float request = Mathf.Clamp(direction, -MovesRemaining, MovesRemaining);
            float minimumX = 1f, maximumX = 47f;
            for (int other = 0; other < UnitCount; other++)
            {
                if (!Living(other) || !MM2TeamInteraction.BlocksMovement(ActivePlayer, other, TeamSize)) continue;
                float otherX = CarrierPosition(other).x;
                if (otherX < from.x) minimumX = Mathf.Max(minimumX, otherX + 2.1f);
                else maximumX = Mathf.Min(maximumX, otherX - 2.1f);
            }
            float destinationX = Mathf.Clamp(from.x + request, minimumX, maximumX), approvedX = from.x;
            // For example, a 1-unit walk takes ceil(1 / 0.08) = 13 sub-steps. A zero-length walk
            // still takes one.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(destinationX - from.x) / 0.08f));
            for (int step = 1; step <= steps; step++)
            {
                float x = Mathf.Lerp(from.x, destinationX, (float)step / steps);
                if (Mathf.Abs(heightAt(x) - heightAt(approvedX)) > 0.3f) break;
                approvedX = x;
            }
            // Only the distance actually approved is charged against MovesRemaining.
            MovesRemaining = Mathf.Max(0f, MovesRemaining - Mathf.Abs(approvedX - from.x));
            carriers[ActivePlayer].transform.position = GroundPosition(approvedX);
            FaceEachOther();
            NetworkRecordMove(direction);
        }

        /// <summary>
        /// Refuses while a pointer drag is held, when the launch speed is zero or when the team
        /// layer rejects the shot. On success it captures origin, velocity and wind, enters Flight,
        /// creates the parcel visual and reports the shot online.
        /// </summary>
        public bool Fire()
        {
            if (!CanAct || PointerAimHeld) return false;
            Vector2 launch = LaunchVelocity;
            if (launch.sqrMagnitude <= 0f) return false;
            // Computer shots are committed under owner -1.
            if (!teams.CommitShot(IsComputerTurn ? -1 : InputOwner)) return false;
            shooter = ActivePlayer;
            shotOrigin = MuzzlePosition;
            shotVelocity = LastLaunchVelocity = launch;
            // The wind is copied here, so later SetWindLevel calls cannot bend a parcel already in
            // flight.
            ShotWind = Wind; ShotWindTurn = TurnNumber;
            flightTime = accumulator = 0f;
            state = State.Flight; ShotsFired++; Status = "Special delivery in flight";
            var parcel = new GameObject("Moonmail parcel"); parcel.transform.SetParent(effectRoot.transform, false);
            shot = parcel.AddComponent<MM2ShotVisual>();
            shot.Initialize(Accents[SideOf(shooter)]); shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0f), new Vector3(shotVelocity.x, shotVelocity.y, 0f));
            NetworkFired();
            return true;
        }

        void Update()
        {
            // The frame time is capped at 0.1 s, so a hitch cannot push a large jump into the
            // simulation.
            if (state == State.Uninitialized || MenuOpen) return;
            if (!NetworkAdvance(Mathf.Min(Time.deltaTime, 0.1f))) AdvanceSimulation(Mathf.Min(Time.deltaTime, 0.1f));
            ReadKeyboard();
        }

        private void AdvanceSimulation(float dt)
        {
            // Support runs first each step. A layered Settling phase then finishes through
            // FinishSupportSettling and skips the flight and height-function settle branches.
            if (state == State.Uninitialized || state == State.Finished || MenuOpen || dt <= 0f) return;
            UpdateSupport(dt);
            if (LayeredModel != null && state == State.Settling)
            {
                FinishSupportSettling(dt);
                return;
            }
            if (state == State.Flight)
            {
                // At most 16 Steps per call. Impact or a miss leaves Flight and ends the loop
                // early.
                accumulator += dt; int guard = 16;
                while (accumulator >= Step && state == State.Flight && guard-- > 0) { accumulator -= Step; SimulateShot(Step); }
            }
            else if (state == State.Settling)
            {
                settleTime += dt;
                // The height-function path settles no sooner than 0.65 s after entering Settling.
                if (settleTime >= 0.65f && SupportSettled()) FinishSupportTurn();
            }
        }

        void LateUpdate()
        {
            // The guide is rebuilt here only while no enabled MM2DragLaunch is present.
            if (dragInput == null || !dragInput.isActiveAndEnabled) RefreshAimGuide();
        }

        internal void RefreshAimGuide()
        {
            if (state == State.Uninitialized) return;
            if (aimGuide == null)
            {
                // Without the shader, no guide is built and the attempt repeats on the next call.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return;
                aimMaterial = new Material(shader) { name = "MM2 ivory aim guide" };
                aimMaterial.SetColor("_BaseColor", new Color(0.98f, 0.93f, 0.82f));
                aimGuide = new LineRenderer[12];
                for (int i = 0; i < aimGuide.Length; i++)
                {
                    var dash = new GameObject("Aim dash"); dash.transform.SetParent(transform, false);
                    var line = dash.AddComponent<LineRenderer>(); line.sharedMaterial = aimMaterial; line.positionCount = 2; line.useWorldSpace = true;
                    line.startWidth = line.endWidth = 0.045f; line.numCapVertices = 3; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    line.receiveShadows = false; aimGuide[i] = line;
                }
            }
            if (telemetry == null) telemetry = GetComponent<MM2ControlTelemetry>();
            Vector2 origin = MuzzlePosition, velocity = LaunchVelocity;
            float currentWind = Wind;
            bool ready = TurnReady && velocity.sqrMagnitude > 0f && !PointerAimHeld;
            // Nothing is rebuilt while the origin, velocity, wind, readiness, match, impact count
            // and terrain function all equal their cached values. Telemetry still records the
            // skipped frame.
            if (origin == guideOrigin && velocity == guideVelocity && currentWind == guideWind && ready == guideReady &&
                MatchId == guideMatch && ImpactsResolved == guideImpacts && heightAt == guideHeight)
            {
                if (telemetry != null)
                    telemetry.GuideLate(false, 0L, GuideVisibleDashes, velocity);
                return;
            }
            long guideStart = System.Diagnostics.Stopwatch.GetTimestamp();
            guideOrigin = origin; guideVelocity = velocity; guideWind = currentWind; guideReady = ready;
            guideMatch = MatchId; guideImpacts = ImpactsResolved;
            guideHeight = heightAt;
            GuideTraces++; GuideFrame = Time.frameCount; GuideVisibleDashes = 0;
            bool visible = ready;
            // Dash i spans t = 0.065·i to t + 0.027. The sweep starts 0.038 earlier, so
            // consecutive sweeps cover the arc without gaps. From the first dash that meets ground
            // onward, every dash is hidden.
            for (int i = 0; i < aimGuide.Length; i++)
            {
                float t = i * 0.065f;
                Vector2 a = MM2Ballistics.Position(origin, velocity, t, currentWind);
                Vector2 b = MM2Ballistics.Position(origin, velocity, t + 0.027f, currentWind);
                float fraction;
                Vector2 before = MM2Ballistics.Position(origin, velocity, Mathf.Max(0f, t - 0.038f), currentWind);
                if (visible && SweepGround(before, b, out fraction)) visible = false;
                aimGuide[i].enabled = visible;
                if (visible)
                {
                    GuideVisibleDashes++;
                    aimGuide[i].SetPosition(0, new Vector3(a.x, a.y, 0f));
                    aimGuide[i].SetPosition(1, new Vector3(b.x, b.y, 0f));
                }
            }
            if (telemetry != null)
                telemetry.GuideLate(true, System.Diagnostics.Stopwatch.GetTimestamp() - guideStart,
                    GuideVisibleDashes, velocity);
        }

        /// <summary>
        /// Keyboard input is ignored while a menu, block, pointer drag or remote owner holds input.
        /// R restarts unless a live computer turn is in progress. Aim turns at 30°/s, power changes
        /// at 35/s and walking runs at 2.5 units/s, so a 0.1 s frame walks 0.25.
        /// </summary>
        private void ReadKeyboard()
        {
            if (MenuOpen || InputBlocked || PointerAimHeld || RemoteOwnsInput) return;
            if ((!IsComputerTurn || IsFinished) && Input.GetKeyDown(KeyCode.R)) { StartDuel(LeftKind, RightKind); return; }
            if (!CanAct) return;
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float aim = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) -
                        (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            float power = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            if (aim != 0f || power != 0f) SetAim(AimDegrees + aim * 30f * dt, Power + power * 35f * dt);
            float move = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            MoveActive(move * 2.5f * dt);
            if (Input.GetKeyDown(KeyCode.Space)) Fire();
        }

        private void SimulateShot(float dt)
        {
            Vector2 before = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime, ShotWind);
            Vector2 after = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime + dt, ShotWind);
            // A fraction of 2 means no contact. Terrain and carrier sweeps each lower it, so the
            // earliest contact on the segment wins, and a carrier counts as hit only if it is
            // struck before the ground.
            float fraction = 2f; int directPlayer = -1; float hitFraction;
            if (SweepGround(before, after, out hitFraction)) fraction = hitFraction;
            for (int unit = 0; unit < UnitCount; unit++)
                if (CanShotAffect(shooter, unit) &&
                    MM2BodyGeometry.SweepShot(before, after,
                        CarrierPosition(unit), unit == shooter, out hitFraction) &&
                    hitFraction < fraction) { fraction = hitFraction; directPlayer = unit; }
            flightTime += dt;
            // Without wind, the velocity is the launch velocity minus gravity over time. With wind
            // it comes from MM2Ballistics.Velocity.
            Vector2 velocity = ShotWind == 0f ? shotVelocity + Vector2.down * (MM2Ballistics.Gravity * flightTime) :
                MM2Ballistics.Velocity(shotVelocity, flightTime, ShotWind);
            if (fraction <= 1f)
            {
                Vector2 impact = Vector2.Lerp(before, after, fraction);
                if (shot != null) shot.SetPose(new Vector3(impact.x, impact.y, 0f), velocity);
                ResolveImpact(impact, directPlayer);
            }
            else
            {
                if (shot != null) shot.SetPose(new Vector3(after.x, after.y, 0f), velocity);
                // A miss ends the visual and enters Settling without carving or damage.
                // ImpactsResolved is unchanged.
                if (MM2Ballistics.Missed(after, flightTime)) { FinishShotVisual(); state = State.Settling; settleTime = 0f; Status = "Missed the route. Passing the parcel"; }
            }
        }

        /// <summary>
        /// Applies splash damage to every unit the shooter may affect, unless layered cover shields
        /// it (a directly hit unit is never shielded). It then carves terrain, spawns debris and
        /// reports the outcome. A second call after leaving Flight does nothing.
        /// </summary>
        private void ResolveImpact(Vector2 point, int directPlayer)
        {
            if (state != State.Flight) return;
            ImpactsResolved++; LastImpact = point; state = State.Settling; settleTime = 0f;
            for (int unit = 0; unit < UnitCount; unit++)
                if (CanShotAffect(shooter, unit))
                {
                    float target = Vector2.Distance(point,
                        MM2BodyGeometry.Center(CarrierPosition(unit)));
                    if (directPlayer != unit && LayeredCoverBlocks(point,
                            MM2BodyGeometry.Center(CarrierPosition(unit)))) continue;
                    hp[unit] = Mathf.Max(0f, hp[unit] - MM2Ballistics.SplashDamage(
                        target, directPlayer == unit));
                    if (hp[unit] <= 0f) teams.KnockOut(unit);
                }
            FinishShotVisual();
            Vector3 center = new Vector3(point.x, point.y, 0f);
            MM2TurquoiseDestruction destruction = scene.Destruction;
            if (LayeredModel != null) CarveLayeredImpact(point, directPlayer);
            else
            {
                // The height-function crater is centred on the surface under the impact, with x
                // clamped into the terrain width.
                var carve = scene.Terrain.CarveMeasured(
                    new Vector3(Mathf.Clamp(point.x, 0f, MM2HeightfieldTerrain.Width), heightAt(Mathf.Clamp(point.x, 0f, MM2HeightfieldTerrain.Width)), 0f),
                    2.5f, 1.25f);
                // The same seed expression drives both destruction and debris, so both seats
                // produce the same effect.
                if (destruction != null) destruction.OnImpact(carve, Seed + ShotsFired * 7919);
            }
            // Root objects created while spawning debris are moved under effectRoot, so
            // CancelEffects removes them with the duel.
            var before = SnapshotRoots();
            if (scene.Suite != null)
            {
                var theme = scene.Suite.Theme;
                // Suite debris spawns at the projected point, and its floor function is shifted by
                // the same vertical offset the projection added.
                var origin = scene.Suite.Data.Project(point.x, point.y, -2f);
                var floorQuery = SuiteDebrisGround(point);
                var floorOffset = origin.y - point.y;
                MM2Impact.Spawn(origin, 2.5f, Seed + ShotsFired * 7919,
                    (x, z) => floorQuery(x, z) + floorOffset,
                    false, theme.Dark, theme.Light, theme.Dust);
            }
            else MM2Impact.Spawn(center, 2.5f, Seed + ShotsFired * 7919, SuiteDebrisGround(point), destruction == null &&
                LayeredModel == null, null, null, null);
            AdoptNewRoots(before); Status = directPlayer >= 0 ? "Signed, sealed. Direct delivery!" : "A little off the beaten path";
        }

        /// <summary>
        /// Ends a resolved turn. A decided match becomes Finished. Otherwise play passes to the
        /// team layer's next unit with a fresh wind level, walk budget and Ready state. The online
        /// report is sent last, after these fields have changed.
        /// </summary>
        private void CompleteTurn()
        {
            FaceEachOther();
            if (teams.Winner != -1)
            {
                state = State.Finished;
                // A team result of -2 is shown as a draw, with Winner set to -1.
                Winner = teams.Winner == -2 ? -1 : teams.Winner;
                Status = Winner < 0 ? "A shared delivery. It's a draw" : SideLabel(Winner) + (Solo && TeamSize == 1 && Winner == 0 ? " win the route" : " wins the route");
                Status = WithSupportNotice(Status);
                NetworkTurnCompleted();
                return;
            }
            // A zero drag speed does not carry over into the next turn; the
            // carrier starts adjustable again.
            for (int i = 0; i < UnitCount; i++) if (dragSpeeds[i] == 0f) dragSpeeds[i] = -1f;
            teams.Advance();
            ActivePlayer = teams.ActiveUnit;
            TurnNumber = teams.Turn;
            InputOwner = ActiveOwner;
            PointerAimHeld = false; PointerAimArmed = false;
            ActionVersion++;
            WindLevel = MM2SolarWind.LevelForTurn(Seed, TurnNumber);
            MovesRemaining = WalkBudget; state = State.Ready; Status = WithSupportNotice(PlayerLabel(ActivePlayer) + ", your parcel is ready");
            NetworkTurnCompleted();
        }
        /// <summary>
        /// A carrier faces its nearest living opponent, looking right when the opponent's x is
        /// equal or greater. With no opponents left, it faces its side's starting direction.
        /// </summary>
        private int Facing(int player)
        {
            int target = NearestOpponent(player);
            if (target >= 0) return CarrierPosition(target).x >= CarrierPosition(player).x ? 1 : -1;
            return MM2Handedness.SideFacesRight(SideOf(player), HumanOnRight) ? 1 : -1;
        }
        private Vector3 GroundPosition(float x) { return new Vector3(x, heightAt(x), 0f); }
        /// <summary>
        /// Facing right is a 0° yaw and facing left is 180°.
        /// </summary>
        private void FaceEachOther()
        {
            for (int unit = 0; unit < UnitCount; unit++)
                if (carriers[unit] != null)
                    carriers[unit].transform.rotation = Quaternion.Euler(0f, Facing(unit) > 0 ? 0f : 180f, 0f);
        }

        private HashSet<int> SnapshotRoots()
        {
            var ids = new HashSet<int>();
            foreach (var item in gameObject.scene.GetRootGameObjects()) ids.Add(item.GetInstanceID());
            return ids;
        }
        /// <summary>
        /// Root objects absent from the snapshot are reparented under effectRoot, keeping their
        /// world positions.
        /// </summary>
        private void AdoptNewRoots(HashSet<int> before)
        {
            foreach (var item in gameObject.scene.GetRootGameObjects())
                if (!before.Contains(item.GetInstanceID()) && item != effectRoot && effectRoot != null) item.transform.SetParent(effectRoot.transform, true);
        }
        private void FinishShotVisual()
        {
            if (shot == null) return;
            // Roots the visual creates when it finishes are adopted the same way as impact debris.
            var before = SnapshotRoots(); shot.Finish(); shot = null; AdoptNewRoots(before);
        }
        /// <summary>
        /// Dropping effectRoot also removes every adopted visual and piece of debris.
        /// </summary>
        private void CancelEffects()
        {
            shot = null;
            if (effectRoot != null) { effectRoot.SetActive(false); Destroy(effectRoot); effectRoot = null; }
        }
        private void RestoreCamera()
        {
            if (ownsCameraRect && scene != null && scene.SceneCamera != null) scene.SceneCamera.rect = previousCameraRect;
            ownsCameraRect = false;
        }
        /// <summary>
        /// Puts back the camera viewport and destroys the guide dashes, their material and the
        /// carriers this component created.
        /// </summary>
        void OnDestroy()
        {
            CancelEffects(); RestoreCamera();
            if (aimGuide != null) foreach (LineRenderer dash in aimGuide) if (dash != null) Destroy(dash.gameObject);
            if (aimMaterial != null) Destroy(aimMaterial);
            foreach (GameObject carrier in carriers) if (carrier != null) Destroy(carrier);
        }
        /// <summary>
        /// These per-unit arrays hold up to eight units.
        /// </summary>
        private readonly bool[] layeredAlive = new bool[8];
        private readonly Queue<MM2OnlineWire> netInbox =
            new Queue<MM2OnlineWire>();
        private readonly List<float> netMoves =
            new List<float>();
        /// <summary>
        /// NaN marks "nothing sent yet", since NaN never equals a real aim value.
        /// </summary>
        private float netSentAngle = float.NaN, netSentPower = float.NaN, netSentSpeed = float.NaN;
        public string NetworkEndReason { get; private set; } = "";
        private readonly float[] supportVelocity = new float[8];
        private string supportNotice = "";
        public int Winner { get; private set; } = -1;
        /// <summary>
        /// The default seed for offline play. StartNetworkMatch replaces it with the session's seed
        /// so wind and effects agree.
        /// </summary>
        public int Seed { get; private set; } = 20261101;
        private MM2Teams teams = new MM2Teams(2, 2);
        private int configuredSize = 2;
        private int configuredHumans = 2;
        public float[] SpawnXs { get; private set; } = new float[0];
        public CarrierKind RightKind { get; private set; } = CarrierKind.Cargo;
        public string Status { get; private set; } = "Preparing the route";

        private readonly float[] hp = new float[8];
        private readonly float[] angles = new float[8], powers = new float[8];
        private readonly CarrierKind[] kinds = new CarrierKind[8];
        private readonly float[] dragSpeeds = new float[8];
        private readonly GameObject[] carriers = new GameObject[8];
        /// <summary>
        /// -1 never matches a real match id or impact count, so the first refresh always builds the
        /// guide.
        /// </summary>
        private int guideMatch = -1, guideImpacts = -1;
        private readonly List<Renderer> anchorRenderers = new List<Renderer>(8);
        /// <summary>
        /// Parcel colours indexed by the shooter's side.
        /// </summary>
        private static readonly Color[] Accents = { new Color(0.4f, 0.85f, 0.81f), new Color(1f, 0.46f, 0.24f) };

        internal struct AimSnapshot
        {
            public float angle;
            public float power;
            public float speed;
        }

        /// <summary>
        /// Uninitialized until StartDuel completes. Ready allows aiming, walking and firing. Flight
        /// steps the parcel. Settling waits for bodies to land. Finished ends the match until a
        /// restart.
        /// </summary>
        private enum State
        {
            Uninitialized,
            Ready,
            Flight,
            Settling,
            Finished
        }
    }
}
