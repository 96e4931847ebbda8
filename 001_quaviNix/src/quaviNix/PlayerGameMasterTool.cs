using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Runs the game master diagnostics on the server. The permission check is the server's own
    /// (account flag), never anything the client sends; the reply comes back as an info line.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerGameMasterTool : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        [Command]
        public void CmdRunDiagnostic(string verb, string args)
        {
            string reply = ElriTec.WTAdminDiagnostics.Execute(player.IsGameMaster, verb, args);
            player.chat.TargetMsgInfo(reply);
        }
    }
}
