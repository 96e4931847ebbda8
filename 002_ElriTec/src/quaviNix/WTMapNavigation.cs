/*
 * Static map math for a 3000 × 3000 m world split into four 1500 m quadrant zones, serving the
 * minimap, the world overview and per-zone maps. World positions become UV through their X and Z
 * offsets from a bounds' minimum. Zone rectangles, minimap view windows and party marker placement
 * are all built from that mapping. The rest are small input and display rules: map toggling,
 * Escape handling, one-time warning logging and zone labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static partial class WTMapNavigation
    {
        public const float MinimapCoverageMeters = 180f;
        public const bool InitialWorldMapOpen = false;
        public const string WorldOverviewResourcePath = "UI/Maps/WT_World_Overview";
        /// <summary>
        /// X spans 0 to 3000, Z spans -1500 to 1500, and Y spans 0 to 600.
        /// </summary>
        static readonly Bounds alphaWorldBounds = new Bounds(new Vector3(1500f, 300f, 0f), new Vector3(3000f, 600f, 3000f));
        static readonly WTMapZoneDefinition[] alphaZones = new WTMapZoneDefinition[] {
            new WTMapZoneDefinition("R1:C1", "City A", "UI/Maps/WT_Zone_CityA", new Bounds(new Vector3(750f,300f,750f), new Vector3(1500f,600f,1500f)), 1, 6),
            new WTMapZoneDefinition("R1:C2", "Plains", "UI/Maps/WT_Zone_Plains", new Bounds(new Vector3(2250f,300f,750f), new Vector3(1500f,600f,1500f)), 0, 0),
            new WTMapZoneDefinition("R2:C1", "Rural", "UI/Maps/WT_Zone_Rural", new Bounds(new Vector3(750f,300f,-750f), new Vector3(1500f,600f,1500f)), 0, 0),
            new WTMapZoneDefinition("R2:C2", "Woodland / River", "UI/Maps/WT_Zone_WoodlandRiver", new Bounds(new Vector3(2250f,300f,-750f), new Vector3(1500f,600f,1500f)), 0, 0) };

        public static Bounds AlphaWorldBounds => alphaWorldBounds;
        public static IReadOnlyList<WTMapZoneDefinition> AlphaZones => alphaZones;
        // The zone's rectangle in overview UV, e.g. City A (x 0..1500, z 0..1500) gives (0, 0.5, 0.5, 0.5).
        public static Rect GetZoneNormalizedRect(WTMapZoneDefinition zone) { Vector3 size = alphaWorldBounds.size; return new Rect((zone.worldBounds.min.x - alphaWorldBounds.min.x) / size.x, (zone.worldBounds.min.z - alphaWorldBounds.min.z) / size.z, zone.worldBounds.size.x / size.x, zone.worldBounds.size.z / size.z); }
        public static bool TryGetAlphaZone(int index, out WTMapZoneDefinition zone) { if (index >= 0 && index < alphaZones.Length) { zone = alphaZones[index]; return true; } zone = default; return false; }
        public static bool TryWorldToUv(Vector3 worldPosition, Bounds worldBounds, bool clamp, out Vector2 uv) {
            // Degenerate bounds fail with uv zero. Without clamping, points off the map give UV
            // outside 0 to 1, which callers use to detect offscreen positions.
            uv = Vector2.zero; float width = worldBounds.size.x, depth = worldBounds.size.z; if (width <= Mathf.Epsilon || depth <= Mathf.Epsilon) return false;
            uv = new Vector2((worldPosition.x - worldBounds.min.x) / width, (worldPosition.z - worldBounds.min.z) / depth); if (clamp) uv = new Vector2(Mathf.Clamp01(uv.x), Mathf.Clamp01(uv.y)); return true; }
        /// <summary>
        /// Fails for points outside the zone, leaving uv at zero.
        /// </summary>
        public static bool TryWorldToZoneUv(Vector3 worldPosition,WTMapZoneDefinition zone,out Vector2 uv){uv=Vector2.zero;return zone.ContainsXZ(worldPosition)&&TryWorldToUv(worldPosition,zone.worldBounds,true,out uv);} 
        /// <summary>
        /// Rect.Contains excludes the max edges, so a border UV such as x = 0.5 belongs to the zone
        /// that starts there.
        /// </summary>
        public static bool TryFindAlphaZoneAtOverviewUv(Vector2 uv,out int zoneIndex){zoneIndex=-1;if(uv.x<0||uv.x>1||uv.y<0||uv.y>1)return false;for(int i=0;i<alphaZones.Length;i++)if(GetZoneNormalizedRect(alphaZones[i]).Contains(uv)){zoneIndex=i;return true;}return false;}
        public static bool TryFindAlphaZoneForWorldPosition(Vector3 worldPosition,out int zoneIndex){zoneIndex=-1;for(int i=0;i<alphaZones.Length;i++)if(alphaZones[i].ContainsXZ(worldPosition)){zoneIndex=i;return true;}return false;}
        /// <summary>
        /// Builds a window coverageMeters wide around the center and slides it inward to stay
        /// within 0 to 1. For example, 180 m over 3000 m gives width 0.06, and a center at u = 0.01
        /// yields xMin 0 instead of -0.02.
        /// </summary>
        public static Rect CenteredUvRect(Vector2 centerUv, Bounds worldBounds, float coverageMeters) { float w = worldBounds.size.x > Mathf.Epsilon ? Mathf.Clamp01(coverageMeters / worldBounds.size.x) : 1f, h = worldBounds.size.z > Mathf.Epsilon ? Mathf.Clamp01(coverageMeters / worldBounds.size.z) : 1f; float x = Mathf.Clamp(centerUv.x - w * 0.5f, 0f, Mathf.Max(0f, 1f - w)), y = Mathf.Clamp(centerUv.y - h * 0.5f, 0f, Mathf.Max(0f, 1f - h)); return new Rect(x, y, w, h); }
        /// <summary>
        /// Expresses map UV relative to the visible window; a degenerate window returns the view
        /// center.
        /// </summary>
        public static Vector2 MapUvToViewUv(Vector2 mapUv, Rect visibleUvRect, bool clamp) { if (visibleUvRect.width <= Mathf.Epsilon || visibleUvRect.height <= Mathf.Epsilon) return new Vector2(0.5f, 0.5f); Vector2 r = new Vector2((mapUv.x - visibleUvRect.xMin) / visibleUvRect.width, (mapUv.y - visibleUvRect.yMin) / visibleUvRect.height); return clamp ? new Vector2(Mathf.Clamp01(r.x), Mathf.Clamp01(r.y)) : r; }
        /// <summary>
        /// Negated because UI Z rotation turns counter-clockwise on screen while positive yaw turns
        /// clockwise seen from above.
        /// </summary>
        public static float PlayerArrowRotationZ(float playerYaw) => -playerYaw;

        public struct WTPartyMarkerPlacement { public bool visible; public Vector2 anchor; public bool offscreen; public float directionZ; }
        public static WTPartyMarkerPlacement PlaceOnMinimap(Vector3 memberWorld, Vector3 localWorld, float coverageMeters) {
            var placement = new WTPartyMarkerPlacement();
            if (!TryWorldToUv(localWorld, alphaWorldBounds, false, out Vector2 localUv) || !TryWorldToUv(memberWorld, alphaWorldBounds, false, out Vector2 memberUv)) return placement;
            // The window is centered on the local player, so members outside it fall outside 0 to
            // 1 in view space.
            var rect = CenteredUvRect(localUv, alphaWorldBounds, coverageMeters); var view = MapUvToViewUv(memberUv, rect, false); bool off = view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f;
            // Offscreen markers are pinned inside a 0.06 to 0.94 inset so they stay on the
            // minimap's edge.
            placement.visible = true; placement.offscreen = off; placement.anchor = off ? new Vector2(Mathf.Clamp(view.x, .06f, .94f), Mathf.Clamp(view.y, .06f, .94f)) : view;
            // Atan2(x, y) measures clockwise from straight up and is negated for UI rotation; a
            // member directly to the right, with d = (0.5, 0), gives -90.
            if (off) { Vector2 d = view - new Vector2(0.5f, 0.5f); placement.directionZ = -Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg; }
            return placement; }
        /// <summary>
        /// Positions off the world are hidden rather than pinned.
        /// </summary>
        public static WTPartyMarkerPlacement PlaceOnOverview(Vector3 memberWorld) { var placement = new WTPartyMarkerPlacement(); if (!TryWorldToUv(memberWorld, alphaWorldBounds, false, out Vector2 uv) || uv.x<0||uv.x>1||uv.y<0||uv.y>1) return placement; placement.visible = true; placement.anchor = uv; return placement; }
        public static WTPartyMarkerPlacement PlaceInZone(Vector3 memberWorld,int zoneIndex){var placement=new WTPartyMarkerPlacement();if(!TryGetAlphaZone(zoneIndex,out WTMapZoneDefinition zone)||!TryWorldToZoneUv(memberWorld,zone,out Vector2 uv))return placement;placement.visible=true;placement.anchor=uv;return placement;}
        /// <summary>
        /// The key toggles only when no text input is active; Escape is consumed exactly when the
        /// map is open.
        /// </summary>
        public static bool ToggleMap(bool isOpen, bool keyDown, bool textInputActive) => keyDown && !textInputActive ? !isOpen : isOpen; public static bool EscapeConsumes(bool isOpen) => isOpen;
        /// <summary>
        /// Returns true the first time for a given flag and sets it, so each caller-held flag
        /// allows one warning.
        /// </summary>
        public static bool ShouldClearPlayerBinding(bool localPlayerAvailable) => !localPlayerAvailable; public static bool ShouldLogMissingDependency(ref bool warningAlreadyLogged) { if (warningAlreadyLogged) return false; warningAlreadyLogged = true; return true; }
        /// <summary>
        /// With a level range, the name gains a suffix built from the level fields, such as "City A
        /// - Lv. 1-6" for minLevel 1 and maxLevel 6.
        /// </summary>
        public static string FormatZoneInfo(WTMapZoneDefinition zone) => zone.HasLevelRange ? $"{zone.displayName} - Lv. {zone.minLevel}-{zone.maxLevel}" : zone.displayName;
    }
}
