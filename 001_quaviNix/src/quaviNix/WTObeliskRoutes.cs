/*
 * Holds the fixed table of four obelisk sites, each with an id, grid tile, scene name, world
 * position and destination list, plus the checks that decide whether a trip may go ahead. Lookups
 * by id or by scene are linear scans that return the first match. Evaluate tests its inputs in a
 * fixed order and returns the first deny reason, or None. Message turns a deny code into text for
 * the player. The ids here are the ones WTObeliskAttunement stores and the landing code measures
 * against.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    // Fixed world obelisk table. City A is region R1:C1.
    public static class WTObeliskRoutes
    {
        public readonly struct Site
        {
            public readonly string id;
            public readonly string tileId;
            public readonly string sceneName;
            public readonly Vector3 position;
            public readonly string[] destinations;
            public Site(string id, string tileId, string sceneName, Vector3 position, string[] destinations)
            {
                this.id = id;
                this.tileId = tileId;
                this.sceneName = sceneName;
                this.position = position;
                // A null destination list becomes an empty array, so readers need no null check.
                this.destinations = destinations ?? System.Array.Empty<string>();
            }
        }

        public const string CityA = "city-a";
        public const string Plains = "r1-c2";
        public const string Woodland = "r2-c2";
        public const string Rural = "r2-c1";

        // Visual and interaction tuning.
        public const float PulseRadiansPerSecond = Mathf.PI / 2f;
        public const float BodyWidth = 1.5f;
        public const float BodyHeight = 3f;
        public const float ArrivalClearance = 4f;
        public const float ColliderRadius = 0.75f;
        public const float LandingMargin = 0.25f;

        /// <summary>
        /// Only the starting city has a non-empty destination list.
        /// </summary>
        private static readonly Site[] sites = {
            new Site(CityA, "R1:C1", "WT_Region_R1_C1_CityA", new Vector3(740.48f, 53.69331f, 489.84f), new[] { Plains, Woodland, Rural }),
            new Site(Plains, "R1:C2", "WT_Region_R1_C2", new Vector3(2043.9f, 61.84f, 770.5f), Array.Empty<string>()),
            new Site(Woodland, "R2:C2", "WT_Region_R2_C2", new Vector3(2330.2f, 45.07f, -802.6f), Array.Empty<string>()),
            new Site(Rural, "R2:C1", "WT_Region_R2_C1", new Vector3(797.4f, 54.73f, -949.4f), Array.Empty<string>())
        };

        /// <summary>
        /// Exposed as a read-only list over the same array.
        /// </summary>
        public static IReadOnlyList<Site> Sites => sites;

        public static bool TryGet(string id, out Site site)
        {
            // Uses ordinal string equality; a null or unknown id finds nothing and leaves site at
            // its default.
            for (int i = 0; i < sites.Length; ++i)
                if (sites[i].id == id) { site = sites[i]; return true; }
            site = default;
            return false;
        }

        public static bool TryGetForScene(string sceneName, out Site site)
        {
            // Matches the exact scene name; the first site with that scene wins.
            for (int i = 0; i < sites.Length; ++i)
                if (sites[i].sceneName == sceneName) { site = sites[i]; return true; }
            site = default;
            return false;
        }

        public static bool RouteAllowed(string sourceId, string destinationId)
        {
            Site ignored;
            // Both ids must be in the table, and they must differ.
            return TryGet(sourceId, out ignored) && TryGet(destinationId, out ignored)
                   && sourceId != destinationId;
        }

        public static Vector3 Landing(Site site)
        {
            // The offset runs along world +Z only, so city A lands at (740.48, 53.69331, 493.84).
            return site.position + new Vector3(0f, 0f, ArrivalClearance);
        }

        public static bool WithinInteraction(Vector3 playerPosition, Vector3 obeliskPosition,
            float interactionRange, float colliderRadius)
        {
            // The gap is measured to the collider surface: a player 3 units from the centre, with
            // radius 0.75, has a gap of 2.25.
            return Vector3.Distance(playerPosition, obeliskPosition) - colliderRadius <= interactionRange;
        }

        public static bool LandingClearsBody(Vector3 landing, Vector3 bodyPosition, float colliderRadius)
        {
            // Vector3.zero stands for no landing and is refused.
            if (landing == Vector3.zero) return false;
            Vector3 a = landing - bodyPosition;
            a.y = 0;
            // The clearance is strict: with radius 0.75 and margin 0.25, a landing exactly 1.0
            // away horizontally fails.
            return a.magnitude > colliderRadius + LandingMargin;
        }

        public static bool StateAllows(string state, int health)
        {
            // Only a living character that is idle or moving may travel.
            return health > 0 && (state == "IDLE" || state == "MOVING");
        }

        public static WTObeliskDeny Evaluate(string sourceId, string destinationId, bool sourceKnown,
            bool destinationKnown, float surfaceGap, float interactionRange, Vector3 landing,
            Vector3 destinationBody, bool blocked, bool stateAllows, bool busy, bool landingAccepted,
            bool destinationUnlocked, long fareBronze, long carriedBronze)
        {
            // This order sets which reason the player sees when several apply; for example, a busy
            // player who is also out of range is told Busy.
            if (busy) return WTObeliskDeny.Busy;
            if (!stateAllows) return WTObeliskDeny.BadState;
            if (blocked) return WTObeliskDeny.Blocked;
            if (!sourceKnown || string.IsNullOrEmpty(sourceId)) return WTObeliskDeny.UnknownSource;
            // Checked before the route check, so a trip to the current obelisk reports Here rather
            // than NotOnAllowlist.
            if (!string.IsNullOrEmpty(sourceId) && sourceId == destinationId) return WTObeliskDeny.Here;
            if (!RouteAllowed(sourceId, destinationId)) return WTObeliskDeny.NotOnAllowlist;
            if (surfaceGap > interactionRange) return WTObeliskDeny.OutOfRange;
            if (!destinationUnlocked) return WTObeliskDeny.Locked;
            if (!destinationKnown) return WTObeliskDeny.MissingDestination;
            if (!landingAccepted || !LandingClearsBody(landing, destinationBody, ColliderRadius))
                return WTObeliskDeny.BadLanding;
            // A fare of zero or less is reported as MissingDestination rather than as a fare
            // error.
            if (fareBronze <= 0) return WTObeliskDeny.MissingDestination;
            if (carriedBronze < fareBronze) return WTObeliskDeny.CannotAfford;
            return WTObeliskDeny.None;
        }

        // Source-only subset of Evaluate.
        public static WTObeliskDeny EvaluateSource(bool sourceKnown, float surfaceGap,
            float interactionRange, bool blocked, bool stateAllows)
        {
            // There is no busy check here, unlike Evaluate.
            if (!stateAllows) return WTObeliskDeny.BadState;
            if (blocked) return WTObeliskDeny.Blocked;
            if (!sourceKnown) return WTObeliskDeny.UnknownSource;
            if (surfaceGap > interactionRange) return WTObeliskDeny.OutOfRange;
            return WTObeliskDeny.None;
        }

        // Renders a typed deny code as a player-facing message.
        public static string Message(WTObeliskDeny deny, string destinationName)
        {
            // UnknownSource, MissingDestination and BadLanding all fall through to the default
            // text.
            switch (deny)
            {
                case WTObeliskDeny.None:
                    return string.IsNullOrEmpty(destinationName)
                        ? "You arrive." : "You arrive in " + destinationName + ".";
                case WTObeliskDeny.Busy: return "Travel is already underway.";
                case WTObeliskDeny.BadState: return "You cannot travel right now.";
                case WTObeliskDeny.Blocked: return "You cannot travel while on duty.";
                case WTObeliskDeny.OutOfRange: return "You are too far from the obelisk.";
                case WTObeliskDeny.NotOnAllowlist: return "That destination is not available from here.";
                case WTObeliskDeny.Here: return "You are already here.";
                case WTObeliskDeny.Locked:
                    return string.IsNullOrEmpty(destinationName)
                        ? "You have not attuned to that obelisk."
                        : "You have not attuned to " + destinationName + ".";
                case WTObeliskDeny.CannotAfford: return "You do not have enough gold.";
                default: return "The destination landmark is not ready.";
            }
        }
    }
}
