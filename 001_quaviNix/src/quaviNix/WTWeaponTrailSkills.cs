/*
 * Maps exact skill names to trail Style values, kept in a static ordinal dictionary built once
 * when the class is first used. Every style starts from Base's defaults; the preset helpers then
 * override lifetime, taper, blade fraction, colors or the both-hands flag. TryGet and Has reject
 * null or empty names before the lookup, and TryGet yields a default Style on a miss.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    public static class WTWeaponTrailSkills
    {
        public struct Style
        {
            /// <summary>
            /// Both bounds are fractions of the cast length: for a 1 s cast, 0.10 to 0.90 opens
            /// emission 0.1 s after the cast starts and closes it at 0.9 s.
            /// </summary>
            public float start;          // normalized window over the cast duration
            public float end;
            public float lifetime;       // seconds a sample stays alive
            public float minTipSpeed;    // m/s floor for emitting samples
            /// <summary>
            /// This is passed to the blade-point resolver, which clamps it to between 0.2 and 0.98
            /// of the blade length.
            /// </summary>
            public float bladeFraction;  // from the tip back toward the hand
            public float taperMin;       // half-width multiplier for the oldest part of the ribbon
            public Color tip, baseEdge;
            public bool bothHands;       // claws draw the off-hand blade too
        }

        // Exact skill names; unknown names draw nothing.
        static Dictionary<string, Style> BuildTable()
        {
            // Ordinal comparison is case-sensitive, so "low slash" finds nothing. Indexer
            // assignment means a name listed twice keeps its last style.
            var table = new Dictionary<string, Style>(StringComparer.Ordinal);
            // Brisk short steel arc.
            foreach (var name in new[] { "Low Slash", "Quick Cut", "Raking Sweep", "Sweeping Guard", "Cleave", "Crippling Blow", "Riposte", "Counterstrike", "Rebuke", "Guard Charge", "Pounce" })
                table[name] = Steel(0.10f, 0.90f);
            // Short fast thrust, quicker fade.
            foreach (var name in new[] { "Throat Jab", "Precision Strike" })
                table[name] = Thrust();
            // Heavy warm arc.
            foreach (var name in new[] { "Heavy Strike", "Crescent Cleave", "Skullbreaker", "Overhead Smash", "Savage Blow", "Shockwave" })
                table[name] = Heavy();
            // Dark red cut.
            foreach (var name in new[] { "Crimson Cleave", "Blood Sweep", "Blood Rush", "Bloodlash", "Hammering Blood", "Bloodbound Blood Rebuke" })
                table[name] = Blood();
            // Lavender arc; the thrust shape ends a touch earlier and fades faster.
            foreach (var name in new[] { "Arcane Sweep", "Arcane Slash", "Elemental Shock" })
                table[name] = Arcane(0.10f, 0.90f);
            // Same lavender as the other Arcane entries, but the window closes at 0.85 and samples
            // live 0.10 s instead of 0.14 s.
            table["Elemental Thrust"] = Arcane(0.10f, 0.85f, 0.10f);
            // Pale claw arcs, both hands.
            foreach (var name in new[] { "Twin Slash", "Rake Through", "Throat Rip", "Savage Rend" })
                table[name] = Claws();
            // Warm gold arc.
            table["Hammer Seal"] = Holy();
            return table;
        }

        static Style Base(float start, float end)
        {
            // Defaults: samples live 0.14 s, the tip must move at least 2.2 m/s, the base sits
            // 0.68 of the blade length back from the tip, and the oldest part keeps 35% of its
            // half-width.
            return new Style { start = start, end = end, lifetime = 0.14f, minTipSpeed = 2.2f, bladeFraction = 0.68f,
                taperMin = 0.35f,
                tip = new Color(0.86f, 0.93f, 1f, 0.6f), baseEdge = new Color(0.55f, 0.62f, 0.95f, 0.08f),
                bothHands = false };
        }

        static Style Steel(float start, float end) { return Base(start, end); }

        static Style Thrust()
        {
            var s = Base(0.10f, 0.85f);
            // A thrust gets a shorter life, a narrower tail and a ribbon covering less of the
            // blade.
            s.lifetime = 0.10f; s.taperMin = 0.20f; s.bladeFraction = 0.60f;
            return s;
        }

        static Style Heavy()
        {
            var s = Base(0.10f, 0.90f);
            s.lifetime = 0.18f;
            s.tip = new Color(1f, 0.95f, 0.82f, 0.62f); s.baseEdge = new Color(0.95f, 0.7f, 0.4f, 0.08f);
            return s;
        }

        static Style Blood()
        {
            var s = Base(0.10f, 0.90f);
            s.lifetime = 0.16f;
            s.tip = new Color(1f, 0.38f, 0.32f, 0.62f); s.baseEdge = new Color(0.55f, 0.04f, 0.12f, 0.1f);
            return s;
        }

        static Style Arcane(float start, float end, float lifetimeOverride = 0f)
        {
            var s = Base(start, end);
            // Zero or a negative override keeps Base's 0.14 s lifetime.
            if (lifetimeOverride > 0f) s.lifetime = lifetimeOverride;
            s.tip = new Color(0.82f, 0.68f, 1f, 0.6f); s.baseEdge = new Color(0.4f, 0.3f, 0.9f, 0.1f);
            return s;
        }

        static Style Claws()
        {
            var s = Base(0.10f, 0.90f);
            // A fraction of 0.92 puts the base near the hand, so claw ribbons span almost the
            // whole blade.
            s.lifetime = 0.12f; s.bladeFraction = 0.92f; s.taperMin = 0.30f;
            s.tip = new Color(1f, 0.9f, 0.82f, 0.55f); s.baseEdge = new Color(0.9f, 0.45f, 0.3f, 0.08f);
            s.bothHands = true;
            return s;
        }

        static Style Holy()
        {
            var s = Base(0.10f, 0.90f);
            s.tip = new Color(1f, 0.92f, 0.55f, 0.58f); s.baseEdge = new Color(1f, 0.7f, 0.2f, 0.08f);
            return s;
        }

        /// <summary>
        /// Lists the names a style is registered for.
        /// </summary>
        public static IEnumerable<string> Names { get { return Table.Keys; } }

        public static bool TryGet(string skillName, out Style style)
        {
            style = default(Style);
            // The empty check runs first, so a null name never reaches the dictionary lookup.
            return !string.IsNullOrEmpty(skillName) && Table.TryGetValue(skillName, out style);
        }

        public static bool Has(string skillName)
        {
            return !string.IsNullOrEmpty(skillName) && Table.ContainsKey(skillName);
        }
        // Keys are exact skill names.
        static readonly Dictionary<string, Style> Table = BuildTable();
    }
}
