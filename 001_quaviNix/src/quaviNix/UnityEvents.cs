/*
 * Declares concrete, serializable UnityEvent subclasses for character list, create, select and
 * delete messages and for connections, fixing each event's argument types so they can be used as
 * fields.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace quaviNix
{
    [Serializable] public class UnityEventCharactersAvailableMsg : UnityEvent<CharactersAvailableMsg> {}
    [Serializable] public class UnityEventCharacterCreateMsgPlayer : UnityEvent<CharacterCreateMsg, Player> {}
    [Serializable] public class UnityEventStringGameObjectNetworkConnectionCharacterSelectMsg : UnityEvent<string, GameObject, NetworkConnection, CharacterSelectMsg> {}
    [Serializable] public class UnityEventCharacterDeleteMsg : UnityEvent<CharacterDeleteMsg> {}
    [Serializable] public class UnityEventNetworkConnection : UnityEvent<NetworkConnection> { }
}
