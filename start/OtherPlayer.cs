/*
 * Adds two console commands that let a second character of the local player's account, on a host
 * running the server, enter the world and issue server commands as if its own client sent them.
 * Register puts Join and As into ConsoleDevice.Commands. Join loads and spawns a character beside
 * the player. As splits its line with Words, finds matching [Command] methods by reflection
 * through Commands, converts the words into parameter values with Arguments and Value, and invokes
 * a match on that character's behaviour. As only finds characters already in Player.onlinePlayers,
 * such as one brought in by Join.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Mirror;
using quaviNix;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The other player's machine, for the jobs between two players. The program has one client,
    /// so another character of the logged-in account enters the world as the server takes in a
    /// character that a client selects, and its commands run as its client would send them:
    ///   join &lt;character&gt;                 the character enters the world beside the player
    ///   as &lt;character&gt; &lt;command&gt; [args]  one of its commands, by name on the player or one of
    ///                                      its components (Component.Command where several have it)
    /// </summary>
    public static class OtherPlayer
    {
        // Where a character that joins stands, seen from the player: within reach to trade.
        static readonly Vector3 Beside = new Vector3(1.5f, 0, 0);

        public static void Register()
        {
            ConsoleDevice.Commands["join"] = Join;
            ConsoleDevice.Commands["as"] = As;
        }

        static void Say(string line) => ConsoleDevice.Output.WriteLine(line);

        // The server's part of a character selection (NetworkManagerMMO): load the character,
        // move it into the gameplay world and spawn it; it stands beside the player.
        static void Join(string name)
        {
            Player player = Player.localPlayer;
            // Loading and spawning are server work, so the server must be active; the local player
            // supplies the account whose characters may join.
            if (player == null || !NetworkServer.active || Database.singleton == null)
            {
                Say("join: no character of this server's in the world");
                return;
            }
            name = name.Trim();
            // The trimmed name must be among the characters the database lists for the player's
            // account.
            if (!Database.singleton.CharactersForAccount(player.account).Contains(name))
            {
                Say("join: " + player.account + " has no character " + name);
                return;
            }
            // A character already online is refused so the same character is not spawned twice.
            if (Player.onlinePlayers.ContainsKey(name))
            {
                Say("join: " + name + " is in the world");
                return;
            }
            NetworkManagerMMO manager = (NetworkManagerMMO)NetworkManager.singleton;
            // The cast on the line above throws InvalidCastException if the active manager is not
            // a NetworkManagerMMO.
            GameObject go = Database.singleton.CharacterLoad(name, manager.playerClasses, false);
            if (go == null)
            {
                Say("join: " + name + " could not be loaded");
                return;
            }
            // The object is moved to the gameplay scene before it is placed and spawned.
            GameplayWorldTransition.MoveUnspawnedPlayerToGameplayScene(go);
            // The position is set before Spawn, so the object is spawned at its place; a player at
            // (10,0,5) gives (11.5,0,5).
            go.transform.position = player.transform.position + Beside;
            NetworkServer.Spawn(go);
        }

        // as <character> [Component.]<command> [arguments]: the last text argument takes the rest
        // of the line; a player, monster or Npc is named where the command takes its netId or
        // identity.
        static void As(string rest)
        {
            // Quoted runs stay whole: «"Ann Lee" CmdSay hi» gives the words Ann Lee, CmdSay and
            // hi.
            List<string> words = Words(rest);
            if (words.Count < 2)
            {
                Say("as: as <character> <command> [arguments]");
                return;
            }
            Player player = Player.localPlayer;
            // The target must be online, must not be the local player itself, and must belong to
            // the same account.
            if (player == null || !Player.onlinePlayers.TryGetValue(words[0], out Player character) || character == null ||
                character == player || character.account != player.account)
            {
                Say("as: " + words[0] + " is no other character of this account in the world");
                return;
            }

            string wanted = words[1], component = null;
            // Only the text after the last dot is the command name; anything before it must equal
            // a behaviour type's short name.
            int dot = wanted.LastIndexOf('.');
            if (dot >= 0)
            {
                component = wanted.Substring(0, dot);
                wanted = wanted.Substring(dot + 1);
            }
            List<string> arguments = words.GetRange(2, words.Count - 2);
            var found = new List<KeyValuePair<NetworkBehaviour, MethodInfo>>();
            // Every NetworkBehaviour on the character is searched. When a component is named, only
            // types whose short name matches it, ignoring case, are searched.
            foreach (NetworkBehaviour behaviour in character.GetComponents<NetworkBehaviour>())
            {
                if (component != null && !string.Equals(behaviour.GetType().Name, component, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (MethodInfo method in Commands(behaviour.GetType()))
                    if (string.Equals(method.Name, wanted, StringComparison.OrdinalIgnoreCase))
                        found.Add(new KeyValuePair<NetworkBehaviour, MethodInfo>(behaviour, method));
            }
            if (found.Count == 0)
            {
                Say("as: " + character.name + " has no command " + words[1]);
                return;
            }
            // Collects the distinct behaviour types that hold a match. Overloads on one type leave
            // a single name and are tried in turn below, while the same command on two types makes
            // the user qualify it.
            var names = new List<string>();
            foreach (KeyValuePair<NetworkBehaviour, MethodInfo> candidate in found)
                if (!names.Contains(candidate.Key.GetType().Name)) names.Add(candidate.Key.GetType().Name);
            if (names.Count > 1)
            {
                Say("as: " + wanted + " is on " + string.Join(", ", names) + "; name one: " + names[0] + "." + wanted);
                return;
            }

            // Candidates are tried in the order found, and the first whose arguments convert is
            // invoked. With a single candidate its conversion problem is printed; with several,
            // only the summary after the loop is printed.
            foreach (KeyValuePair<NetworkBehaviour, MethodInfo> candidate in found)
            {
                ParameterInfo[] parameters = candidate.Value.GetParameters();
                if (!Arguments(character, parameters, arguments, out object[] values, out string problem))
                {
                    if (found.Count == 1) Say("as: " + candidate.Value.Name + Signature(parameters) + ": " + problem);
                    continue;
                }
                try
                {
                    // Invoke wraps an exception thrown by the command in
                    // TargetInvocationException, so the inner exception is logged to show the
                    // command's own stack. Other exceptions from Invoke propagate.
                    candidate.Value.Invoke(candidate.Key, values);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                return;
            }
            if (found.Count > 1) Say("as: no form of " + wanted + " takes " + string.Join(" ", arguments));
        }

        // The [Command] methods a behaviour's type declares or inherits, whatever their access.
        static IEnumerable<MethodInfo> Commands(Type type)
        {
            // The walk stops at NetworkBehaviour, so only the types derived from it are scanned.
            // DeclaredOnly at each level picks up private methods of base classes, which
            // GetMethods on the derived type alone would not return.
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.GetCustomAttribute<CommandAttribute>() != null)
                        yield return method;
        }

        /// <summary>
        /// Builds text like "(Int32 amount, String name)", using the runtime type names.
        /// </summary>
        static string Signature(ParameterInfo[] parameters)
        {
            var sb = new StringBuilder("(");
            for (int i = 0; i < parameters.Length; ++i)
                sb.Append(i > 0 ? ", " : "").Append(parameters[i].ParameterType.Name).Append(' ').Append(parameters[i].Name);
            return sb.Append(')').ToString();
        }

        static bool Arguments(Player character, ParameterInfo[] parameters, List<string> words, out object[] values, out string problem)
        {
            values = new object[parameters.Length];
            problem = null;
            // The last parameter, a text, takes what is left of the line (a chat message).
            bool restIsText = parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(string);
            // Fewer words than parameters always fail. Extra words are allowed only when the last
            // parameter is a string, so a command with no parameters given any words fails with
            // "needs 0 arguments".
            if (words.Count < parameters.Length || (words.Count > parameters.Length && !restIsText))
            {
                problem = "needs " + parameters.Length + " argument" + (parameters.Length == 1 ? "" : "s");
                return false;
            }
            for (int i = 0; i < parameters.Length; ++i)
            {
                // For parameters (UInt32, String) and the words 5, hello, there, the text
                // parameter becomes "hello there". Words are rejoined with single spaces.
                string word = i == parameters.Length - 1 && restIsText ? string.Join(" ", words.GetRange(i, words.Count - i)) : words[i];
                if (!Value(character, parameters[i].ParameterType, word, out values[i]))
                {
                    problem = "cannot read " + parameters[i].Name + " from " + word;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null value means failure; every accepted type yields a non-null value. Numbers use the
        /// invariant culture, so "1.5" reads the same on any machine locale.
        /// </summary>
        static bool Value(Player character, Type type, string word, out object value)
        {
            value = null;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (type == typeof(string)) value = word;
            else if (type == typeof(bool) && bool.TryParse(word, out bool flag)) value = flag;
            else if (type == typeof(int) && int.TryParse(word, NumberStyles.Integer, invariant, out int i)) value = i;
            else if (type == typeof(long) && long.TryParse(word, NumberStyles.Integer, invariant, out long l)) value = l;
            else if (type == typeof(float) && float.TryParse(word, NumberStyles.Float, invariant, out float f)) value = f;
            else if (type.IsEnum && Enum.TryParse(type, word, true, out object e)) value = e;
            else if (type == typeof(Vector3))
            {
                // A vector is written as x,y,z, for example 1,0,2.5; a spaced form such as "1, 0,
                // 2" needs quotes to stay one word.
                string[] parts = word.Split(',');
                if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, invariant, out float x) &&
                    float.TryParse(parts[1], NumberStyles.Float, invariant, out float y) &&
                    float.TryParse(parts[2], NumberStyles.Float, invariant, out float z))
                    value = new Vector3(x, y, z);
            }
            else if (type == typeof(uint))
            {
                // A numeric word is taken as the netId itself; otherwise the nearest spawned
                // object with that name supplies its netId.
                if (uint.TryParse(word, NumberStyles.Integer, invariant, out uint id)) value = id;
                else if (Named(character, word) is NetworkIdentity named) value = named.netId;
            }
            else if (type == typeof(NetworkIdentity)) value = Named(character, word);
            // A type not handled above, or a word that failed to parse, leaves value null and
            // rejects this overload.
            return value != null;
        }

        // The spawned object of that name nearest the character, as its client would pick it.
        static NetworkIdentity Named(Player character, string name)
        {
            NetworkIdentity nearest = null;
            float best = float.MaxValue;
            foreach (NetworkIdentity identity in NetworkServer.spawned.Values)
            {
                // The name must match exactly. The null check skips destroyed identities that are
                // still listed.
                if (identity == null || identity.name != name) continue;
                float distance = Vector3.Distance(identity.transform.position, character.transform.position);
                // Only a strictly smaller distance replaces the best, so among equally near
                // objects the first one enumerated wins.
                if (distance < best)
                {
                    best = distance;
                    nearest = identity;
                }
            }
            return nearest;
        }

        // The words of a line; a quoted run is one word.
        static List<string> Words(string line)
        {
            var words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    ++i;
                    continue;
                }
                if (line[i] == '"')
                {
                    // An unclosed quote runs to the end of the line, and an empty pair of quotes
                    // adds an empty word.
                    int close = line.IndexOf('"', i + 1);
                    if (close < 0) close = line.Length;
                    words.Add(line.Substring(i + 1, close - i - 1));
                    // This index can pass the line's length, which simply ends the loop. Text
                    // right after a closing quote starts a new word, so "a"b gives a and b.
                    i = close + 1;
                    continue;
                }
                int end = i;
                while (end < line.Length && !char.IsWhiteSpace(line[end])) ++end;
                words.Add(line.Substring(i, end - i));
                i = end;
            }
            return words;
        }
    }
}
