using UnityEngine;

namespace Moonmail2 {
// Layout math for the in-match overlay. Every rect is in logical units on the 1440x900 canvas
// (pixels divided by Scale, y down), the space MM2Hud draws in under its scaled GUI.matrix.
// Nothing here touches GUI or Event, so OwnsPointer and Update may call it outside OnGUI.
public static class MM2CarrierOverlay {
    public const float CanvasWidth=1440f, CanvasHeight=900f;
    const float Margin=16f, Edge=4f, WindWidth=168f, BarHeight=52f, GearReach=10f, AimWidth=280f, AimHeight=120f;
    const float TagHeight=22f, TagGap=6f, TagSpacing=4f, ReadoutWidth=210f, ReadoutHeight=58f, ReadoutGap=8f, AimPanelFaded=.35f;

    public readonly struct Layout {
        // World is the arena viewport. Wind is the solar wind pill at the top centre, Gear the
        // round match button at the top right with the larger GearHit around it. TeamA and TeamB
        // are the top corners either side of the wind (the outside rails are retired). Aim is the
        // corner area an aim panel would use, at the bottom left.
        public readonly Rect World, TeamA, TeamB, Wind, Aim, Gear, GearHit;
        public Layout(Rect world, Rect teamA, Rect teamB, Rect wind, Rect aim, Rect gear, Rect gearHit) {
            World=world; TeamA=teamA; TeamB=teamB; Wind=wind; Aim=aim; Gear=gear; GearHit=gearHit;
        }
        // The gear's hit area and the wind pill are overlay, not world.
        public bool Owns(Vector2 p) { return GearHit.Contains(p) || Wind.Contains(p); }
    }

    public static float Scale(float screenWidth, float screenHeight) { return Mathf.Min(screenWidth/CanvasWidth, screenHeight/CanvasHeight); }
    // Screen pixels have y up; the flip against the screen height gives GUI y down.
    public static Rect ToLogical(Rect pixel, float screenHeight, float scale) {
        return new Rect(pixel.x/scale,(screenHeight-pixel.yMax)/scale,pixel.width/scale,pixel.height/scale);
    }
    public static Vector2 ToLogical(Vector2 pixel, float screenHeight, float scale) { return new Vector2(pixel.x/scale,(screenHeight-pixel.y)/scale); }

    public static Layout Compute(Rect world) {
        var wind=new Rect(world.center.x-WindWidth/2f,world.yMin+Margin,WindWidth,BarHeight);
        var gear=new Rect(world.xMax-Margin-BarHeight,world.yMin+Margin,BarHeight,BarHeight);
        var teamA=new Rect(world.xMin,world.yMin,wind.xMin-world.xMin,wind.yMax-world.yMin);
        var teamB=new Rect(wind.xMax,world.yMin,world.xMax-wind.xMax,wind.yMax-world.yMin);
        var aim=new Rect(world.xMin+Margin,world.yMax-Margin-AimHeight,AimWidth,AimHeight);
        return new Layout(world,teamA,teamB,wind,aim,gear,Grow(gear,GearReach));
    }

    // A match fields four carriers, and every tag has room for the battery and "100%".
    public static float TagWidth(int count) { return 78f; }

    // Centred above the body; flipped below it when the tag would leave the top of the world.
    public static Rect HealthTag(Rect body, float width, in Layout l, out bool flipped) {
        var w=l.World; float y=body.yMin-TagGap-TagHeight;
        flipped=y<w.yMin+Edge;
        if (flipped) y=body.yMax+TagGap;
        return Inside(new Rect(body.center.x-width/2f,y,width,TagHeight),w);
    }

    // Rounds up, so a living carrier with any charge left never reads 0%.
    public static int HealthNumber(float health) { return Mathf.CeilToInt(health); }
    public static bool KnockedOut(bool living, float health) { return !living || health<=0f; }
    public static float HealthFraction(float health) { return Mathf.Clamp01(health/100f); }
    // The battery body at the tag's left; the HUD adds the terminal at its right edge.
    public static Rect BatteryRect(Rect tag) { return new Rect(tag.x+6f,tag.center.y-6f,22f,12f); }

