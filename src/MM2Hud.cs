/*
 * Draws the duel's heads-up display with IMGUI over the arena camera, and runs the hold-to-move
 * arrows for the active carrier. OnGUI scales the GUI matrix so all drawing happens in logical
 * units, computes the overlay layout from the camera's pixel rect, and lets Measure project each
 * carrier into a body rect and a health tag. It then draws the tags, turn marker, shot readout,
 * solar wind, gear button, move arrows, spacing notice, finish card and any open sheet, in that
 * order. Later steps reuse rects recorded by earlier ones in the same pass. Arrow presses start in
 * OnGUI, while Update follows the physical pointer, feeds MM2CarrierMoveButtons and spends its
 * output through duel.MoveActive. Public getters report what was last drawn, so other code such as
 * the camera's OwnsPointer check can query it.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2 {
// Play Mode presentation for the duel, drawn with IMGUI over the arena camera.
[DisallowMultipleComponent]
public sealed class MM2Hud : MonoBehaviour {
    public const string WindLabel = "Solar Wind";
    public const float WindRowFraction=.58f, ArrowSlot=216f;
    static readonly Color Ivory=new Color(.98f,.93f,.82f), Teal=new Color(.035f,.16f,.18f), Muted=new Color(.66f,.8f,.77f), Orange=new Color(1,.4f,.16f), Aqua=new Color(.35f,.83f,.76f);
    /// <summary>
    /// Holds 101 entries, so each index equals its value ("0%" to "100%"). Callers clamp to 0..100
    /// before indexing, and no new string is built per draw.
    /// </summary>
    static readonly string[] Percent = BuildTable(0, 100, "%");
    /// <summary>
    /// Indexed by the aim angle after ShotReadout rounds it and clamps it to 0..90.
    /// </summary>
    static readonly string[] Degrees = BuildTable(0, 90, "°");
    /// <summary>
    /// Indexed by MM2SolarWind.Strength, so that call must yield 0 to 4; index 0 reads "Calm".
    /// </summary>
    static readonly string[] StrengthWords = { "Calm", "Strength 1 of 4", "Strength 2 of 4", "Strength 3 of 4", "Strength 4 of 4" };
    static readonly Color Gold=new Color(.9137255f,.7019608f,.43137255f), MeterTrack=new Color(.025f,.1f,.12f), MeterIdle=new Color(.5f,.62f,.59f);
    /// <summary>
    /// Hints passed to GUIUtility.GetControlID, so the two arrow controls get IDs separate from
    /// other passive controls.
    /// </summary>
    static readonly int ArrowHintLeft = "MM2CarrierMoveLeft".GetHashCode(), ArrowHintRight = "MM2CarrierMoveRight".GetHashCode();
    static readonly Color ArrowLip=new Color(.7f,.24f,.08f), ArrowDisabledFace=new Color(.5f,.62f,.59f,.62f), ArrowDisabledInk=new Color(.035f,.16f,.18f,.55f);
    static readonly Color BatteryGreen=new Color(.36f,.86f,.42f), BatteryYellow=new Color(1f,.8f,.2f), BatteryRed=new Color(1f,.3f,.22f);
    static readonly Color PowerLight=new Color(1f,.78f,.52f), PowerDeep=new Color(1f,.42f,.1f);
    /// <summary>
    /// One entry per strength step, matching WindPercent: strength times 25.
    /// </summary>
    static readonly string[] WindPercentText = { "0%", "25%", "50%", "75%", "100%" };

    /// <summary>
    /// Stays at int.MinValue until SolarWind has drawn once.
    /// </summary>
    public int DrawnWindLevel { get; private set; } = int.MinValue;
    public float LastScale { get; private set; } = 1f;
    /// <summary>
    /// left and right are overwritten by Initialize. The GUIStyle fields stay null until
    /// BuildStyles runs inside OnGUI.
    /// </summary>
    MM2Duel duel; MM2DragLaunch drag; MM2RemoteDriver remote; CarrierKind left, right=CarrierKind.Cargo; GUIStyle text,small,button,fire,tagHp,tagKo,readoutBig,readoutSmall,windPct,sheetNote,finishTitle;
    /// <summary>
    /// Passed to GUI.SetNextControlName in Control, so keyboard focus on these buttons can be
    /// detected and ringed.
    /// </summary>
    const string IdRematch="hud-rematch", IdMenu="hud-menu";
    public bool Overlay { get { return true; } }
    /// <summary>
    /// Only a request to turn the overlay off is answered, with a warning; the overlay itself never
    /// changes.
    /// </summary>
    public void SetOverlay(bool value) { if (!value) Debug.LogWarning("MM2Hud: the outside rails were retired; controls float over the world edges."); }
    /// <summary>
    /// OnGUI draws nothing until this has supplied a duel.
    /// </summary>
    public void Initialize(MM2Duel value) { duel=value; left=value.LeftKind; right=value.RightKind; }
    /// <summary>
    /// Turning off GUILayout skips the Layout event pass for OnGUI. Every widget here is placed
    /// with explicit Rects.
    /// </summary>
    void Awake() { useGUILayout=false; }
    /// <summary>
    /// Example: a level whose strength is 2 gives "Strength 2 of 4".
    /// </summary>
    public static string StrengthText(int level) { return StrengthWords[MM2SolarWind.Strength(level)]; }
    /// <summary>
    /// The array has to+1 slots, so table[i] holds i followed by the unit. Slots below from stay
    /// null; both uses start at 0.
    /// </summary>
    static string[] BuildTable(int from, int to, string unit) { var table = new string[to + 1]; for (int i = from; i <= to; i++) table[i] = i + unit; return table; }
    /// <summary>
    /// Reset to -1 at the start of every ShotReadout and set only when the badge is drawn.
    /// </summary>
    public int PowerBadgeUnit { get; private set; } = -1;
    public int PowerBadgePercent { get; private set; } = -1;
    /// <summary>
    /// GUI.skin can only be read inside OnGUI, so styles are built lazily on the first draw. The
    /// null check on text makes this run once. Every style copies text or button, so all share the
    /// UI font.
    /// </summary>
    void BuildStyles() { if (text!=null) return; var f=MM2MenuArt.UiFont;
        text=new GUIStyle(GUI.skin.label){font=f,fontSize=15,fontStyle=FontStyle.Normal,alignment=TextAnchor.MiddleLeft,wordWrap=false,clipping=TextClipping.Overflow,padding=new RectOffset(),margin=new RectOffset()}; text.normal.textColor=Ivory;
        small=new GUIStyle(text){fontSize=12}; small.normal.textColor=Muted;
        // Every state keeps the same teal ink. The hover and press look comes from the plate that
        // Control paints under the button.
        button=new GUIStyle(text){fontSize=20,alignment=TextAnchor.MiddleCenter,wordWrap=false}; button.normal.textColor=button.hover.textColor=button.active.textColor=button.focused.textColor=Teal;
        fire=new GUIStyle(button);
        tagHp=new GUIStyle(text){fontSize=13,alignment=TextAnchor.MiddleRight}; tagKo=new GUIStyle(tagHp); tagKo.normal.textColor=BatteryRed;
        readoutBig=new GUIStyle(text){fontSize=34,alignment=TextAnchor.MiddleLeft};
        readoutSmall=new GUIStyle(text){fontSize=22,alignment=TextAnchor.MiddleRight};
        windPct=new GUIStyle(text){fontSize=24,alignment=TextAnchor.MiddleLeft};
        sheetNote=new GUIStyle(text){fontSize=13,alignment=TextAnchor.MiddleCenter}; sheetNote.normal.textColor=Muted;
        finishTitle=new GUIStyle(text){fontSize=32,alignment=TextAnchor.MiddleCenter}; }
    public Rect WindRect { get; private set; }
    public Rect HeaderRect { get; private set; }
    /// <summary>
    /// Calm gives 0. Otherwise the length grows 28 per step from 96; for example, strength 3 gives
    /// 96+84=180.
    /// </summary>
    public static float ArrowLength(int level) { int strength=MM2SolarWind.Strength(level); return strength==0 ? 0 : 96+28*strength; }
    public int DrawnArrowSign { get; private set; }
    public Rect ArrowRect { get; private set; }
    public MM2PowerMeter.Reading LastPowerReading { get; private set; }
    public Rect PowerMeterRect { get; private set; }
    public MM2CarrierOverlay.Layout LastLayout { get; private set; }
    public int DrawnTags { get; private set; }
    /// <summary>
    /// The bounds check matches the eight-slot arrays, so units past index 7 never report a tag.
    /// </summary>
    public bool TagDrawn(int unit) { return unit>=0 && unit<8 && tagUsed[unit]; }
    /// <summary>
    /// Fixed eight slots, filled by Measure. The unit count is always capped with
    /// Mathf.Min(UnitCount,8) before these are indexed.
    /// </summary>
    readonly Rect[] bodies=new Rect[8], tags=new Rect[8]; readonly bool[] bodyLiving=new bool[8];
    public Rect TagRect(int unit) { return unit<0||unit>=8 ? default : tags[unit]; }
    public Rect BodyRect(int unit) { return unit<0||unit>=8 ? default : bodies[unit]; }
    /// <summary>
    /// -1 means the unit got no tag in the last Measure (inactive, off camera, fallen out or out of
    /// range).
    /// </summary>
    public int DrawnHealth(int unit) { return unit<0||unit>=8 ? -1 : drawnHp[unit]; }
    public float AimPanelAlpha { get; private set; } = 1;
    readonly bool[] tagUsed=new bool[8], tagFlipped=new bool[8];
    /// <summary>
    /// Caches components per carrier slot, keyed by the GameObject, so GetComponent runs only when
    /// the object in that slot changes.
    /// </summary>
    readonly GameObject[] motionOwner=new GameObject[8];
    readonly MM2CarrierMotion[] motionOf=new MM2CarrierMotion[8];
    readonly MM2CarrierReadability[] readabilityOf=new MM2CarrierReadability[8];
    /// <summary>
    /// -1 marks a slot with no drawn health.
    /// </summary>
    readonly int[] drawnHp={-1,-1,-1,-1,-1,-1,-1,-1};
    /// <summary>
    /// Lets Measure run at least once per frame, even if no Repaint event arrives in that frame.
    /// </summary>
    int measuredFrame=-1;
    public bool PowerBadgeShown { get; private set; }
    public Rect PowerBadgeRect { get; private set; }
    public int FallenOutTags { get; private set; }
    public int DrawnTurnMarkerUnit { get; private set; } = -1;
    public int TurnMarkerRenderFrame { get; private set; } = -1;
    public float TurnMarkerRenderSeconds { get; private set; }
    public Rect TurnMarkerRect { get; private set; }
    /// <summary>
    /// Runs only on Repaint and needs Measure's bodies and tags from the same pass. The render
    /// stamps are reset first, so a reader can tell the marker was evaluated this frame even when
    /// it is hidden.
    /// </summary>
    void TurnMarker(in MM2CarrierOverlay.Layout layout) {
        if (Event.current.type != EventType.Repaint) return;
        int actionUnit=duel.ActionableUnit;
        DrawnTurnMarkerUnit=-1; TurnMarkerRenderFrame=Time.frameCount; TurnMarkerRenderSeconds=Time.realtimeSinceStartup;
        // A negative ActionableUnit means no unit can act now. A unit whose tag was not placed
        // gets no marker either.
        if (actionUnit < 0 || !tagUsed[actionUnit]) return;
        // Receives every tag and the unit count so the marker can be placed against all placed
        // tags.
        TurnMarkerRect=MM2ActiveTurnMarker.Place(bodies[actionUnit], tags, tagUsed, duel.UnitCount, default, false, in layout);
        MM2ActiveTurnMarker.Draw(TurnMarkerRect); DrawnTurnMarkerUnit=actionUnit;
    }
    // Lets the camera ask whether a pointer pixel belongs to the overlay rather than to the world.
    public bool OwnsPointer(Vector2 pixel) {
        // Mirrors the early-exit guard in OnGUI: when the HUD is not drawing, every pixel goes to
        // the world.
        if (!isActiveAndEnabled || duel==null || duel.MenuOpen || duel.TurnNumber <= 0) return false;
        var cam=duel.ArenaCamera; if (cam==null) return false;
        // Converts both the camera rect and the pointer with the same scale and screen height that
        // OnGUI uses, so hit tests match what was drawn.
        float scale=MM2CarrierOverlay.Scale(Screen.width,Screen.height);
        var l=MM2CarrierOverlay.Compute(MM2CarrierOverlay.ToLogical(cam.pixelRect,Screen.height,scale));
        Vector2 p=MM2CarrierOverlay.ToLogical(pixel,Screen.height,scale);
        // An open sheet or the automation lock claims the whole screen, so no pointer input
        // reaches the world.
        if (spacingSheet || matchSheet || MM2Spacing.AutomationLock) return true;
        if (duel.IsFinished && FinishCardRect(in l).Contains(p)) return true;
        // Otherwise the pixel belongs to the overlay only if it falls in a layout region or in an
        // available arrow's press area.
        return l.Owns(p) || ArrowOwns(p);
    }

    /// <summary>
    /// Holds the press, hold and finish state of the move arrows. This class feeds it pointer
    /// events each frame and reads back movement from Tick.
    /// </summary>
    readonly MM2CarrierMoveButtons moveButtons = new MM2CarrierMoveButtons();
    bool focused = true;
    /// <summary>
    /// Plates recorded on the last Repaint. arrowFootprint is the active carrier's body widened
    /// sideways and passed along as a further press area.
    /// </summary>
    Rect leftArrow, rightArrow, arrowFootprint;
    int arrowIdLeft, arrowIdRight, arrowHotId;
    /// <summary>
    /// arrowHot records that hotControl was claimed by arrowHotId. arrowProbe marks a hold begun by
    /// ProbeArrowPress, which Update leaves to ProbeArrowRelease and ProbeArrowLeave instead of
    /// reading the physical pointer.
    /// </summary>
    bool arrowHot, arrowProbe;
    public MM2CarrierMoveButtons MoveButtons { get { return moveButtons; } }
    public bool ArrowsShown { get; private set; }
    public bool ArrowsEnabled { get; private set; }
    public bool ArrowsClear { get; private set; }
    public int ArrowRenderFrame { get; private set; } = -1;
    public Rect LeftArrowRect { get { return leftArrow; } }
    public Rect RightArrowRect { get { return rightArrow; } }
    // Forgiving interactive hit; LeftArrowRect/RightArrowRect remain the exact drawn plate.
    public Rect LeftArrowHit { get { return MM2CarrierMoveButtons.Hit(leftArrow); } }
    public Rect RightArrowHit { get { return MM2CarrierMoveButtons.Hit(rightArrow); } }
    public int NativeArrowPresses { get; private set; }
    public int NativeArrowReleases { get; private set; }
    public int ProbeArrowPresses { get; private set; }
    /// <summary>
    /// Total movement budget actually spent through the arrows, as measured in Update.
    /// </summary>
    public float ArrowDelivered { get; private set; }
    /// <summary>
    /// null when the arrows are usable; otherwise the first blocking reason from ArrowBlocker.
    /// </summary>
    public string ArrowBlockReason { get { return ArrowBlocker(); } }
    /// <summary>
    /// Counts the arrows as available also when the only blocker is "empty", matching when
    /// MoveArrows still shows the plates.
    /// </summary>
    bool ArrowOwns(Vector2 logical) {
        var blocker=ArrowBlocker();
        bool available=ArrowsShown&&(blocker==null||blocker==BlockEmpty);
        return moveButtons.OwnsPress(logical,LeftArrowHit,RightArrowHit,arrowFootprint,available);
    }
    /// <summary>
    /// Reason codes returned by ArrowBlocker and passed to moveButtons.Cancel and Tick.
    /// </summary>
    const string BlockDisabled = "disabled", BlockNoDuel = "no-duel", BlockMenu = "menu", BlockFocus = "focus",
        BlockAim = "aim", BlockEnding = "ending", BlockComputer = "computer", BlockNotReady = "not-ready",
        BlockOwner = "not-owner", BlockEmpty = "empty";
    /// <summary>
    /// The checks run in a fixed order and the first match wins, so an open menu reports "menu"
    /// even if focus was also lost. Moves at or below 0.001 count as empty, so a tiny leftover
    /// budget does not enable the arrows.
    /// </summary>
    string ArrowBlocker() {
        if (!isActiveAndEnabled) return BlockDisabled;
        if (duel==null || duel.TurnNumber <= 0) return BlockNoDuel;
        if (duel.MenuOpen) return BlockMenu;
        if (spacingSheet || matchSheet) return BlockMenu;
        if (!focused) return BlockFocus;
        if (duel.PointerAimHeld) return BlockAim;
        if (duel.IsFinished) return BlockEnding;
        if (duel.IsComputerTurn) return BlockComputer;
        if (duel.ActionableUnit < 0) return BlockNotReady;
        if (!duel.CanAct) return BlockOwner;
        if (duel.MovesRemaining <= 0.001f) return BlockEmpty;
        return null;
    }
    bool BeginArrow(int direction, bool probe)
    {
        // Uses the enlarged hit area of the drawn plate on the pressed side as the capture rect.
        return BeginArrow(direction,probe,MM2CarrierMoveButtons.Hit(direction<0?leftArrow:rightArrow));
    }
    bool BeginArrow(int direction, bool probe, Rect capture)
    {
        // Needs both the ArrowsEnabled flag from the latest Repaint and a fresh blocker check at
        // the moment of the press.
        if (!ArrowsEnabled || ArrowBlocker()!=null) return false;
        // Passes the match id, turn number and active player, the same values Tick later receives
        // each frame.
        if (!moveButtons.Press(direction,capture,duel.MatchId,duel.TurnNumber,duel.ActivePlayer)) return false;
        arrowProbe = probe;
        if (probe) ProbeArrowPresses++;
        return true;
    }
    public bool ProbeArrowPress(int direction) { return BeginArrow(direction, true); }
    /// <summary>
    /// Release and leave are ignored unless the current hold was started by a probe, so probes
    /// cannot end a real pointer hold.
    /// </summary>
    public void ProbeArrowRelease(bool inside = true) { if (arrowProbe) moveButtons.Release(inside, duel.MovesRemaining); }
    public void ProbeArrowLeave() { if (arrowProbe) moveButtons.Track(false); }
    /// <summary>
    /// Cancels the hold with a reason, frees the IMGUI capture and clears the probe flag.
    /// </summary>
    void StopArrows(string reason) { moveButtons.Cancel(reason); ReleaseArrowHot(); arrowProbe=false; }
    /// <summary>
    /// Clears hotControl only if it still holds our id, so a capture taken by another control is
    /// left alone.
    /// </summary>
    void ReleaseArrowHot() { if (arrowHot && GUIUtility.hotControl == arrowHotId) GUIUtility.hotControl=0; arrowHot=false; }
    // A hold lasts until the physical release; the pointer is tracked as inside or outside the capture area.
    void Update() {
        // With no active hold there is nothing to tick: the capture is freed, the probe flag
        // cleared and Tick skipped.
        if (!moveButtons.Active) { ReleaseArrowHot(); arrowProbe=false; return; }
        if (duel==null) { StopArrows(BlockNoDuel); return; }
        // The touch path runs only when the touch profile is active and no mouse device exists.
        // Probe holds never read physical input.
        if (moveButtons.Held && !arrowProbe && MM2TouchProfile.Active && Mouse.current == null) {
            float scale=MM2CarrierOverlay.Scale(Screen.width,Screen.height); bool touching=false,inside=false;
            // Touches that ended or were canceled this frame still count for inside, so a finger
            // lifted over the plate releases inside. Any other touch keeps the hold alive.
            // Example: one finger lifting over the arrow gives touching=false and inside=true,
            // which leads to Release(true).
            for(int i=0;i<Input.touchCount;i++){ var touch=Input.GetTouch(i); if(touch.phase==TouchPhase.Ended||touch.phase==TouchPhase.Canceled) inside|=moveButtons.InCapture(MM2CarrierOverlay.ToLogical(touch.position,Screen.height,scale)); else { touching=true; inside|=moveButtons.InCapture(MM2CarrierOverlay.ToLogical(touch.position,Screen.height,scale)); } }
            if(!touching){ NativeArrowReleases++; moveButtons.Release(inside,duel.MovesRemaining); } else moveButtons.Track(inside);
        } else if (moveButtons.Held && !arrowProbe) {
            // If the mouse disappears during a hold, the hold is cancelled with "no-pointer"
            // instead of being left hanging.
            var mouse=Mouse.current; if(mouse==null) StopArrows("no-pointer"); else {
            float scale=MM2CarrierOverlay.Scale(Screen.width,Screen.height);bool inside=moveButtons.InCapture(MM2CarrierOverlay.ToLogical(mouse.position.ReadValue(),Screen.height,scale));
            // The hold ends on the frame the left button reads as no longer pressed.
            if(!mouse.leftButton.isPressed){NativeArrowReleases++;moveButtons.Release(inside,duel.MovesRemaining);} else moveButtons.Track(inside);
            }
        }
        var keyboard=Keyboard.current;
        // True while A or D is held; passed to Tick alongside the pointer state.
        bool keyboardActive=keyboard!=null&&(keyboard.aKey.isPressed||keyboard.dKey.isPressed);
        // Caps the hold to the remaining move budget before Tick asks for this frame's movement.
        moveButtons.Limit(duel.MovesRemaining);
        float d=moveButtons.Tick(Time.deltaTime,ArrowBlocker(),duel.MatchId,duel.TurnNumber,duel.ActivePlayer,keyboardActive);
        // Spending is measured from the change in MovesRemaining, clamped at zero, not from d.
        // Example: d=0.3 with 0.1 left gives before 0.1, after 0 and spent 0.1. That 0.1 is added
        // to ArrowDelivered and reported beside the requested 0.3.
        if (d!=0f) { float before=duel.MovesRemaining; duel.MoveActive(d); float spent=Mathf.Max(0f,before-duel.MovesRemaining); ArrowDelivered+=spent; moveButtons.ReportMovement(Mathf.Abs(d),spent); }
        // Once the hold is over, the capture is freed; the probe flag is cleared only after the
        // buttons go fully inactive.
        if (!moveButtons.Held) { ReleaseArrowHot(); if (!moveButtons.Active) arrowProbe = false; }
    }
    /// <summary>
    /// Losing focus cancels any hold, so a hold cannot outlast the window losing focus.
    /// </summary>
    void OnApplicationFocus(bool value) { focused=value; if(!value) StopArrows(BlockFocus); }
    /// <summary>
    /// Also clears the shown and enabled flags, so readers never see live arrows on a disabled HUD.
    /// </summary>
    void OnDisable() { StopArrows(BlockDisabled); ArrowsShown=ArrowsEnabled=false; }

    void MoveArrows(in MM2CarrierOverlay.Layout l)
    {
        // Control IDs are requested on every event in the same order, which IMGUI needs to keep
        // the IDs stable between Repaint and mouse events.
        arrowIdLeft=GUIUtility.GetControlID(ArrowHintLeft,FocusType.Passive); arrowIdRight=GUIUtility.GetControlID(ArrowHintRight,FocusType.Passive);
        var e=Event.current; GUI.enabled=true;
        // Visibility and placement are decided only on Repaint. Mouse events below use the rects
        // and flags from the last Repaint.
        if (e.type==EventType.Repaint)
        {
            string blocker=ArrowBlocker();
            int mover=duel.ActivePlayer,count=Mathf.Min(duel.UnitCount,8);
            // The active player's index selects the body and tag. Arrows appear only when that
            // unit's tag was placed this pass.
            ArrowsShown=(blocker==null||blocker==BlockEmpty)&&mover>=0&&mover<count&&tagUsed[mover];
            // With no moves left the arrows stay visible but disabled.
            ArrowsEnabled=ArrowsShown&&blocker==null; ArrowRenderFrame=Time.frameCount; if(!ArrowsShown) return;
            // Widens the body by 18% of its height on each side. Example: a body 100 units tall
            // grows 18 units left and right.
            var body=bodies[mover]; float reach=body.height*.18f; body.xMin-=reach; body.xMax+=reach; arrowFootprint=body;
            // Places the plates clear of tags, the power badge and the turn marker. The marker
            // counts only when it sits over this mover. ArrowsClear reports whether placement
            // succeeded.
            ArrowsClear=MM2CarrierMoveButtons.Place(bodies[mover],body,in l,tags,tagUsed,count,PowerBadgeRect,PowerBadgeShown,TurnMarkerRect,
                DrawnTurnMarkerUnit==mover,out leftArrow,out rightArrow);
            DrawArrow(leftArrow,-1,e.mousePosition); DrawArrow(rightArrow,1,e.mousePosition);
            return;
        }
        // True only while this class holds the IMGUI capture through one of its two arrow IDs.
        bool ours=arrowHot&&(GUIUtility.hotControl==arrowIdLeft||GUIUtility.hotControl==arrowIdRight);
        switch(e.type)
        {
        case EventType.MouseDown:
        {
            // Only the primary button starts a hold, and a press during an existing hold is
            // ignored.
            if(e.button!=0||!ArrowsShown||moveButtons.Held) break;
            Rect capture;int direction=moveButtons.PressDirection(e.mousePosition,LeftArrowHit,RightArrowHit,arrowFootprint,out capture);
            if(direction==0) break;
            // The event is consumed and counted before BeginArrow, so a press on a blocked arrow,
            // such as with no moves left, still does not reach the world.
            e.Use();NativeArrowPresses++;
            if(!BeginArrow(direction,false,capture)) break;
            // Claiming hotControl routes the following drag and up events to this control.
            arrowHotId=direction<0?arrowIdLeft:arrowIdRight;arrowHot=true;GUIUtility.hotControl=arrowHotId;
            break;
        }
        case EventType.MouseDrag:if(!ours)break; // Dragging only tracks whether the pointer is still inside the capture area.
            moveButtons.Track(moveButtons.InCapture(e.mousePosition));e.Use();break;
        case EventType.MouseUp:
            if(!ours)break;NativeArrowReleases++;
            // The release counts as inside only if a hold is still held and the pointer is within
            // the capture area.
            moveButtons.Release(moveButtons.Held&&moveButtons.InCapture(e.mousePosition),duel.MovesRemaining);ReleaseArrowHot();e.Use();break;
        }
    }
    /// <summary>
    /// Draws in layers: drop shadows, a dark outline, an orange lip, the face plate, a highlight
    /// line and the arrow glyph. "finishing" gives the held arrow a pressed look. Hover brightening
    /// applies only while no hold is active and no control holds the capture.
    /// </summary>
    void DrawArrow(in Rect r,int direction,in Vector2 mouse)
    {
        bool active=ArrowsEnabled, finishing=moveButtons.Direction==direction&&(moveButtons.Phase==MM2CarrierMoveButtons.State.Finishing||moveButtons.Inside);
        bool nativeHot=active&&!moveButtons.Active&&GUIUtility.hotControl==0&&MM2CarrierMoveButtons.Hit(r).Contains(mouse);
        float radius=5f;
        if (active && !finishing) RoundFill(new Rect(r.x+.5f,r.y+2.5f,r.width,r.height),new Color(0,0,0,.14f),radius+1.5f);
        RoundFill(new Rect(r.x,r.y+1f,r.width,r.height),new Color(0,0,0,active?.22f:.12f),radius+1f);
        RoundFill(MM2CarrierMoveButtons.Grow(r,1f),active?Teal:ArrowDisabledInk,radius+1f);
        var face=MM2CarrierMoveButtons.Face(r,finishing);
        // The lip fills from the face's top down to the plate bottom, so it shows wherever Face
        // leaves the lower plate uncovered.
        if(active) RoundFill(new Rect(r.x,face.y,r.width,r.yMax-face.y),ArrowLip,radius);
        Color plate=!active?ArrowDisabledFace:finishing?Color.Lerp(Ivory,Gold,.5f):(nativeHot?Color.Lerp(Ivory,Color.white,.5f):Ivory);
        RoundFill(face,plate,radius);
        if(active&&!finishing) Fill(new Rect(face.x+radius,face.y+1f,face.width-2f*radius,1f),new Color(1,1,1,.7f));
        Color ink=!active?ArrowDisabledInk:finishing?Orange*new Color(.82f,.82f,.82f,1):Teal;
        // The head is nine columns plus a shaft, all taken from MM2CarrierMoveButtons geometry for
        // the face and direction.
        for(int i=0;i<9;i++)Fill(MM2CarrierMoveButtons.HeadColumn(face,direction,i),ink);
        Fill(MM2CarrierMoveButtons.Shaft(face,direction),ink);
    }
    /// <summary>
    /// Guarded so nothing draws without a duel, while the menu is open, before the first turn, or
    /// without an arena camera.
    /// </summary>
    void OnGUI() {
        if (duel==null || duel.MenuOpen || duel.TurnNumber <= 0 || duel.ArenaCamera==null) {
            // On Repaint the marker and arrow state is cleared, so readers do not see flags from
            // before the HUD was hidden.
            if (Event.current.type==EventType.Repaint) { DrawnTurnMarkerUnit=-1; TurnMarkerRenderFrame=Time.frameCount; TurnMarkerRenderSeconds=Time.realtimeSinceStartup; ArrowsShown=ArrowsEnabled=false; ArrowRenderFrame=Time.frameCount; }
            return;
        }
        if (drag==null) drag=GetComponent<MM2DragLaunch>();
        bool pointerHeld=duel.PointerAimHeld;
        BuildStyles();
        // The GUI state saved here is restored in the finally block, so an exception mid-draw
        // cannot leave the scaled matrix or tint for other OnGUI code.
        var oldMatrix=GUI.matrix; var oldColor=GUI.color; var oldBackground=GUI.backgroundColor; var oldContent=GUI.contentColor; bool oldEnabled=GUI.enabled;
        float scale=MM2CarrierOverlay.Scale(Screen.width,Screen.height); LastScale=scale;
        // From here on all rects are logical units. Example: at scale 2, a 10-unit rect covers 20
        // pixels.
        GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(scale,scale,1f));
        GUI.color=GUI.contentColor=Color.white;
        try {
            var cam=duel.ArenaCamera;
            var l=MM2CarrierOverlay.Compute(MM2CarrierOverlay.ToLogical(cam.pixelRect,Screen.height,scale));
            LastLayout=l;
            HeaderRect=new Rect(l.TeamA.xMin,l.World.yMin,l.TeamB.xMax-l.TeamA.xMin,Mathf.Max(l.TeamA.yMax,l.Wind.yMax)-l.World.yMin);
            // Without a drag component the meter uses DragStrength when it is non-negative.
            // Otherwise Power is mapped from 10..100 onto 0..1; for example, Power 55 gives 0.5.
            var meter=drag!=null?drag.PowerReading:MM2PowerMeter.Evaluate(false,false,duel.DragStrength,duel.DragStrength>=0f?duel.DragStrength:Mathf.InverseLerp(10f,100f,duel.Power),duel.CanAct,duel.IsComputerTurn,duel.IsFlying,false,duel.IsFinished,duel.InputBlocked);
            if (remote==null && MM2RemoteDriver.PlatformSupported) remote=GetComponent<MM2RemoteDriver>();
            // A remote charge reading, when present, replaces the local one.
            if (remote!=null && remote.TryChargeReading(out var charge)) meter=charge;
            LastPowerReading=meter;
            HeaderRect=l.Wind;
            // Measure runs on the frame's first event and on every Repaint; other events in the
            // frame reuse its results. The later steps depend on this order: TurnMarker reads the
            // tags, ShotReadout reads the marker rect, and MoveArrows avoids both the badge and
            // the marker.
            if (Time.frameCount!=measuredFrame || Event.current.type==EventType.Repaint) Measure(cam,scale,in l);
            Tags(in l,meter);
            TurnMarker(in l);
            ShotReadout(in l,meter);
            SolarWind(l.Wind,duel.WindLevel);
            GearButton(in l,pointerHeld);
            MoveArrows(in l);
            SpacingNotice(in l);
            FinishCard(in l,pointerHeld);
            // The sheets are drawn last so they paint over everything else.
            if (matchSheet) MatchSheet(in l,pointerHeld);
            if (spacingSheet) SpacingSheet(in l,pointerHeld);
        } finally {
            GUI.matrix=oldMatrix; GUI.color=oldColor; GUI.backgroundColor=oldBackground; GUI.contentColor=oldContent; GUI.enabled=oldEnabled;
        }
    }
    void ShotReadout(in MM2CarrierOverlay.Layout l, MM2PowerMeter.Reading meter) {
        // The badge fields reset first, so an early return leaves "no badge" for MoveArrows and
        // for readers.
        int count=Mathf.Min(duel.UnitCount,8),active=duel.ActivePlayer;PowerBadgeShown=false;PowerBadgeUnit=-1;PowerBadgePercent=-1;
        if (!meter.Live||active<0||active>=count||!tagUsed[active]) return;
        // The readout faces +1 when the nearest opponent is at or right of the active carrier,
        // else -1. With no opponent the carrier is compared with itself, which gives +1.
        int facing=duel.CarrierPosition(duel.NearestOpponent(active)<0?active:duel.NearestOpponent(active)).x>=duel.CarrierPosition(active).x?1:-1;
        // Anchored to the turn marker when it was drawn for this unit, otherwise to the unit's
        // tag.
        var r=MM2CarrierOverlay.ShotReadout(DrawnTurnMarkerUnit==active?TurnMarkerRect:tags[active],in l,facing);int percent=MM2CarrierOverlay.PowerPercent(meter.Fill);
        bool slack=meter.Mode==MM2PowerMeter.Mode.Slack;
        Color accent=slack?new Color(Ivory.r,Ivory.g,Ivory.b,.78f):Color.Lerp(PowerLight,PowerDeep,Mathf.Clamp01(meter.Fill));
        RoundFill(new Rect(r.x+.5f,r.y+2.5f,r.width,r.height),new Color(0,0,0,.22f),12f);
        RoundFill(r,new Color(Teal.r,Teal.g,Teal.b,.9f),12f);
        readoutBig.normal.textColor=accent; var p=Percent[percent];
        // Slack mode shows "cancel". Otherwise the aim is rounded and clamped into the Degrees
        // table; for example, 47.6 gives "48°".
        string aim=slack?"cancel":Degrees[Mathf.Clamp(Mathf.RoundToInt(duel.AimDegrees),0,90)];
        float powerWidth=readoutBig.CalcSize(new GUIContent(p)).x,degreesWidth=readoutSmall.CalcSize(new GUIContent(aim)).x;
        // The text needs 12-unit margins on both sides and a 10-unit gap. Example: widths 80 and
        // 50 need 164, which fits a 170-wide readout.
        ReadoutFits=12f+powerWidth+10f+degreesWidth+12f<=r.width;
        GUI.Label(new Rect(r.x+12f,r.y+1f,powerWidth+2f,r.height-11f),p,readoutBig);
        GUI.Label(new Rect(r.xMax-12f-degreesWidth,r.y+1f,degreesWidth,r.height-11f),aim,readoutSmall);
        var track=new Rect(r.x+10f,r.yMax-9f,r.width-20f,4f); RoundFill(track,MeterTrack,2f);
        // The bar is at least 3 units wide, so a small positive fill stays visible.
        if (meter.Fill>0f) RoundFill(new Rect(track.x,track.y,Mathf.Max(3f,track.width*Mathf.Clamp01(meter.Fill)),track.height),accent,2f);
        // The same rect serves as the power badge that MoveArrows keeps clear of.
        PowerBadgeShown=true;PowerBadgeRect=r;PowerBadgeUnit=active;PowerBadgePercent=percent;PowerMeterRect=r;
    }
    public const float ArrowShaft=10f, ArrowHeadLength=30f, ArrowHeadHalf=16f;
    const float MeterHeight=8f;
    /// <summary>
    /// Projects four corners of each carrier's box through the camera. The box is anchored at the
    /// feet, spans 0.32 of the carrier height on each side and reaches the full scaled height. The
    /// screen bounds then become a logical body rect and a placed health tag.
    /// </summary>
    void Measure(Camera cam, float scale, in MM2CarrierOverlay.Layout l)
    {
        measuredFrame=Time.frameCount; int count=Mathf.Min(duel.UnitCount,8); float w=MM2CarrierOverlay.TagWidth(count), height=Screen.height; int fallen=0;
        // Every slot's tag is cleared first, so a carrier that vanished this frame loses its tag.
        // Slots past the unit count also lose their health.
        for(int i=0;i<8;i++) { tagUsed[i]=false; if(i>=count) drawnHp[i]=-1; }
        for (int i=0;i<count;i++)
        {
            var go=duel.CarrierObject(i); if (go==null||!go.activeInHierarchy) { drawnHp[i]=-1; continue; }
            if(motionOwner[i]!=go) { motionOwner[i]=go; motionOf[i]=go.GetComponent<MM2CarrierMotion>(); readabilityOf[i]=go.GetComponent<MM2CarrierReadability>(); }
            var motion=motionOf[i]; var readability=motion==null?readabilityOf[i]:null;
            // The motion component takes precedence; readability is read only when there is no
            // motion. The cosmetic drop applies only while the carrier is ending.
            bool ending = motion!=null?motion.EndingPhase!="none":readability!=null&&readability.PoweredDown; float drop=!ending?0f:motion!=null?motion.EndingCosmeticDrop:readability.CosmeticDrop;
            var anchor=MM2CarrierTagAnchor.Feet(go.transform.position,ending,drop);
            // Camera framing multiplies the world render while leaving carrier axes unchanged. World anchored tags and
            // the aim UI must share that exact final substrate scale, or zoom-out teleports/dismisses the view tag.
            float h=MM2Roster.Height(duel.KindOf(i))*MM2CameraFraming.CarrierHeightScale, width=h*.32f;
            var left=(Vector2)cam.WorldToScreenPoint(anchor+new Vector3(-width,0,0)); var right=(Vector2)cam.WorldToScreenPoint(anchor+new Vector3(width,0,0));
            var top=(Vector2)cam.WorldToScreenPoint(anchor+new Vector3(-width,h,0)); var high=(Vector2)cam.WorldToScreenPoint(anchor+new Vector3(width,h,0));
            // The extents are taken over all four corners, since perspective can reorder them on
            // screen.
            float minX=Mathf.Min(Mathf.Min(left.x,right.x),Mathf.Min(top.x,high.x)), maxX=Mathf.Max(Mathf.Max(left.x,right.x),Mathf.Max(top.x,high.x));
            float minY=Mathf.Min(Mathf.Min(left.y,right.y),Mathf.Min(top.y,high.y)), maxY=Mathf.Max(Mathf.Max(left.y,right.y),Mathf.Max(top.y,high.y));
            // Another camera/frame can put a carrier behind this one camera. Keep battle state; simply
            // do not invent pixels for that point.
            if (!MM2Ballistics.Finite(minX)||!MM2Ballistics.Finite(maxY)) { drawnHp[i]=-1; continue; }
            // A carrier judged fallen out loses its tag and is counted in FallenOutTags.
            if (MM2CarrierTagAnchor.FallenOut(ending,drop,maxY,cam.pixelRect.yMin)) { drawnHp[i]=-1; fallen++; continue; }
            // Screen y runs bottom-up, so height-maxY gives the GUI top before dividing by scale.
            // Example: height 1080, maxY 700 and scale 2 give y 190.
            bodies[i]=new Rect(minX/scale,(height-maxY)/scale,(maxX-minX)/scale,(maxY-minY)/scale);
            tags[i]=MM2CarrierOverlay.HealthTag(bodies[i],w,in l,out tagFlipped[i]); tagUsed[i]=true; drawnHp[i]=MM2CarrierOverlay.HealthNumber(duel.Health(i));
        }
        // Separation runs only after every tag is placed, so overlaps are resolved against the
        // final set.
        MM2CarrierOverlay.Separate(tags,tagUsed,count,in l); int drawn=0;
        for(int i=0;i<8;i++) bodyLiving[i]=i<count&&tagUsed[i]&&duel.Living(i);
        // Evaluate only after the tags have been separated.
        AimPanelAlpha=MM2CarrierOverlay.AimPanelAlpha(l.Aim,bodies,bodyLiving,count);
        // DrawnTags counts only slots below the unit count that got a tag.
        for(int i=0;i<count;i++) if(tagUsed[i]) drawn++; DrawnTags=drawn; FallenOutTags=fallen;
    }
    public static Color BatteryColor(int percent) {
        // Above 50 is green, 21 to 50 is yellow, 20 and below is red; for example, exactly 50 is
        // yellow.
        return percent > 50 ? BatteryGreen : percent > 20 ? BatteryYellow : BatteryRed;
    }
    /// <summary>
    /// Draws each placed tag as a battery: a frame, a fill sized from HealthFraction and colored
    /// from the rounded percent, and a label reading "KO" or the percent. Only the unit that can
    /// act gets the ivory top stripe and an ivory pointer.
    /// </summary>
    void Tags(in MM2CarrierOverlay.Layout l, MM2PowerMeter.Reading meter) {
        int count=Mathf.Min(duel.UnitCount,8), active=duel.ActivePlayer; bool actionReady=duel.ActionableUnit>=0; bool fits=true;
        for (int i=0;i<count;i++)
        {
            if (!tagUsed[i]) continue; var r=tags[i]; bool actionTag=actionReady&&i==active;
            // drawnHp is clamped so it always indexes the Percent table safely.
            int value=Mathf.Clamp(drawnHp[i],0,100); bool over=MM2CarrierOverlay.KnockedOut(duel.Living(i),duel.Health(i));
            RoundFill(r,new Color(Teal.r,Teal.g,Teal.b,over?.82f:.48f),6f);
            if (actionTag) RoundFill(new Rect(r.x+6f,r.y,r.width-12f,1.5f),Ivory,.75f);
            var battery=MM2CarrierOverlay.BatteryRect(r);Color ink=over?BatteryRed:Ivory;
            RoundFill(battery,ink,3f); RoundFill(new Rect(battery.x+1.6f,battery.y+1.6f,battery.width-3.2f,battery.height-3.2f),MeterTrack,2f);
            RoundFill(new Rect(battery.xMax,battery.center.y-3f,2.5f,6f),ink,1f);
            float healthFraction=MM2CarrierOverlay.HealthFraction(duel.Health(i));
            // Knocked-out units show no fill. Any positive health shows at least 2 units of fill.
            if (!over&&healthFraction>0f) RoundFill(new Rect(battery.x+3f,battery.y+3f,Mathf.Max(2f,(battery.width-6f)*healthFraction),battery.height-6f),BatteryColor(value),1.2f);
            var text=new Rect(battery.xMax+5f,r.y,r.xMax-battery.xMax-9f,r.height); string label=over?"KO":Percent[value];
            // Text width is checked only on Repaint. A label more than half a unit wider than its
            // slot marks the tags as not fitting.
            if (Event.current.type==EventType.Repaint&&(over?tagKo:tagHp).CalcSize(new GUIContent(label)).x>text.width+.5f) fits=false;
            GUI.Label(text,label,over?tagKo:tagHp);
            Pointer(r,bodies[i],tagFlipped[i],actionTag?Ivory:new Color(Teal.r,Teal.g,Teal.b,.48f));
        }
        // Published once per Repaint, so TagTextFits is false if any tag overflowed in that pass.
        if (Event.current.type==EventType.Repaint) TagTextFits=fits;
    }
    public bool ReadoutFits { get; private set; } = true;
    public bool TagTextFits { get; private set; } = true;
    /// <summary>
    /// The pointer is a small wedge of four rows with half-widths 3.15, 2.25, 1.35 and 0.45. It
    /// sits under the tag, or above it when flipped. Its x follows the body center, kept 6 units
    /// inside the tag edges.
    /// </summary>
    static void Pointer(Rect tag, Rect body, bool flipped, Color c) {
        float x=Mathf.Clamp(body.center.x,tag.xMin+6,tag.xMax-6);
        for(float i=0;i<3.5f;i++) { float width=(3.5f-i)*.9f, y=flipped?tag.yMin-i-1:tag.yMax+i; Fill(new Rect(x-width,y,width*2,1),c); }
    }
    /// <summary>
    /// Example: strength 3 gives 75, matching WindPercentText[3].
    /// </summary>
    public static int WindPercent(int level) { return MM2SolarWind.Strength(level) * 25; }
    /// <summary>
    /// The symbol fills a 50-unit slot 14 units from the pill's left edge. Calm shows a flat 28x4
    /// bar; otherwise a 46-unit arrow points along the wind sign. The percent label sits to the
    /// right of the slot.
    /// </summary>
    void SolarWind(Rect area,int level) {
        int sign=MM2SolarWind.Sign(level), strength=MM2SolarWind.Strength(level);
        WindRect=area;DrawnWindLevel=level;DrawnArrowSign=sign;
        RoundFill(area,new Color(Teal.r,Teal.g,Teal.b,.72f),area.height/2f);
        float y=area.center.y,start=area.x+14f,dim=50f,x=start+dim/2f;
        if (sign==0) { ArrowRect=new Rect(x-14,y-2,28,4);RoundFill(ArrowRect,Muted,2f); }
        else {
            // The tail and head lie 23 units either side of the slot center, swapped by sign; the
            // shoulder sits 16 units back from the head.
            float tail=x-sign*46f/2f,head=x+sign*46f/2f,shoulder=head-sign*16f;ArrowRect=new Rect(Mathf.Min(tail,head),y-11,46,22);
            RoundFill(new Rect(Mathf.Min(tail,shoulder),y-3.5f,Mathf.Abs(shoulder-tail)+1,7),Orange,3.5f);
            // Each one-unit column's half-height runs from about 0.7 at the tip, floored to 1, up
            // to 11 where the head meets the stem.
            for(float i=0;i<16;i++){float halfH=Mathf.Max(1,11*(i+1)/16f);Fill(new Rect(sign>0?head-i-1:head+i,y-halfH,1.2f,halfH*2),Orange);} // Signed deltoid: the stem can never leak out the point.
        }
        GUI.Label(new Rect(start+dim+8,area.y,area.xMax-(start+dim+8)-12,area.height),WindPercentText[strength],windPct);
    }
    readonly GUIContent windLabelContent=new GUIContent("SOLAR WIND");
    void GearButton(in MM2CarrierOverlay.Layout l, bool pointerHeld) {
        // No hover tint is shown while the pointer is held for aiming.
        var r=l.Gear;bool hover=!pointerHeld&&l.GearHit.Contains(Event.current.mousePosition);
        RoundFill(r,new Color(Teal.r,Teal.g,Teal.b,matchSheet?.95f:hover?.85f:.72f),r.width/2f);
        if(Event.current.type==EventType.Repaint) GUI.DrawTexture(new Rect(r.x+r.width*.17f,r.y+r.height*.17f,r.width*.66f,r.height*.66f),MM2MenuWidgets.Gear,ScaleMode.ScaleToFit,true,0,Ivory,0,0);
        // The button is disabled while aiming, under the automation lock, or while the spacing
        // sheet is open; GUI.enabled is restored right after.
        GUI.enabled=!pointerHeld&&!MM2Spacing.AutomationLock&&!spacingSheet;
        // Toggles the match sheet and drops keyboard focus so no sheet button starts focused.
        if(GUI.Button(l.GearHit,GUIContent.none,GUIStyle.none)){matchSheet=!matchSheet;GUI.FocusControl(null);}
        GUI.enabled=true;
    }
    bool matchSheet;
    const string IdGear="hud-gear",IdResume="hud-resume",IdSound="hud-sound";
    public bool MatchSheetOpen { get { return matchSheet; } }
    /// <summary>
    /// Ignored until a duel has been supplied by Initialize.
    /// </summary>
    public void OpenMatchSheet() { if(duel!=null) matchSheet=true; }
    public void CloseMatchSheet() { matchSheet=false; }
    public const int MatchSheetRows=5;
    public static float MatchSheetRowHeight(Rect world)
    {
        // 5 uniform rows; composition spacing 24, title band 48, header gap 44, margin 34.
        return Mathf.Clamp((world.height-24f-48f-44f-34f)/5f,44f,58f);
    }
    public static Rect MatchSheetRect(Rect world)
    {
        // The height is five rows plus 126 units of fixed bands. The top is kept at least 12 units
        // below the world's top, so a tall sheet overflows downward.
        float row=MatchSheetRowHeight(world), width=Mathf.Min(420f,world.width-40f), height=5f*row+48f+44f+34f;
        return new Rect(world.center.x-width*.5f,Mathf.Max(world.yMin+12f,world.center.y-height*.5f),width,height);
    }
    /// <summary>
    /// Shows five rows: Resume, Rematch, Compare spacing, Sound and Main Menu. A footer line states
    /// the spacing rule and shrinks its font to fit.
    /// </summary>
    void MatchSheet(in MM2CarrierOverlay.Layout l, bool pointerHeld) {
        var panel=MatchSheetRect(l.World);
        RoundFill(new Rect(panel.x+1,panel.y+5,panel.width,panel.height),new Color(0,0,0,.30f),18);
        RoundFill(panel,new Color(Teal.r,Teal.g,Teal.b,.96f),16f);
        bool automation=MM2Spacing.AutomationLock; // automation disables every control on the sheet
        float x=panel.x+22f,w=panel.width-44f,y=panel.y+22f,row=MatchSheetRowHeight(l.World),gap=12f;
        GUI.enabled=!automation&&!pointerHeld;
        if(Control(new Rect(x,y,w,row),IdResume,"Resume",false,true)){matchSheet=false;GUI.FocusControl(null);}y+=row+gap;
        // Rematch needs an offline match, unblocked input, no projectile in flight, and the
        // player's turn unless the match is over.
        GUI.enabled=!automation&&!pointerHeld&&!duel.IsNetworkMatch&&!duel.InputBlocked&&!duel.IsFlying&&(!duel.IsComputerTurn||duel.IsFinished);
        if(Control(new Rect(x,y,w,row),IdRematch,duel.IsNetworkMatch?"Rematch (offline only)":"Rematch"))
        {
            matchSheet=false;duel.StartDuel(duel.LeftKind,duel.RightKind);GUI.FocusControl(null);
        }
        y+=row+gap;
        GUI.enabled=!automation&&!pointerHeld&&!duel.IsNetworkMatch&&!duel.InputBlocked&&!duel.IsFlying&&(!duel.IsComputerTurn||duel.IsFinished);
        if(Control(new Rect(x,y,w,row),IdSpacing,duel.IsNetworkMatch?"Compare spacing (offline only)":"Compare spacing · "+MM2Spacing.Short(MM2Spacing.Active)))
        {
            matchSheet=false;OpenSpacingSheet();GUI.FocusControl(null);
        }
        y+=row+gap;
        // Without a menu component, sound falls back to reading and setting AudioListener.volume
        // directly.
        var menu=GetComponent<MM2Menu>();bool sound=menu!=null?menu.SoundOn:AudioListener.volume>0f;
        GUI.enabled=!automation&&!pointerHeld;
        if(Control(new Rect(x,y,w,row),IdSound,sound?"Sound: On":"Sound: Off")) { if(menu!=null) menu.SetSound(!sound); else AudioListener.volume=sound?0:1; }
        y+=row+gap;
        // Main Menu does nothing when no menu component exists; the sheet stays open in that case.
        if(Control(new Rect(x,y,w,row),IdMenu,"Main Menu")&&menu) { matchSheet=false; menu.OpenMain(); }
        GUI.enabled=true;
        string rule=duel.IsNetworkMatch?"Online spacing 20%":"Spacing "+MM2Spacing.AppliedPercent(MM2Spacing.AppliedCell,MM2Spacing.Active)+(MM2Spacing.AppliedReason.Length>0?" · "+MM2Spacing.PlayedArenaShort():"");
        var ruleRect=new Rect(panel.x+12,panel.yMax-34,panel.width-24,26);
        var shrunk=new GUIStyle(sheetNote){wordWrap=false,clipping=TextClipping.Clip};
        while(shrunk.fontSize>10&&shrunk.CalcSize(new GUIContent(rule)).x>ruleRect.width) shrunk.fontSize--;
        GUI.Label(ruleRect,rule,shrunk);
    }
    // The card shown once the match has ended.
    public Rect FinishCardRect(in MM2CarrierOverlay.Layout l) {
        // Anchored just under the solar wind and centered on the arena viewport.
        float width=Mathf.Min(440,l.World.width-40), height=132;
        return new Rect(l.World.center.x-width/2,l.Wind.yMax+12,width,height);
    }
    /// <summary>
    /// A negative winner is a draw. Online, the winner is compared with the local side; solo and
    /// local matches treat side 0 as the first player.
    /// </summary>
    string FinishTitle() {
        int winner=duel.Winner;
        if(winner<0) return "It's a draw";
        if(duel.IsNetworkMatch) return winner==duel.NetworkLocalSide?"You win!":"They win";
        if(duel.Solo) return winner==0?"You win!":"Computer wins";
        return winner==0?"Player 1 wins!":"Player 2 wins!";
    }
    void FinishCard(in MM2CarrierOverlay.Layout l, bool pointerHeld) {
        // The card is hidden while the match sheet is open, so the two never stack.
        if(!duel.IsFinished||matchSheet) return;
        var panel=FinishCardRect(in l);
        RoundFill(new Rect(panel.x+1,panel.y+5,panel.width,panel.height),new Color(0,0,0,.28f),18);
        RoundFill(panel,new Color(Teal.r,Teal.g,Teal.b,.94f),16f);
        GUI.Label(new Rect(panel.x,panel.y+10f,panel.width,46),FinishTitle(),finishTitle);
        var menu=GetComponent<MM2Menu>(); float buttonY=panel.yMax-22-52;
        GUI.enabled=!pointerHeld&&!duel.InputBlocked&&!MM2Spacing.AutomationLock;
        if(!duel.IsNetworkMatch) // Rematch is offline only; network matches offer Main Menu alone.
        {
            // Two buttons share the inner width minus a 12-unit gap. Example: a 440 card gives
            // (440-56)/2=192 each.
            float pair=(panel.width-44-12)/2;
            if(Control(new Rect(panel.x+22,buttonY,pair,52),IdRematch,"Rematch",primary:true)) { duel.StartDuel(duel.LeftKind,duel.RightKind); GUI.FocusControl(null); }
            if(Control(new Rect(panel.x+22+pair+12,buttonY,pair,52),IdMenu,"Main Menu")&&menu) menu.OpenMain();
        }
        else
        {
            if(Control(new Rect(panel.x+22,buttonY,panel.width-44,52),IdMenu,"Main Menu",primary:true)&&menu) menu.OpenMain();
        }
        GUI.enabled=true;
    }
    const string IdSpacing="hud-spacing",IdSpacingReplay="hud-spacing-replay",IdSpacingClose="hud-spacing-close";
    bool spacingSheet;
    public bool SpacingSheetOpen { get { return spacingSheet; } }
    /// <summary>
    /// Replaced by the active option each time the sheet opens.
    /// </summary>
    MM2SpacingOption sheetChoice=MM2SpacingOption.Platform30;
    /// <summary>
    /// Ignored online, and before a duel exists.
    /// </summary>
    public void OpenSpacingSheet() { if(duel!=null&&!duel.IsNetworkMatch){spacingSheet=true;sheetChoice=MM2Spacing.Active;} }
    public void CloseSpacingSheet() { spacingSheet=false; }
    public MM2SpacingOption SpacingSheetChoice { get { return sheetChoice; } }
    public static Rect SpacingSheetRect(Rect world)
    {
        float width=Mathf.Min(600f,world.width-40f),height=300f;
        // The sheet is kept at least 70 units below the world's top and centered 20 units above
        // the world's middle.
        return new Rect(world.center.x-width*.5f,Mathf.Max(world.yMin+70f,world.center.y-height*.5f-20f),width,height);
    }
    GUIStyle sheetTitle,sheetBody,sheetPill;
    /// <summary>
    /// Derives from text and button, so it must run after BuildStyles; only draw methods called
    /// from OnGUI call it.
    /// </summary>
    void EnsureSheetStyles()
    {
        if(sheetTitle!=null) return;
        sheetTitle=new GUIStyle(text){fontSize=20,alignment=TextAnchor.MiddleLeft,clipping=TextClipping.Clip};
        sheetBody=new GUIStyle(text){fontSize=15,alignment=TextAnchor.UpperLeft,wordWrap=true};
        sheetPill=new GUIStyle(button){fontSize=17,wordWrap=true};
    }
    void SpacingSheet(in MM2CarrierOverlay.Layout l, bool pointerHeld)
    {
        // The sheet closes itself if the match is online.
        if(duel.IsNetworkMatch){spacingSheet=false;return;}
        EnsureSheetStyles();
        // Automation keeps the sheet read-only.
        bool open=GUI.enabled&&!MM2Spacing.AutomationLock;
        var panel=SpacingSheetRect(l.World);
        Panel(panel,10f,.96f,.35f);
        string current=MM2Spacing.AppliedCell;
        // The arena label stays empty when the applied cell cannot be split into an arena id and
        // terrain.
        string arena=MM2ArenaSuiteProof.TrySplit(current,out var id,out _,out var terrain)?MM2ArenaCatalog.Label(id)+" · "+MM2TerrainSelection.Label(terrain):"";
        GUI.Label(new Rect(panel.x+18,panel.y+10f,panel.width*.45f,30),"Spacing comparison",sheetTitle);
        GUI.Label(new Rect(panel.x+panel.width*.45f,panel.y+12,panel.width*.55f-18,26),arena,new GUIStyle(sheetBody){alignment=TextAnchor.UpperRight,wordWrap=false});
        // The pills share the width after 18-unit margins and 8-unit gaps. Example: a 600-wide
        // sheet with 3 options gives (600-36-16)/3≈182.7 each.
        int n=MM2Spacing.Options.Length;float gap=8,pillW=(panel.width-36-gap*(n-1))/n,pillY=panel.y+50,pillH=62;
        for(int i=0;i<n;i++)
        {
            var option=MM2Spacing.Options[i];bool fits=MM2Spacing.Fits(current,option);
            var r=new Rect(panel.x+18+i*(pillW+gap),pillY,pillW,pillH);
            GUI.enabled=open&&!pointerHeld;
            // The second line reads "playing" for the active option when it fits, "default" for a
            // fitting Platform30, and "other arena" when the option has no layout here.
            string suffix=MM2Spacing.Short(option)+(option==MM2Spacing.Active&fits?"\nplaying":fits?(option==MM2SpacingOption.Platform30?"\ndefault":""):"\nother arena");
            if(Control(r,"hud-spacing-"+i,suffix,primary:option==sheetChoice)) sheetChoice=option;
        }
        GUI.enabled=open;
        string note="Playing: "+MM2Spacing.Label(MM2Spacing.Active)+". "+MM2Spacing.Meaning(sheetChoice);
        // A substitute is looked up only when the chosen option does not fit the current cell.
        string substitute=MM2Spacing.Fits(current,sheetChoice)?null:MM2Spacing.FindSubstitute(current,sheetChoice);
        // Three cases: replaying the active option, applying a new option to this arena, or
        // switching to a substitute cell when this arena has no layout for it.
        string consequence=sheetChoice==MM2Spacing.Active?"Replay restarts this arena: same crews, wind and rules.":substitute==null?"Replay applies "+MM2Spacing.Label(sheetChoice)+" to this arena from turn 1: same crews, wind and rules.":MM2Spacing.Label(sheetChoice)+" has no layout in "+arena+". Replay starts "+MM2Spacing.CellLabel(substitute)+" with the same crews and wind.";
        GUI.Label(new Rect(panel.x+18,pillY+pillH+10f,panel.width-36,92),note+"\n"+consequence,sheetBody);
        float buttonY=panel.yMax-66,buttonH=54;
        GUI.enabled=open&&!pointerHeld;
        if(Control(new Rect(panel.x+18,buttonY,panel.width*.3f,buttonH),IdSpacingClose,"Close")) {spacingSheet=false;GUI.FocusControl(null);}
        // Replay needs the same conditions as Rematch, plus a layout for the choice here or a
        // substitute.
        GUI.enabled=open&&!pointerHeld&&!duel.InputBlocked&&!duel.IsFlying&&(!duel.IsComputerTurn||duel.IsFinished)&&(MM2Spacing.Fits(current,sheetChoice)||substitute!=null);
        if(Control(new Rect(panel.x+18+panel.width*.3f+10f,buttonY,panel.width-36-panel.width*.3f-10f,buttonH),IdSpacingReplay,(substitute==null?"Replay · ":"Play other arena · ")+MM2Spacing.Short(sheetChoice),primary:true))
            ReplaySpacing(sheetChoice);
        GUI.enabled=open;
    }
    public bool ReplaySpacing(MM2SpacingOption choice)
    {
        // Goes through TrySelectFromUi, so a refused selection returns false without restarting.
        return ReplaySpacingCore(choice,false);
    }
    public bool ReplaySpacingForProof(MM2SpacingOption choice)
    {
        // Sets the selection directly, skipping the UI selection check.
        return ReplaySpacingCore(choice,true);
    }
    bool ReplaySpacingCore(MM2SpacingOption choice,bool proof)
    {
        // Refused online and while a projectile is in flight.
        if(duel==null||duel.IsNetworkMatch||duel.IsFlying) return false;
        if(proof) MM2Spacing.Selected=choice;
        else if(!MM2Spacing.TrySelectFromUi(choice)) return false;
        // The sheet closes and focus clears before the restart.
        spacingSheet=false;GUI.FocusControl(null);
        duel.StartDuel(duel.LeftKind,duel.RightKind);
        // Returns whether the active option after the restart equals the requested one.
        return MM2Spacing.Active==choice;
    }
    void SpacingNotice(in MM2CarrierOverlay.Layout l)
    {
        // The notice appears only offline, before the first shot, with no sheet open and a
        // non-empty applied reason.
        if(duel.IsNetworkMatch||spacingSheet||matchSheet||MM2Spacing.AppliedReason.Length==0||duel.ShotsFired>0) return;
        EnsureSheetStyles();
        float width=Mathf.Min(l.World.width-40,640),height=48;
        var r=new Rect(l.World.center.x-width/2,l.Wind.yMax+8,width,height);
        Panel(r,8,.9f,0);
        GUI.Label(new Rect(r.x+10f,r.y+3,r.width-20,r.height-6),MM2Spacing.AppliedReason,new GUIStyle(sheetBody){alignment=TextAnchor.MiddleCenter,wordWrap=true,fontSize=14});
    }
    bool Control(Rect r,string id,string label,bool repeat=false,bool primary=false) {
            // Names the control so focus can be tested; a focused control gets an aqua ring 2
            // units larger.
            GUI.SetNextControlName(id);if(GUI.GetNameOfFocusedControl()==id)RoundFill(new Rect(r.x-2,r.y-2,r.width+4,r.height+4),Aqua,12);
            // The plate color is disabled gray, or brightened by 18% on hover and by only 5% while
            // some control holds the capture.
            Color c=primary?Orange:Ivory;if(!GUI.enabled)c=new Color(.5f,.62f,.59f,.5f);else if(r.Contains(Event.current.mousePosition))c=Color.Lerp(c,Color.white,GUIUtility.hotControl!=0?.05f:.18f);
            RoundFill(r,c,11);
            // Repeat buttons always use the plain button style, whatever primary says.
            return repeat?GUI.RepeatButton(r,label,button):GUI.Button(r,label,primary?fire:button);
    }
    static void Panel(Rect r,float radius,float alpha=.38f,float shadowAlpha=0f) {
        // The shadow is drawn only when shadowAlpha is positive, offset 4 units down and slightly
        // rounder.
        if(shadowAlpha>0)RoundFill(new Rect(r.x+1f,r.y+4f,r.width,r.height),new Color(0,0,0,shadowAlpha),radius+2f);
        RoundFill(r,new Color(Teal.r,Teal.g,Teal.b,alpha),radius);
    }
    static void RoundFill(Rect rect,Color color,float radius)
    {
        // Draws only on Repaint, so calling this during other events costs nothing.
        if(Event.current.type!=EventType.Repaint)return;
        // The radius is capped at half the shorter side. Example: a 20x8 rect asked for 11 gets 4,
        // which draws as a pill.
        GUI.DrawTexture(rect,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,color,0,Mathf.Min(radius,Mathf.Min(rect.width,rect.height)*.5f));
    }
    static void Fill(Rect rect,Color color) {
        if(Event.current.type!=EventType.Repaint)return;
        // Tints through GUI.color and restores the previous tint straight away.
        var old=GUI.color;GUI.color=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=old;
    }
}
}
