/*
 * Builds one macro guide map over a fixed 10000 by 4000 world frame. Generate maps each tile cell
 * to world coordinates, Evaluate runs the selected field, and the result is clamped to 0..1 and
 * scaled by intensity. Fields are made from shared shapes (edge bands, ellipses, capsules, route
 * polylines) placed around four city points and a dungeon point, sampled at positions displaced by
 * warp noise. Fields feed each other: Enclosure and Foothills combine RangeMass with RangeRelief,
 * HillAmplitude subtracts RouteCorridor, and the region fields suppress one another. All noise
 * goes through Hash, which mixes in seed, so changing seed reshapes every field.
 */
using System;
using MapMagic.Nodes;
using MapMagic.Products;
using Den.Tools;
using Den.Tools.Matrices;
using UnityEngine;

namespace MapMagic.Nodes.MatrixGenerators
{
    // Mainland / mountain-range macro guide fields. One field is selected per node and
    // sampled in world units over a fixed WorldX x WorldZ frame:
    //   MountainEnclosure      = max(RangeMass * (1 - RangeRelief), edge ring)
    //   FoothillBand           = RangeMass * (1 - RangeRelief), banded
    //   HillAmplitude          = roughness, damped around cities and routes
    //   BasinLift              = flat inhabited uplands
    //   RegionPlains/Forest/Cold/Dry = broad climate-label fields
    //   RouteCorridor          = corridors along the city-to-city routes.
    [Serializable]
    [GeneratorMenu(menu = "Map/Initial", name = "WT Mainland Macro", disengageable = true,
        colorType = typeof(MatrixWorld))]
    public class WTMainlandMacro200 : Generator, IOutlet<MatrixWorld>
    {
        /// <summary>
        /// Picks the single function Evaluate runs per sample; other fields are computed only when
        /// the selected one calls them.
        /// </summary>
        public enum Field
        {
            MountainEnclosure,
            FoothillBand,
            HillAmplitude,
            BasinLift,
            RegionPlains,
            RegionForest,
            RegionCold,
            RegionDry,
            RouteCorridor
        }

        public Field field = Field.MountainEnclosure;
        /// <summary>
        /// Multiplies the already clamped value, so output spans 0 to intensity and is not clamped
        /// again.
        /// </summary>
        public float intensity = 1f;
        /// <summary>
        /// Added to the salt of every Hash call, so each seed gives a different but repeatable
        /// layout.
        /// </summary>
        public int seed = 20260918;

        /// <summary>
        /// Fixed frame for all shapes: EdgeDistance, the edge bands and all city and route
        /// coordinates assume world positions inside 0..WorldX by 0..WorldZ, whatever the terrain's
        /// actual size.
        /// </summary>
        public const float WorldX = 10000f;
        public const float WorldZ = 4000f;

        /// <summary>
        /// The route arrays below repeat these city and dungeon coordinates at their ends, so
        /// moving a point means editing both.
        /// </summary>
        public const float CityAx = 900f, CityAz = 2500f;
        public const float CityBx = 3480f, CityBz = 3360f;
        public const float CityCx = 6120f, CityCz = 2280f;
        public const float CityDx = 8680f, CityDz = 3220f;
        public const float DungeonX = 9500f, DungeonZ = 900f;

        public override (string, int) GetCodeFileLine () => GetCodeFileLineBase();

        public override void Generate (TileData data, StopToken stop)
        {
            MatrixWorld result = new MatrixWorld(data.area.full.rect, data.area.full.worldPos, data.area.full.worldSize, data.globals.height);

            // A disabled node still stores the untouched matrix, so a product is always available
            // to later nodes.
            if (!enabled)
            {
                data.StoreProduct(this, result);
                return;
            }

            Coord min = result.rect.Min;
            Coord max = result.rect.Max;
            // The first cell maps to worldPos and the last to worldPos + worldSize; Max(1, …)
            // avoids dividing by zero on a one-cell side. E.g. size 513, offset 0, worldPos 0,
            // worldSize 1000: x = 256 gives 256 / 512 * 1000 = 500.
            float sizeX = Mathf.Max(1, result.rect.size.x - 1);
            float sizeZ = Mathf.Max(1, result.rect.size.z - 1);

            for (int x = min.x; x < max.x; x++)
            {
                // Cancellation is checked once per column and returns without storing any product.
                if (stop != null && stop.stop) return;
                float wx = ((x - result.rect.offset.x) / sizeX) * result.worldSize.x + result.worldPos.x;

                for (int z = min.z; z < max.z; z++)
                {
                    float wz = ((z - result.rect.offset.z) / sizeZ) * result.worldSize.z + result.worldPos.z;
                    result[x, z] = Mathf.Clamp01(Evaluate(wx, wz)) * intensity;
                }
            }

            data.StoreProduct(this, result);
        }

