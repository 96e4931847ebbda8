using Mirror;

namespace quaviNix
{
    /// <summary>
    /// Sent by the server once the password is verified and the account is in the lobby. It carries
    /// nothing: its arrival alone completes the client's authentication.
    /// </summary>
    public struct LoginSuccessMsg : NetworkMessage
    {
    }
}
