using System;
using UnityEngine;
using Mirror;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// Serializable so that channels can be set up in the inspector.
    /// </summary>
    [Serializable]
    public class ChannelInfo
    {
        public string command;         // 'e.g. local chat is '/l', command is /l
        public string identifierOut;   // 'e.g. in local chat we send nothing to the server, so identifierOut is ""
        public string identifierIn;    // 'e.g. we show everything we receive with [L]
        public GameObject textPrefab;// 'e.g. local chat uses LocalText prefab to show the text

        public ChannelInfo(string command, string identifierOut, string identifierIn, GameObject textPrefab)
        {
            this.command = command;
            this.identifierOut = identifierOut;
            this.identifierIn = identifierIn;
            this.textPrefab = textPrefab;
        }
    }

    [Serializable]
    public struct ChatMessage
    {
        public string sender;
        public string identifier;               // '(Local) or (Guild) etc.'
        public string message;           // 'Hello!!!' or 'Trade rare Sword+15 for shield+3'
        public string replyPrefix;       // "/w name" for whispers if not empty
        public GameObject textPrefab;   // GameObject with Text or TMP_Text
        public WTChatCategory category;

        /// <summary>
        /// Messages created without a category are filed as Info.
        /// </summary>
        public ChatMessage(string sender, string identifier, string message, string replyPrefix, GameObject textPrefab)
            : this(sender, identifier, message, replyPrefix, textPrefab, WTChatCategory.Info)
        {
        }

        public ChatMessage(string sender, string identifier, string message, string replyPrefix, GameObject textPrefab, WTChatCategory category)
        {
            this.sender = sender;
            this.identifier = identifier;
            this.message = message;
            this.replyPrefix = replyPrefix;
            this.textPrefab = textPrefab;
            this.category = category;
        }

        /// <summary>
        /// Output uses rich-text tags, so the prefab's text component needs rich text enabled to
        /// show the bold. The sender and identifier are joined with no separator, so any spacing
        /// must come from the identifier.
        /// </summary>
        public string Construct()
        {
            return "<b>" + sender + identifier + ":</b> " + message;
        }
    }
}