        private float Evaluate (float x, float z)
        {
            switch (field)
            {
                case Field.MountainEnclosure: return Enclosure(x, z);
                case Field.FoothillBand: return Foothills(x, z);
                case Field.HillAmplitude: return HillAmplitude(x, z);
                case Field.BasinLift: return BasinLift(x, z);
                case Field.RegionPlains: return RegionPlains(x, z);
                case Field.RegionForest: return RegionForest(x, z);
                case Field.RegionCold: return RegionCold(x, z);
                case Field.RegionDry: return RegionDry(x, z);
                case Field.RouteCorridor: return RouteCorridor(x, z);
            }
            // Any enum value not listed yields 0.
            return 0f;
        }

        // ---- RangeMass: mountain bands along the four world edges plus ridge capsules ----
        private float RangeMass (float x, float z)
        {
            // Warping first means every band edge and ridge below is sampled at a displaced point,
            // so straight edges and segments come out irregular.
            MacroWarp(x, z, out float wx, out float wz);

            // West (A/B), east (E/F), south (C/D) and north (G/H) band widths / transitions.
            float massA = 430f + 210f * SFbm(0f, wz, 1600f, 2, 101)
                               + 360f * Gauss(wz - 700f, 900f)
                               - 290f * Gauss(wz - CityAz, 820f)
                               - 180f * Gauss(wz - 3850f, 520f);
            // Each edge term's noise is sampled on a line with one coordinate held constant, so
            // widths vary only along that edge; Gauss terms add or remove width at set positions,
            // including dips centred on city coordinates.
            float massB = 470f + 160f * SFbm(0f, wz + 3000f, 1400f, 2, 102);
            float massE = 740f + 270f * SFbm(1f, wz, 1500f, 2, 201)
                               + 400f * Gauss(wz - 1000f, 1100f)
                               - 300f * Gauss(wz - CityDz, 760f);
            float massF = 300f + 130f * SFbm(1f, wz + 1700f, 1200f, 2, 202);
            float massC = 380f + 220f * SFbm(wx, 0f, 2600f, 3, 301)
                               + 400f * Gauss(wx - 5300f, 1150f)
                               + 520f * Gauss(wx - 9150f, 1150f)
                               - 230f * Gauss(wx - 2400f, 1000f)
                               - 190f * Gauss(wx - 6900f, 800f);
            float massD = 360f + 160f * SFbm(wx + 1200f, 1f, 2000f, 2, 302);
            float massG = 400f + 250f * SFbm(wx, 1f, 2200f, 3, 401)
                               + 700f * Gauss(wx - CityBx, 1350f)
                               + 300f * Gauss(wx - 6600f, 900f)
                               - 300f * Gauss(wx - 5600f, 620f)
                               - 250f * Gauss(wx - 1900f, 720f);
            float massH = 330f + 150f * SFbm(wx + 900f, 2f, 1800f, 2, 402);

            // Floors keep every band present. E.g. at wz = CityAz (2500), massA is about 430 + 49
            // − 290 − 6 ≈ 183 plus up to ±210 noise, so the 240 floor often sets the west band
            // near city A.
            massA = Mathf.Max(240f, massA);
            massE = Mathf.Max(300f, massE);
            massC = Mathf.Max(220f, massC);
            massG = Mathf.Max(220f, massG);
            massB = Mathf.Max(200f, massB);
            massF = Mathf.Max(200f, massF);
            massD = Mathf.Max(200f, massD);
            massH = Mathf.Max(200f, massH);

            // Finer noise is added after the floors, so final widths can dip below them, e.g.
            // massA down to 240 − 150 = 90.
            massA += 150f * SFbm(0f, wz + 500f, 700f, 2, 111);
            massE += 160f * SFbm(1f, wz + 800f, 640f, 2, 211);
            massC += 150f * SFbm(wx + 400f, 0f, 760f, 2, 311);
            massG += 150f * SFbm(wx + 1600f, 1f, 720f, 2, 411);

            // The north band is thinned and softened behind city B.
            float nearB = Gauss(wx - CityBx, 560f);
            // At wx = CityBx nearB is 1, giving a 200-unit band with a 560-unit transition; 560
            // units away nearB is about 0.61.
            massG = Mathf.Lerp(massG, 200f, nearB);
            massH = Mathf.Lerp(massH, 560f, nearB);

            // Inward distance is wx for west, WorldX − wx for east, wz for south and WorldZ − wz
            // for north; the strongest band wins at each point.
            float mass = Mathf.Max(
                Mathf.Max(Band(wx, massA, massB, wz, 860f, 1301), Band(WorldX - wx, massE, massF, wz, 760f, 1302)),
                Mathf.Max(Band(wz, massC, massD, wx, 980f, 1303), Band(WorldZ - wz, massG, massH, wx, 1150f, 1304)));
            // Ridge capsules combine by max, so they only add mass; this first one runs from the
            // north edge down to city C's z.
            mass = Mathf.Max(mass, Capsule(wx, wz, 5120f, WorldZ, 5380f, CityCz, 290f, 430f));
            mass = Mathf.Max(mass, Capsule(wx, wz, 7460f, 0f, 7280f, 1720f, 270f, 400f));
            mass = Mathf.Max(mass, Capsule(wx, wz, 200f, 3450f, 1820f, 3880f, 250f, 380f));
            mass = Mathf.Max(mass, Capsule(wx, wz, 9450f, 620f, 8560f, 1460f, 430f, 520f));
            mass = Mathf.Max(mass, Capsule(wx, wz, 350f, 1250f, 1680f, 1060f, 250f, 420f));
            return Mathf.Clamp01(mass);
        }