    // Pushes overlapping tags apart sideways, each pair by half the overlap (more when one is held
    // at a world edge), keeping TagSpacing between them. Tags at different heights are left alone.
    public static void Separate(Rect[] tags, bool[] used, int count, in Layout l) {
        int n=Mathf.Min(count,Mathf.Min(tags.Length,used.Length)); var w=l.World;
        for (int pass=0;pass<8;pass++) {
            bool moved=false;
            for (int i=0;i<n;i++) for (int j=i+1;j<n;j++) {
                if (!used[i]||!used[j]) continue;
                bool iLeft=tags[i].center.x<=tags[j].center.x; int a=iLeft?i:j, b=iLeft?j:i;
                float overlap=tags[a].xMax+TagSpacing-tags[b].xMin;
                if (overlap<=.01f||tags[a].yMax<=tags[b].yMin||tags[b].yMax<=tags[a].yMin) continue;
                tags[a]=Inside(Shift(tags[a],-overlap/2f),w);
                tags[b]=Inside(Shift(tags[b],tags[a].xMax+TagSpacing-tags[b].xMin),w);
                // Held at the right edge: the left tag takes the rest.
                if (tags[a].xMax+TagSpacing>tags[b].xMin) tags[a]=Inside(Shift(tags[a],tags[b].xMin-TagSpacing-tags[a].xMax),w);
                moved=true;
            }
            if (!moved) return;
        }
    }

    // The aim panel fades while a living carrier stands in it, so the carrier stays readable.
    public static float AimPanelAlpha(Rect aim, Rect[] bodies, bool[] living, int count) {
        int n=Mathf.Min(count,Mathf.Min(bodies.Length,living.Length));
        for (int i=0;i<n;i++) if (living[i]&&Hits(bodies[i],aim)) return AimPanelFaded;
        return 1f;
    }

    // The power and angle badge sits above its anchor (the turn marker, else the tag), shifted a
    // quarter of its width away from the way the shooter faces so the rising shot stays clear.
    // Without room above it goes below the anchor.
    public static Rect ShotReadout(Rect anchor, in Layout l, int facing) {
        float x=anchor.center.x-ReadoutWidth/2f-(facing<0?-1f:1f)*ReadoutWidth*.25f, y=anchor.yMin-ReadoutGap-ReadoutHeight;
        if (y<l.World.yMin+Edge) y=anchor.yMax+ReadoutGap;
        return Inside(new Rect(x,y,ReadoutWidth,ReadoutHeight),l.World);
    }
    public static int PowerPercent(float fill) { return Mathf.Clamp(Mathf.RoundToInt(fill*100f),0,100); }

    internal static Rect Grow(Rect r, float amount) { return new Rect(r.x-amount,r.y-amount,r.width+2f*amount,r.height+2f*amount); }
    internal static Rect Shift(Rect r, float dx) { return new Rect(r.x+dx,r.y,r.width,r.height); }
    // Open overlap test: rects that only touch do not hit.
    internal static bool Hits(Rect a, Rect b) { return a.xMin<b.xMax&&b.xMin<a.xMax&&a.yMin<b.yMax&&b.yMin<a.yMax; }
    // Keeps r within the world, Edge in from each side.
    internal static Rect Inside(Rect r, Rect world) {
        return new Rect(Mathf.Clamp(r.x,world.xMin+Edge,world.xMax-Edge-r.width),Mathf.Clamp(r.y,world.yMin+Edge,world.yMax-Edge-r.height),r.width,r.height);
    }
}

// The press-and-hold arrows beside the active carrier. Holding walks WalkSpeed units a second;
// a tap (an inside release before TapStep was walked) finishes a TapStep walk; releasing ends the
// walk; held A/D keys pause it; a blocked walk or any blocker ends it.
public sealed class MM2CarrierMoveButtons {
    public enum State { Idle, Held, Finishing }
    public const float WalkSpeed=2.5f, TapStep=.25f, PlateWidth=64f, PlateHeight=50f, PlateGap=6f, HitMargin=10f, Lip=6f, Sink=4f;
    static readonly float[] Nudges={0f,20f,-20f,40f,-40f};
    State phase; int direction, matchId, turnNumber, activePlayer; bool inside; Rect capture; float walked, limit;

    public bool Active { get { return phase!=State.Idle; } }
    public bool Held { get { return phase==State.Held; } }
    public bool Inside { get { return inside; } }
    public int Direction { get { return direction; } }
    public State Phase { get { return phase; } }

