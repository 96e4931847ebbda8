using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Item mall coins. Coins are bought outside the game: the web shop writes orders to the
    /// character_orders table, and this component credits each unprocessed order once. Nothing
    /// here sells coins.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerItemMall : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        [SyncVar] public long coins;

        [Header("Web Shop")]
        [Tooltip("Seconds between checks for new web-shop orders.")]
        public float orderCheckInterval = 5;

        public long Networkcoins
        {
            get { return coins; }
            set { coins = value; }
        }

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            InvokeRepeating(nameof(ProcessCoinOrders), orderCheckInterval, orderCheckInterval);
        }

        // GrabCharacterOrders marks every order it returns as processed, so each is credited once.
        [Server]
        void ProcessCoinOrders()
        {
            Database database = Database.singleton;
            if (database == null || database.connection == null) return;
            List<long> orders = database.GrabCharacterOrders(name);
            foreach (long amount in orders)
            {
                if (amount <= 0) continue;
                coins += amount;
                player.chat.TargetMsgInfo("Received " + amount + " coins from the web shop.");
            }
        }
    }
}