        /// <summary>
        /// Returns 1 up to width inward from the edge, easing to 0 by width + transition. Passes
        /// are cut only in the inner part: uphillMix is 0 for the outer 18% of the span and 1 past
        /// 95%, and where the along-edge noise passes about 0.56 the band drops by up to 85%. At
        /// inward 0 the band is 1 with no cut.
        /// </summary>
        private float Band (float inward, float width, float transition, float along, float valleyScale, int valleySeed)
        {
            float band = 1f - SmoothStep(width, width + transition, inward);
            if (band <= 0f) return 0f;

            float uphillMix = SmoothStep(0.18f, 0.95f, inward / (width + transition));
            // valleySeed * 7 is a constant second coordinate, so the pass noise varies only along
            // the edge.
            float pass = SmoothStep(0.56f, 0.86f, Fbm(along, valleySeed * 7f, valleyScale, 2, valleySeed));
            return band * (1f - 0.85f * pass * uphillMix);
        }

        /// <summary>
        /// Measures where mountain mass is carved away: city basins, main route corridors, capsules
        /// beside city B, a narrow cut near the north edge and weaker alternate exits. Enclosure
        /// and Foothills multiply RangeMass by one minus this value.
        /// </summary>
        private float RangeRelief (float x, float z)
        {
            LocalWarp(x, z, out float bx, out float bz);

            // Each city gets an ellipse, and city B also a capsule running south-west from it;
            // weights below 1 leave some mass standing.
            float basin = Mathf.Max(
                          Mathf.Max(
                          Mathf.Max(
                          Mathf.Max(0.82f * Ellipse(bx, bz, CityBx, 3280f, 900f, 520f, 0.16f),
                                    0.90f * Capsule(bx, bz, CityBx, 3280f, 3150f, 2560f, 300f, 460f)),
                                    Ellipse(bx, bz, CityAx, CityAz, 950f, 780f, 0.45f)),
                                    Ellipse(bx, bz, CityCx, CityCz, 900f, 760f, 0.45f)),
                                    0.90f * Ellipse(bx, bz, CityDx, CityDz, 780f, 620f, 0.4f));

            // corridorFade is 0 within 140 units of the frame edge and 1 beyond 760, so route,
            // capsule and exit carving is removed near the rim; the basins are not faded.
            float corridorFade = SmoothStep(140f, 760f, EdgeDistance(x, z));
            float route = Polyline(bx, bz, RouteAB, 300f, 520f);
            route = Mathf.Max(route, Polyline(bx, bz, RouteBC, 300f, 520f));
            route = Mathf.Max(route, Polyline(bx, bz, RouteCD, 300f, 520f));
            route = Mathf.Max(route, Polyline(bx, bz, RouteDM, 240f, 450f));

            float relief = Mathf.Max(
                           Mathf.Max(
                           Mathf.Max(basin, 0.92f * corridorFade * route),
                                     0.94f * corridorFade * Capsule(bx, bz, 2920f, 3200f, CityBx, CityBz, 430f, 640f)),
                                     0.94f * corridorFade * Capsule(bx, bz, CityBx, CityBz, 4180f, 3180f, 430f, 640f));

            // A tighter 90 to 420 ramp lets the narrow cut reach closer to the edge than the
            // corridors do.
            float edgeFade = SmoothStep(90f, 420f, EdgeDistance(x, z));
            relief = Mathf.Max(relief, 0.88f * edgeFade * Capsule(bx, bz, 5280f, 3700f, 5540f, 3480f, 80f, 110f));

            float exits = Polyline(bx, bz, RouteABOpen, 200f, 380f);
            exits = Mathf.Max(exits, Polyline(bx, bz, RouteBCOpen, 200f, 380f));
            exits = Mathf.Max(exits, Polyline(bx, bz, RouteCDOpen, 200f, 380f));
            // Alternate exits carve at most 0.45, leaving partial ridges along them.
            return Mathf.Clamp01(Mathf.Max(relief, 0.45f * corridorFade * exits));
        }

