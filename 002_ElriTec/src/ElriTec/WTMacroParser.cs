/*
 * Validates the text of a one-line chat-style macro and turns it into a WTMacroCommand. TryParse
 * drops blank and comment lines and passes the single remaining line to TryParseLine, which splits
 * off the verb and dispatches to a per-verb parser. The per-verb parsers share TryReadBlock and
 * TryParseConditions for a leading bracketed condition block, and SplitTopLevel for splitting
 * lists without cutting inside brackets. Skill and item names are checked against the loaded
 * ScriptableSkill and ScriptableItem tables, so a macro naming something absent fails to parse.
 * Every parser reports failure through a false result plus a user-facing error string, and nothing
 * is kept between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class WTMacroParser
    {
        /// <summary>
        /// Upper bound on /castsequence steps, checked in TryParseSequence; the error message there
        /// spells out the same number, so the two change together.
        /// </summary>
        public const int MaxSequenceSteps = 12;
        /// <summary>
        /// Used both when a body holds a second command line and when it holds none at all.
        /// </summary>
        private const string OneLineError = "Macro V1.5 supports one command line per macro.";

        /// <summary>
        /// Succeeds only if exactly one non-comment line is present and it parses; on any failure
        /// command is null and error is set.
        /// </summary>
        public static bool TryParse(string body, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            WTMacroCommand parsed = null;
            if (body != null)
            {
                // Converts CRLF first and then any lone CR, so Windows, old Mac and Unix line
                // endings all split into the same lines.
                string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int i = 0; i < lines.Length; ++i)
                {
                    string line = lines[i].Trim();
                    // Lines starting with # or // are treated as comments, and whitespace-only
                    // lines are skipped, so neither counts toward the one-line limit.
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
                        continue;
                    // A second command line rejects the whole macro, even when the first line
                    // parsed cleanly.
                    if (parsed != null)
                    {
                        error = OneLineError;
                        command = null;
                        return false;
                    }
                    if (!TryParseLine(line, out parsed, out error))
                    {
                        command = null;
                        return false;
                    }
                }
            }
            // Reached with nothing parsed when the body is null, empty, or holds only blank and
            // comment lines.
            if (parsed == null)
            {
                error = OneLineError;
                return false;
            }
            command = parsed;
            return true;
        }

        /// <summary>
        /// Requires a leading '/' and matches the verb case-insensitively, so "/CAST" works like
        /// "/cast"; any other verb yields "Unknown command.".
        /// </summary>
        private static bool TryParseLine(string line, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            if (line.Length == 0 || line[0] != '/')
            {
                error = "Unknown command.";
                return false;
            }

            string rest;
            // Only a space ends the verb, so "/cast\tFireball" is read as one unknown verb.
            string verb = ReadVerb(line, out rest);
            if (string.Equals(verb, "/target", StringComparison.OrdinalIgnoreCase))
                return TryParseTarget(rest, out command, out error);
            if (string.Equals(verb, "/targetparty", StringComparison.OrdinalIgnoreCase))
                return TryParseTargetParty(rest, out command, out error);
            if (string.Equals(verb, "/focus", StringComparison.OrdinalIgnoreCase))
                return TryParseBare(WTMacroCommandKind.Focus, rest, out command, out error);
            if (string.Equals(verb, "/clearfocus", StringComparison.OrdinalIgnoreCase))
                return TryParseBare(WTMacroCommandKind.ClearFocus, rest, out command, out error);
            if (string.Equals(verb, "/assist", StringComparison.OrdinalIgnoreCase))
                return TryParseBare(WTMacroCommandKind.Assist, rest, out command, out error);
            if (string.Equals(verb, "/cast", StringComparison.OrdinalIgnoreCase))
                return TryParseClauses(WTMacroCommandKind.Cast, rest, true, out command, out error);
            if (string.Equals(verb, "/use", StringComparison.OrdinalIgnoreCase))
                return TryParseClauses(WTMacroCommandKind.Use, rest, false, out command, out error);
            if (string.Equals(verb, "/castsequence", StringComparison.OrdinalIgnoreCase))
                return TryParseSequence(rest, out command, out error);

            error = "Unknown command.";
            return false;
        }

        /// <summary>
        /// Trims the text and accepts only 1 to 4, so " 3 " gives 3, while "5", "0" and "x" return
        /// false; after "5" fails, partyIndex still holds 5.
        /// </summary>
        public static bool TryParseTargetPartyIndex(string value, out int partyIndex)
        {
            partyIndex = 0;
            if (!int.TryParse(value != null ? value.Trim() : "", out partyIndex) || partyIndex < 1 || partyIndex > 4)
                return false;
            return true;
        }

        private static bool TryParseTargetParty(string rest, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            int partyIndex;
            if (!TryParseTargetPartyIndex(rest, out partyIndex))
            {
                error = "Party member index must be 1, 2, 3, or 4.";
                return false;
            }
            command = new WTMacroCommand { kind = WTMacroCommandKind.TargetParty, partyIndex = partyIndex };
            return true;
        }
        /// <summary>
        /// For verbs that take no argument: any non-whitespace text after the verb is rejected.
        /// </summary>
        private static bool TryParseBare(WTMacroCommandKind kind, string rest, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            if (!string.IsNullOrWhiteSpace(rest))
            {
                error = "Unknown command.";
                return false;
            }
            command = new WTMacroCommand { kind = kind };
            return true;
        }

        private static bool TryParseTarget(string rest, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            string trimmed = rest != null ? rest.Trim() : "";
            if (trimmed.Length == 0)
            {
                error = "Unknown command.";
                return false;
            }
            if (trimmed[0] == '[')
            {
                WTMacroConditions conditions;
                string after;
                if (!TryReadBlock(trimmed, out conditions, out after, out error))
                    return false;
                // Text after the block is rejected, so "/target [@focus] Bob" fails instead of
                // mixing both forms.
                if (!string.IsNullOrWhiteSpace(after))
                {
                    error = "Unknown command.";
                    return false;
                }
                // The block must name one of the three selectors; a block with no @ token cannot
                // say which unit to target.
                if (!conditions.hasSelector ||
                    (conditions.selector != WTMacroSelector.Focus &&
                     conditions.selector != WTMacroSelector.TargetTarget &&
                     conditions.selector != WTMacroSelector.Target))
                {
                    error = "Unknown command.";
                    return false;
                }
                // State and modifier tests are not allowed in a /target block; it may only choose
                // a unit.
                if (conditions.requireHelp || conditions.requireHarm || conditions.requireDead ||
                    conditions.requireNodead || conditions.requireShift || conditions.requireCtrl ||
                    conditions.requireAlt || conditions.requireNomod)
                {
                    error = "Unknown command.";
                    return false;
                }
                command = new WTMacroCommand
                {
                    kind = WTMacroCommandKind.Target,
                    sequenceConditions = conditions
                };
                return true;
            }
            command = new WTMacroCommand { kind = WTMacroCommandKind.Target, argument = trimmed };
            return true;
        }

        /// <summary>
        /// Parses /cast and /use as ';'-separated clauses, each an optional condition block
        /// followed by a name; "/cast [harm] Fireball; Heal" yields two clauses, Fireball guarded
        /// by harm and Heal unguarded.
        /// </summary>
        private static bool TryParseClauses(WTMacroCommandKind kind, string rest, bool skills, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            List<string> parts = SplitTopLevel(rest, ';');
            if (parts.Count == 0)
            {
                error = skills ? "Skill not found." : "Item not found.";
                return false;
            }

            List<WTMacroClause> clauses = new List<WTMacroClause>();
            for (int i = 0; i < parts.Count; ++i)
            {
                string part = parts[i];
                // An empty clause comes from "A;;B", from a trailing ';' or from a bare "/cast",
                // and is reported as an unknown command, not a missing name.
                if (string.IsNullOrWhiteSpace(part))
                {
                    error = "Unknown command.";
                    return false;
                }
                WTMacroConditions conditions = null;
                string name = part;
                // Parts are already trimmed by SplitTopLevel, so this test sees the first real
                // character of the clause.
                if (part[0] == '[')
                {
                    if (!TryReadBlock(part, out conditions, out name, out error))
                        return false;
                    // Whatever follows ']' is trimmed, so "[harm]Fireball" and "[harm] Fireball"
                    // name the same skill.
                    name = name.Trim();
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    error = skills ? "Skill not found." : "Item not found.";
                    return false;
                }
                // The skills flag picks the table: true checks skills for /cast, false checks
                // items for /use.
                if (skills)
                {
                    if (!SkillExists(name))
                    {
                        error = "Skill not found.";
                        return false;
                    }
                }
                else if (!ItemExists(name))
                {
                    error = "Item not found.";
                    return false;
                }
                clauses.Add(new WTMacroClause { conditions = conditions, name = name });
            }

            // argument mirrors the first clause's name, so code that reads only argument still
            // gets a usable name.
            command = new WTMacroCommand
            {
                kind = kind,
                argument = clauses[0].name,
                clauses = clauses.ToArray()
            };
            return true;
        }

        /// <summary>
        /// Parses "/castsequence [reset=spec] [conditions] A, B, C" in that fixed order;
        /// "reset=target/5 [harm] A, B, C" gives resetOnTarget true, resetSeconds 5, a harm block
        /// and steps A, B, C, with argument A.
        /// </summary>
        private static bool TryParseSequence(string rest, out WTMacroCommand command, out string error)
        {
            command = null;
            error = null;
            string text = rest != null ? rest.Trim() : "";
            bool resetOnTarget = false, resetOnFocus = false;
            float resetSeconds = 0f;

            if (text.StartsWith("reset=", StringComparison.OrdinalIgnoreCase))
            {
                // The reset spec ends at the first space, so it cannot contain spaces, and a reset
                // with nothing after it is rejected.
                int space = text.IndexOf(' ');
                if (space < 0)
                {
                    error = "Unknown command.";
                    return false;
                }
                string resetSpec = text.Substring(0, space);
                text = text.Substring(space + 1).Trim();
                if (!TryParseReset(resetSpec.Substring("reset=".Length), out resetOnTarget, out resetOnFocus, out resetSeconds, out error))
                    return false;
            }

            WTMacroConditions conditions = null;
            if (text.StartsWith("[", StringComparison.Ordinal))
            {
                // text is reused as the out parameter, so it now holds only what follows the
                // closing ']'.
                if (!TryReadBlock(text, out conditions, out text, out error))
                    return false;
                text = text.Trim();
            }

            List<string> steps = SplitTopLevel(text, ',');
            // A body with no step text splits into one empty piece, which is reported as "Skill
            // not found.".
            if (steps.Count == 0 || (steps.Count == 1 && string.IsNullOrWhiteSpace(steps[0])))
            {
                error = "Skill not found.";
                return false;
            }
            // Counted before any name lookups, so an overlong list fails on length even if it also
            // names unknown skills.
            if (steps.Count > MaxSequenceSteps)
            {
                error = "Cast sequence is limited to 12 steps.";
                return false;
            }
            for (int i = 0; i < steps.Count; ++i)
            {
                if (string.IsNullOrWhiteSpace(steps[i]))
                {
                    error = "Unknown command.";
                    return false;
                }
                // Conditions are allowed only in the single leading block, never on individual
                // steps.
                if (steps[i].IndexOf('[') >= 0)
                {
                    error = "Unknown command.";
                    return false;
                }
                // Step names arrive trimmed from SplitTopLevel, so "A , B" looks up "A" and "B".
                if (!SkillExists(steps[i]))
                {
                    error = "Skill not found.";
                    return false;
                }
            }

            command = new WTMacroCommand
            {
                kind = WTMacroCommandKind.CastSequence,
                argument = steps[0],
                sequenceSteps = steps.ToArray(),
                sequenceConditions = conditions,
                resetOnTarget = resetOnTarget,
                resetOnFocus = resetOnFocus,
                resetSeconds = resetSeconds
            };
            return true;
        }

        /// <summary>
        /// Reads one or two '/'-separated parts, each "target", "focus" or a positive number of
        /// seconds: "target/5" and "2.5" pass, while "target/focus", "5/5", "0" and "target/" fail.
        /// </summary>
        private static bool TryParseReset(string value, out bool resetOnTarget, out bool resetOnFocus, out float resetSeconds, out string error)
        {
            resetOnTarget = false;
            resetOnFocus = false;
            resetSeconds = 0f;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                error = "Unknown command.";
                return false;
            }
            string[] parts = value.Split('/');
            if (parts.Length == 0 || parts.Length > 2)
            {
                error = "Unknown command.";
                return false;
            }

            for (int i = 0; i < parts.Length; ++i)
            {
                string part = parts[i].Trim();
                if (string.Equals(part, "target", StringComparison.OrdinalIgnoreCase))
                {
                    // Target and focus exclude each other and may each appear once; both cases
                    // share this check.
                    if (resetOnTarget || resetOnFocus)
                    {
                        error = "Unknown command.";
                        return false;
                    }
                    resetOnTarget = true;
                    continue;
                }
                if (string.Equals(part, "focus", StringComparison.OrdinalIgnoreCase))
                {
                    if (resetOnTarget || resetOnFocus)
                    {
                        error = "Unknown command.";
                        return false;
                    }
                    resetOnFocus = true;
                    continue;
                }

                float seconds;
                // Parsed with the invariant culture, so "1.5" means one and a half seconds on any
                // system locale; zero and negative values are rejected.
                if (!float.TryParse(part, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out seconds) ||
                    seconds <= 0f)
                {
                    error = "Unknown command.";
                    return false;
                }
                if (resetSeconds > 0f)
                {
                    error = "Unknown command.";
                    return false;
                }
                resetSeconds = seconds;
            }
            // Each accepted spec sets at least one reset trigger.
            if (!resetOnTarget && !resetOnFocus && resetSeconds <= 0f)
            {
                error = "Unknown command.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits "[inner]rest" at the first ']'; the block cannot nest, and after receives
        /// everything beyond it, untrimmed.
        /// </summary>
        private static bool TryReadBlock(string text, out WTMacroConditions conditions, out string after, out string error)
        {
            conditions = null;
            after = "";
            error = null;
            int close = text.IndexOf(']');
            if (text.Length == 0 || text[0] != '[' || close < 0)
            {
                error = "Unknown command.";
                return false;
            }
            string inner = text.Substring(1, close - 1);
            after = text.Substring(close + 1);
            return TryParseConditions(inner, out conditions, out error);
        }

        private static bool TryParseConditions(string inner, out WTMacroConditions conditions, out string error)
        {
            // hasBlock lets callers tell an empty condition set from a macro that had no block.
            conditions = new WTMacroConditions { hasBlock = true };
            error = null;
            string[] tokens = inner.Split(',');
            if (tokens.Length == 0 || (tokens.Length == 1 && string.IsNullOrWhiteSpace(tokens[0])))
            {
                error = "Unknown command.";
                return false;
            }
            for (int i = 0; i < tokens.Length; ++i)
            {
                string token = tokens[i].Trim();
                if (token.Length == 0)
                {
                    error = "Unknown command.";
                    return false;
                }
                // A second @ token fails even if it repeats the first, so "[@target,@target]" is
                // rejected.
                if (token[0] == '@')
                {
                    if (conditions.hasSelector)
                    {
                        error = "Unknown command.";
                        return false;
                    }
                    if (string.Equals(token, "@target", StringComparison.OrdinalIgnoreCase))
                        conditions.selector = WTMacroSelector.Target;
                    else if (string.Equals(token, "@focus", StringComparison.OrdinalIgnoreCase))
                        conditions.selector = WTMacroSelector.Focus;
                    else if (string.Equals(token, "@targettarget", StringComparison.OrdinalIgnoreCase))
                        conditions.selector = WTMacroSelector.TargetTarget;
                    else
                    {
                        error = "Unknown command.";
                        return false;
                    }
                    conditions.hasSelector = true;
                    continue;
                }
                if (string.Equals(token, "help", StringComparison.OrdinalIgnoreCase))
                    conditions.requireHelp = true;
                else if (string.Equals(token, "harm", StringComparison.OrdinalIgnoreCase))
                    conditions.requireHarm = true;
                else if (string.Equals(token, "dead", StringComparison.OrdinalIgnoreCase))
                    conditions.requireDead = true;
                else if (string.Equals(token, "nodead", StringComparison.OrdinalIgnoreCase))
                    conditions.requireNodead = true;
                else if (string.Equals(token, "mod:shift", StringComparison.OrdinalIgnoreCase))
                    conditions.requireShift = true;
                else if (string.Equals(token, "mod:ctrl", StringComparison.OrdinalIgnoreCase))
                    conditions.requireCtrl = true;
                else if (string.Equals(token, "mod:alt", StringComparison.OrdinalIgnoreCase))
                    conditions.requireAlt = true;
                else if (string.Equals(token, "nomod", StringComparison.OrdinalIgnoreCase))
                    conditions.requireNomod = true;
                else
                {
                    error = "Unknown command.";
                    return false;
                }
            }
            // Pairs that can never be true together are rejected here, after all tokens are read,
            // whatever order they came in.
            if (conditions.requireHelp && conditions.requireHarm)
            {
                error = "Unknown command.";
                return false;
            }
            if (conditions.requireDead && conditions.requireNodead)
            {
                error = "Unknown command.";
                return false;
            }
            if (conditions.requireNomod && (conditions.requireShift || conditions.requireCtrl || conditions.requireAlt))
            {
                error = "Unknown command.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits on separator only outside brackets and trims each piece: "[a,b] X, Y" with ','
        /// gives "[a,b] X" and "Y"; null gives an empty list.
        /// </summary>
        private static List<string> SplitTopLevel(string text, char separator)
        {
            List<string> parts = new List<string>();
            if (text == null) return parts;
            int depth = 0;
            int start = 0;
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                if (c == '[')
                    ++depth;
                else if (c == ']')
                    depth = Mathf.Max(0, depth - 1);
                else if (c == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            // The final piece is always added, so "A," yields "A" and "", which callers then
            // reject as an empty entry.
            parts.Add(text.Substring(start).Trim());
            return parts;
        }

        /// <summary>
        /// rest is everything after the first space, left untrimmed for the callers to handle; with
        /// no space, rest is empty.
        /// </summary>
        private static string ReadVerb(string line, out string rest)
        {
            int space = line.IndexOf(' ');
            if (space < 0)
            {
                rest = "";
                return line;
            }
            rest = line.Substring(space + 1);
            return line.Substring(0, space);
        }

        /// <summary>
        /// Linear scan over every loaded skill, matching either the asset name or DisplayName
        /// case-insensitively; null entries are skipped.
        /// </summary>
        private static bool SkillExists(string name)
        {
            foreach (var pair in ScriptableSkill.All)
            {
                ScriptableSkill skill = pair.Value;
                if (skill == null) continue;
                if (NamesMatch(skill.name, name) || NamesMatch(skill.DisplayName, name))
                    return true;
            }
            return false;
        }

        private static bool ItemExists(string name)
        {
            foreach (var pair in ScriptableItem.All)
            {
                ScriptableItem item = pair.Value;
                if (item == null) continue;
                if (NamesMatch(item.name, name) || NamesMatch(item.DisplayName, name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null or empty strings never match anything, including each other.
        /// </summary>
        public static bool NamesMatch(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
                   string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