    // Refused while a hold is live or without a direction. The turn is remembered so Tick can
    // drop the walk when it changes.
    public bool Press(int direction, Rect capture, int matchId, int turnNumber, int activePlayer) {
        if (phase==State.Held||direction==0) return false;
        phase=State.Held; this.direction=direction>0?1:-1; inside=true; this.capture=capture;
        this.matchId=matchId; this.turnNumber=turnNumber; this.activePlayer=activePlayer; walked=0f; limit=float.MaxValue;
        return true;
    }
    // Presses on the carrier's footprint stay with the world (drag aiming) even where the
    // forgiving hit areas reach over it.
    public int PressDirection(Vector2 p, Rect leftHit, Rect rightHit, Rect footprint, out Rect capture) {
        capture=default;
        if (footprint.Contains(p)) return 0;
        if (leftHit.Contains(p)) { capture=leftHit; return -1; }
        if (rightHit.Contains(p)) { capture=rightHit; return 1; }
        return 0;
    }
    public bool OwnsPress(Vector2 p, Rect leftHit, Rect rightHit, Rect footprint, bool available) {
        return available&&PressDirection(p,leftHit,rightHit,footprint,out _)!=0;
    }
    public bool InCapture(Vector2 p) { return phase!=State.Idle&&capture.Contains(p); }
    public void Track(bool inside) { if (phase==State.Held) this.inside=inside; }
    // An inside release before a full tap step was walked finishes that step; any other release
    // ends the walk.
    public void Release(bool inside, float movesRemaining) {
        if (phase!=State.Held) return;
        if (inside&&movesRemaining>.001f&&walked<TapStep) { phase=State.Finishing; this.inside=false; }
        else Cancel("released");
    }
    public void Cancel(string reason) { phase=State.Idle; direction=0; inside=false; capture=default; walked=0f; }
    public void Limit(float movesRemaining) { limit=Mathf.Max(0f,movesRemaining); }
    // The signed distance to walk this frame. A blocker or another match, turn or carrier ends
    // the walk; held keys or a pointer outside the capture area pause it.
    public float Tick(float dt, string blocker, int matchId, int turnNumber, int activePlayer, bool keyboardActive) {
        if (phase==State.Idle) return 0f;
        if (blocker!=null||matchId!=this.matchId||turnNumber!=this.turnNumber||activePlayer!=this.activePlayer) { Cancel(blocker??"turn"); return 0f; }
        if (keyboardActive||(phase==State.Held&&!inside)) return 0f;
        float step=Mathf.Min(WalkSpeed*Mathf.Min(dt,.1f),limit);
        if (phase==State.Finishing) step=Mathf.Min(step,TapStep-walked);
        if (step<=.00001f) { if (phase==State.Finishing) Cancel("finished"); return 0f; }
        walked+=step;
        return direction*step;
    }
    // The duel walked less than asked: a slope, a blocker or the arena edge ends the walk.
    public void ReportMovement(float requested, float spent) { if (phase!=State.Idle&&spent<requested-.001f) Cancel("blocked"); }