        /// <summary>
        /// The 1.25 power steepens the falloff (0.5 becomes about 0.42). The edge term is 0.95
        /// within 140 units of the frame and 0 beyond 380, because SmoothStep with reversed edges
        /// descends.
        /// </summary>
        private float Enclosure (float x, float z)
        {
            float range = Mathf.Pow(RangeMass(x, z) * (1f - RangeRelief(x, z)), 1.25f);
            float edge = SmoothStep(380f, 140f, EdgeDistance(x, z));
            return Mathf.Max(range, edge * 0.95f);
        }

        /// <summary>
        /// Keeps only the middle of the ridge value, rising over 0.02..0.28 and falling over
        /// 0.34..0.64, then scales by noise in 0.55..1. E.g. ridge 0.5 gives about 1 × 0.45 before
        /// noise.
        /// </summary>
        private float Foothills (float x, float z)
        {
            float ridge = RangeMass(x, z) * (1f - RangeRelief(x, z));
            return SmoothStep(0.02f, 0.28f, ridge) * (1f - SmoothStep(0.34f, 0.64f, ridge))
                * (0.55f + 0.45f * Fbm(x + 400f, z - 900f, 950f, 2, 777));
        }

        // ---- HillAmplitude: roughness damped around cities and routes ----
        private float HillAmplitude (float x, float z)
        {
            // centerDamp starts at 1 and loses weight for each city ellipse and for RouteCorridor;
            // it can go negative until the clamp below.
            LocalWarp(x, z, out float bx, out float bz);
            float centerDamp = 1f - 0.55f * Ellipse(bx, bz, CityAx, CityAz, 1250f, 1000f, 0.35f)
                                  - 0.40f * Ellipse(bx, bz, CityBx, 3280f, 820f, 500f, 0.3f)
                                  - 0.55f * Ellipse(bx, bz, CityCx, CityCz, 820f, 700f, 0.4f)
                                  - 0.50f * Ellipse(bx, bz, CityDx, CityDz, 900f, 730f, 0.4f)
                                  - 0.40f * RouteCorridor(x, z);
            {
                float routeRelief = Polyline(bx, bz, RouteAB, 130f, 360f);
                routeRelief = Mathf.Max(routeRelief, Polyline(bx, bz, RouteBC, 130f, 360f));
                routeRelief = Mathf.Max(routeRelief, Polyline(bx, bz, RouteCD, 130f, 360f));
                routeRelief = Mathf.Max(routeRelief, Polyline(bx, bz, RouteDM, 110f, 320f));
                // Wider route relief is subtracted next and the total is held in 0.22..1, so
                // roughness never drops below 22% of its noise.
                centerDamp = Mathf.Clamp(centerDamp - 0.45f * routeRelief, 0.22f, 1f);
            }
            // The noise factor spans 0.72 to 1.10, so undamped areas can exceed 1; Generate clamps
            // them back.
            return centerDamp * (0.72f + 0.38f * Fbm(x + 1700f, z - 800f, 2600f, 2, 909));
        }

        // ---- BasinLift: flatter inhabited uplands ----
        private float BasinLift (float x, float z)
        {
            LocalWarp(x, z, out float bx, out float bz);
            float active = Mathf.Max(
                           0.74f * Ellipse(bx, bz, CityBx, 3260f, 980f, 620f, 0.2f),
                           0.62f * Ellipse(bx, bz, CityDx, CityDz, 1000f, 820f, 0.45f));
            // This eastern ramp uses unwarped x, rising from 6300 to 9200, and is weighted 0.42,
            // so the city B and D ellipses give the stronger lifts.
            float inward = SmoothStep(6300f, 9200f, x) * (0.62f + 0.38f * Fbm(x, z, 2200f, 2, 313));
            return Mathf.Max(active, 0.42f * inward);
        }

        // ---- Region guides: broad, separate layers ----
        private float RegionPlains (float x, float z)
        {
            // RegionWarp displaces by up to 480 and 400 units, well beyond LocalWarp's 150, so
            // region borders are broader and softer.
            RegionWarp(x, z, out float rx, out float rz);
            float inhabited = Mathf.Max(Mathf.Max(
                Ellipse(rx, rz, CityAx, CityAz, 2300f, 1650f, 0.28f),
                0.9f * Ellipse(rx, rz, 1600f, 2200f, 1700f, 1300f, 0.32f)),
                0.7f * Ellipse(rx, rz, 1800f, 3100f, 1400f, 900f, 0.38f));
            // Plains are suppressed by mountains, forest and cold, all sampled at the unwarped
            // point; e.g. where forest is 1 and the others 0, only 15% remains.
            return inhabited * (1f - 0.8f * RangeMass(x, z))
                * (1f - 0.85f * RegionForest(x, z))
                * (1f - 0.9f * RegionCold(x, z));
        }

        private float RegionForest (float x, float z)
        {
            RegionWarp(x, z, out float rx, out float rz);
            float green = Mathf.Max(Mathf.Max(Mathf.Max(
                Ellipse(rx, rz, CityBx, 3280f, 1750f, 1250f, 0.28f),
                0.8f * Ellipse(rx, rz, 2800f, 3000f, 1100f, 950f, 0.35f)),
                0.7f * Ellipse(rx, rz, 4300f, 3000f, 1100f, 1000f, 0.35f)),
                0.55f * Ellipse(rx, rz, 3600f, CityAz, 900f, 800f, 0.4f));
            // Scaled by noise between 0.4 and 1 and reduced by up to 75% where cold is full.
            return green * (0.4f + 0.6f * Fbm(x - 2200f, z + 1400f, 1400f, 2, 424))
                * (1f - 0.75f * RegionCold(x, z));
        }

        private float RegionCold (float x, float z)
        {
            RegionWarp(x, z, out float rx, out float rz);
            // The SmoothStep on rx makes a full cold band east of 9100; cold references no other
            // region, while forest, plains and dry all subtract it.
            float cold = Mathf.Max(Mathf.Max(
                SmoothStep(7200f, 9100f, rx),
                0.92f * Ellipse(rx, rz, CityDx, CityDz, 1550f, 1200f, 0.22f)),
                0.75f * Ellipse(rx, rz, 9200f, 2400f, 1200f, 1400f, 0.3f));
            return cold * (0.72f + 0.28f * Fbm(x + 600f, z + 1900f, 2100f, 2, 515));
        }

        private float RegionDry (float x, float z)
        {
            RegionWarp(x, z, out float rx, out float rz);
            // Each dry sample also evaluates RegionForest, RegionCold and RegionPlains, which
            // repeat the forest and cold work, so RegionCold runs four times per sample.
            float dry = Mathf.Max(Mathf.Max(Mathf.Max(
                Ellipse(rx, rz, CityCx, CityCz, 1850f, 1400f, 0.28f),
                0.8f * Ellipse(rx, rz, 5600f, 1600f, 1400f, 1000f, 0.32f)),
                0.7f * Ellipse(rx, rz, 6800f, 2800f, 1100f, 900f, 0.35f)),
                0.5f * Ellipse(rx, rz, 5000f, 2400f, 900f, 800f, 0.4f))
                * (0.5f + 0.5f * Fbm(x + 3300f, z - 700f, 1700f, 2, 616))
                * (1f - 0.85f * RegionForest(x, z))
                * (1f - 0.8f * RegionCold(x, z))
                * (1f - 0.75f * RegionPlains(x, z));
            return dry;
        }