    // An empty plate (never placed) gives an empty hit.
    public static Rect Hit(Rect plate) { return plate.width<=0f||plate.height<=0f ? plate : MM2CarrierOverlay.Grow(plate,HitMargin); }
    public static Rect Grow(Rect r, float amount) { return MM2CarrierOverlay.Grow(r,amount); }
    // Plates sit either side of the footprint at the body's middle, nudged up or down to clear
    // tags, the power badge and the turn marker. True when both found a clear spot.
    public static bool Place(Rect body, Rect footprint, in MM2CarrierOverlay.Layout l, Rect[] tags, bool[] tagUsed, int count, Rect powerBadge, bool powerBadgeShown, Rect turnMarker, bool turnMarkerShown, out Rect left, out Rect right) {
        float y=body.center.y-PlateHeight/2f;
        bool leftClear=Plate(footprint.xMin-PlateGap-PlateWidth,y,in l,tags,tagUsed,count,powerBadge,powerBadgeShown,turnMarker,turnMarkerShown,out left);
        bool rightClear=Plate(footprint.xMax+PlateGap,y,in l,tags,tagUsed,count,powerBadge,powerBadgeShown,turnMarker,turnMarkerShown,out right);
        return leftClear&&rightClear;
    }
    static bool Plate(float x, float y, in MM2CarrierOverlay.Layout l, Rect[] tags, bool[] used, int count, Rect badge, bool badgeShown, Rect marker, bool markerShown, out Rect plate) {
        int n=Mathf.Min(count,Mathf.Min(tags.Length,used.Length));
        foreach (float dy in Nudges) {
            plate=MM2CarrierOverlay.Inside(new Rect(x,y+dy,PlateWidth,PlateHeight),l.World); bool clear=!(badgeShown&&MM2CarrierOverlay.Hits(plate,badge))&&!(markerShown&&MM2CarrierOverlay.Hits(plate,marker));
            for (int i=0;i<n&&clear;i++) if (used[i]&&MM2CarrierOverlay.Hits(plate,tags[i])) clear=false;
            if (clear) return true;
        }
        plate=MM2CarrierOverlay.Inside(new Rect(x,y,PlateWidth,PlateHeight),l.World); return false;
    }
    // The raised top face; pressed, it sinks and the lip below it shrinks.
    public static Rect Face(Rect plate, bool pressed) { return new Rect(plate.x,plate.y+(pressed?Sink:0f),plate.width,plate.height-Lip); }
    // The arrow is HeadLength + shaft long, centred on the face and pointing in direction. Column
    // 0 is the tip; the nine columns widen to the head's full half-height at the base.
    public static Rect HeadColumn(Rect face, int direction, int column) {
        float half=ArrowLength()/2f, tip=face.center.x+(direction<0?-half:half), w=MM2Hud.ArrowHeadLength/9f, h=MM2Hud.ArrowHeadHalf*(column+1)/9f;
        float x=direction<0?tip+column*w:tip-(column+1)*w;
        return new Rect(x,face.center.y-h,w+.5f,2f*h);
    }
    public static Rect Shaft(Rect face, int direction) {
        float half=ArrowLength()/2f, length=2f*half-MM2Hud.ArrowHeadLength+2f;
        return new Rect(direction<0?face.center.x+half-length:face.center.x-half,face.center.y-MM2Hud.ArrowShaft/2f,length,MM2Hud.ArrowShaft);
    }
    static float ArrowLength() { return MM2Hud.ArrowHeadLength+14f; }
}

// Where a carrier's tag hangs from: its feet, lowered by the cosmetic drop while it powers down.
public static class MM2CarrierTagAnchor {
    public static Vector3 Feet(Vector3 position, bool ending, float drop) { return ending ? position-new Vector3(0f,drop,0f) : position; }
    // An ending carrier whose top (screen pixels, y up) sank below the viewport has fallen out.
    public static bool FallenOut(bool ending, float drop, float maxScreenY, float viewportPixelYMin) { return ending&&drop>0f&&maxScreenY<viewportPixelYMin; }
}

// The small diamond that marks the carrier whose turn it is, above its body and tag.
public static class MM2ActiveTurnMarker {
    public const float Size=18f, Gap=4f;
    static readonly Color Ink=new Color(1f,.78f,.3f);
    // Starts just above the body and climbs over anything in its column (its own tag first, the
    // avoided rect when shown). Without room at the top it goes below the body instead.
    public static Rect Place(Rect body, Rect[] tags, bool[] tagUsed, int count, Rect avoid, bool avoidShown, in MM2CarrierOverlay.Layout l) {
        var w=l.World; int n=Mathf.Min(count,Mathf.Min(tags.Length,tagUsed.Length));
        var r=new Rect(body.center.x-Size/2f,body.yMin-Gap-Size,Size,Size); Clear(ref r,-1,tags,tagUsed,n,avoid,avoidShown);
        if (r.yMin<w.yMin+Gap) { r.y=body.yMax+Gap; Clear(ref r,1,tags,tagUsed,n,avoid,avoidShown); }
        return MM2CarrierOverlay.Inside(r,w);
    }
    static void Clear(ref Rect r, int way, Rect[] tags, bool[] used, int n, Rect avoid, bool avoidShown) {
        for (int pass=0;pass<=n+1;pass++) {
            bool moved=false;
            for (int i=0;i<=n;i++) {
                bool last=i==n; var other=last?avoid:tags[i];
                if ((last?!avoidShown:!used[i])||!MM2CarrierOverlay.Hits(r,other)) continue;
                r.y=way<0?other.yMin-Gap-Size:other.yMax+Gap; moved=true;
            }
            if (!moved) return;
        }
    }
    // Rows of a diamond, drawn on Repaint only by the caller.
    public static void Draw(Rect marker) {
        const int rows=6; float rowHeight=marker.height/rows;
        for (int i=0;i<rows;i++) {
            float half=marker.width/2f*(1f-Mathf.Abs((i+.5f)/rows*2f-1f))+1f;
            GUI.DrawTexture(new Rect(marker.center.x-half,marker.y+i*rowHeight,half*2f,rowHeight),Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,Ink,0,0);
        }
    }
}

// Optional carrier art components. Nothing in this build attaches them; the HUD reads them when
// a carrier carries one.
public sealed class MM2CarrierMotion : MonoBehaviour {
    public string EndingPhase { get; set; } = "none";
    public float EndingCosmeticDrop { get; set; }
}
public sealed class MM2CarrierReadability : MonoBehaviour {
    public bool PoweredDown { get; set; }
    public float CosmeticDrop { get; set; }
}
}