        /// <summary>
        /// Narrow route shape: 1 within 25 units of a main route and 0 past 190 (170 for the
        /// dungeon leg); HillAmplitude reuses it for damping.
        /// </summary>
        private float RouteCorridor (float x, float z)
        {
            LocalWarp(x, z, out float lx, out float lz);
            float corridor = Polyline(lx, lz, RouteAB, 25f, 165f);
            corridor = Mathf.Max(corridor, Polyline(lx, lz, RouteBC, 25f, 165f));
            corridor = Mathf.Max(corridor, Polyline(lx, lz, RouteCD, 25f, 165f));
            corridor = Mathf.Max(corridor, Polyline(lx, lz, RouteDM, 20f, 150f));
            return corridor;
        }

        // Alternate open exit routes between the cities.
        private static readonly float[] RouteABOpen = {
            900f,  2500f,
            1480f, 2280f,
            2160f, 2140f,
            2780f, 2480f,
            3220f, 2980f,
            3480f, 3360f,
        };

        /// <summary>
        /// Arrays hold flat x, z pairs; consecutive arrays share end points equal to the city
        /// constants, so the polylines chain from city to city.
        /// </summary>
        private static readonly float[] RouteBCOpen = {
            3480f, 3360f,
            3820f, 2680f,
            4520f, 2080f,
            5320f, 1980f,
            6120f, 2280f,
        };

        private static readonly float[] RouteCDOpen = {
            6120f, 2280f,
            6780f, 1980f,
            7480f, 2080f,
            8080f, 2580f,
            8680f, 3220f,
        };

        // Main routes: A -> B -> C -> D -> dungeon.
        private static readonly float[] RouteAB = {
            900f,  2500f,
            1600f, 2780f,
            2280f, 3020f,
            2920f, 3200f,
            3480f, 3360f,
        };

        private static readonly float[] RouteBC = {
            3480f, 3360f,
            4180f, 3180f,
            4980f, 2860f,
            5580f, 2480f,
            6120f, 2280f,
        };

        private static readonly float[] RouteCD = {
            6120f, 2280f,
            6780f, 2520f,
            7560f, 2880f,
            8180f, 3100f,
            8680f, 3220f,
        };

        /// <summary>
        /// Ends at the dungeon point; wherever it is used it gets a smaller core and fade than the
        /// city-to-city routes.
        /// </summary>
        private static readonly float[] RouteDM = {
            8680f, 3220f,
            8820f, 2480f,
            9020f, 1780f,
            9220f, 1280f,
            9500f, 900f,
        };

        // ---- Noise helpers ----
        private float Hash (int hx, int hz, int s)
        {
            // Integer products wrap on overflow, mixing cell coordinates and salt; masking the
            // sign bit and dividing by int.MaxValue gives a value in 0..1.
            int h = hx * 374761393 + hz * 668265263 + (s + seed) * 1274126177;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0x7FFFFFFF) / 2147483647f;
        }

        private float Value (float x, float z, int s)
        {
            // Value noise: hashes at the four surrounding integer corners are blended bilinearly
            // with smoothstep weights, so the field is continuous with zero slope at lattice
            // points.
            int ix = Mathf.FloorToInt(x);
            int iz = Mathf.FloorToInt(z);
            float tx = x - ix;
            float tz = z - iz;
            float fx = tx * tx * (3f - 2f * tx);
            float fz = tz * tz * (3f - 2f * tz);

            float v00 = Hash(ix, iz, s);
            float v10 = Hash(ix + 1, iz, s);
            float v01 = Hash(ix, iz + 1, s);
            float v11 = Hash(ix + 1, iz + 1, s);
            return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fz);
        }

        private float Fbm (float x, float z, float scale, int octaves, int s)
        {
            // scale is the feature size in world units, floored at 1; each octave doubles
            // frequency, halves amplitude and shifts the salt by 101. Dividing by the amplitude
            // sum (1.5 for two octaves) keeps the result in 0..1.
            float freq = 1f / Mathf.Max(1f, scale);
            float amp = 1f, sum = 0f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += Value(x * freq, z * freq, s + i * 101) * amp;
                norm += amp;
                amp *= 0.5f;
                freq *= 2f;
            }
            return sum / norm;
        }

        // Signed fbm in [-1, 1].
        private float SFbm (float x, float z, float scale, int octaves, int s)
        {
            return Fbm(x, z, scale, octaves, s) * 2f - 1f;
        }

        // Domain-warped fields: offset the sample point by a very low-frequency field.
        private void MacroWarp (float x, float z, out float wx, out float wz)
        {
            // Displacement reaches up to 620 + 260 = 880 units in x and 300 + 140 = 440 in z.
            wx = x + 620f * SFbm(x, z, 3200f, 2, 811) + 260f * SFbm(x + 2300f, z - 1700f, 1250f, 2, 917);
            wz = z + 300f * SFbm(x - 1500f, z + 900f, 2700f, 2, 733) + 140f * SFbm(x + 700f, z + 2600f, 1100f, 2, 641);
        }

        private void LocalWarp (float x, float z, out float bx, out float bz)
        {
            // Up to 150 units per axis at a 640-unit scale, used for the city, route and corridor
            // shapes.
            bx = x + 150f * SFbm(x, z, 640f, 2, 555);
            bz = z + 150f * SFbm(x + 900f, z - 400f, 640f, 2, 556);
        }

        private void RegionWarp (float x, float z, out float rx, out float rz)
        {
            rx = x + 480f * SFbm(x + 5000f, z, 2000f, 2, 231);
            rz = z + 400f * SFbm(x - 800f, z + 3100f, 1850f, 2, 232);
        }

        private static float EdgeDistance (float x, float z)
        {
            // Distance to the nearest side of the fixed WorldX by WorldZ frame; negative outside
            // it.
            float dx = Mathf.Min(x, WorldX - x);
            float dz = Mathf.Min(z, WorldZ - z);
            return Mathf.Min(dx, dz);
        }

        private static float SmoothStep (float edge0, float edge1, float v)
        {
            // A near-zero width becomes a hard step at edge0; with edge0 > edge1 the curve
            // descends.
            float width = edge1 - edge0;
            if (width > -0.0001f && width < 0.0001f) return v >= edge0 ? 1f : 0f;
            float t = Mathf.Clamp01((v - edge0) / width);
            return t * t * (3f - 2f * t);
        }

        private static float Gauss (float d, float sigma)
        {
            // Unnormalised bell: 1 at d = 0, about 0.61 at one sigma, about 0.14 at two.
            float r = d / sigma;
            return Mathf.Exp(-0.5f * r * r);
        }

        // 1 at the ellipse center, falling to 0 past the radius.
        private static float Ellipse (float px, float pz, float cx, float cz, float rx, float rz, float inner)
        {
            // d is the distance in radius units; the shape is 1 up to inner and 0 from 1. E.g. rx
            // 950, inner 0.45, a point 475 east of center gives d = 0.5 and about 0.98.
            float dx = (px - cx) / rx;
            float dz = (pz - cz) / rz;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            return 1f - SmoothStep(inner, 1f, d);
        }

        private static float SegDistance (float px, float pz, float ax, float az, float bx, float bz)
        {
            // Projects the point onto the segment with t clamped to 0..1, so past the ends
            // distance is to the end point; a near-zero-length segment uses its start.
            float vx = bx - ax, vz = bz - az;
            float wx = px - ax, wz = pz - az;
            float vv = vx * vx + vz * vz;
            float t = vv <= 0.0001f ? 0f : Mathf.Clamp01((wx * vx + wz * vz) / vv);
            float dx = wx - vx * t;
            float dz = wz - vz * t;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // 1 at the centerline, falling to 0 over `fade` beyond `core`.
        private static float Capsule (float px, float pz, float ax, float az, float bx, float bz, float core, float fade)
        {
            // E.g. core 290, fade 430: 1 within 290 units of the segment, 0 from 720.
            float d = SegDistance(px, pz, ax, az, bx, bz);
            return 1f - SmoothStep(core, core + fade, d);
        }

        // Min-distance to any segment of an open polyline, same 1/0 fall-off.
        private static float Polyline (float px, float pz, float[] pts, float core, float fade)
        {
            // Steps two values at a time, one segment per neighbouring point pair; with fewer than
            // two points no segment is tested and the result is 0, and a trailing odd value is
            // ignored.
            float best = float.MaxValue;
            for (int i = 0; i + 3 < pts.Length; i += 2)
            {
                float d = SegDistance(px, pz, pts[i], pts[i + 1], pts[i + 2], pts[i + 3]);
                if (d < best) best = d;
            }
            return 1f - SmoothStep(core, core + fade, best);
        }
    }
}
