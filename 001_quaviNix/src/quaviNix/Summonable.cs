using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Base of everything a player summons with an item (pets, mounts). The summoning item keeps
    /// the creature's state between summons, so health and level are written back to it on
    /// death and when it is dismissed.
    /// </summary>
    public abstract class Summonable : Entity
    {
        [SyncVar, HideInInspector] public Player owner;

        [Header("Death")]
        [Tooltip("Seconds a dead summon stays before it is removed.")]
        public float deathTime = 2;
        [HideInInspector] public double deathTimeEnd;

        public Player Networkowner
        {
            get { return owner; }
            set { owner = value; }
        }

        // The owner's inventory slot whose item summoned this creature, or -1.
        protected int OwnerItemIndex()
        {
            if (owner == null || netIdentity == null) return -1;
            for (int i = 0; i < owner.inventory.slots.Count; ++i)
            {
                ItemSlot slot = owner.inventory.slots[i];
                if (slot.amount > 0 && slot.item.summoned == netIdentity) return i;
            }
            return -1;
        }

        [Server]
        public virtual void SyncToOwnerItem()
        {
            int index = OwnerItemIndex();
            if (index == -1) return;
            ItemSlot slot = owner.inventory.slots[index];
            slot.item.summonedHealth = health.current;
            slot.item.summonedLevel = level.current;
            owner.inventory.slots[index] = slot;
        }

        [Server]
        public override void OnDeath()
        {
            base.OnDeath();
            deathTimeEnd = NetworkTime.time + deathTime;
            // A dead summon's item shows zero health until it is revived.
            SyncToOwnerItem();
        }

        protected bool EventOwnerDisappeared() { return owner == null; }
        protected bool EventDied() { return health.current == 0; }
        protected bool EventDeathTimeElapsed() { return state == "DEAD" && NetworkTime.time >= deathTimeEnd; }
        protected bool EventStunned() { return NetworkTime.time <= stunTimeEnd; }

        // Someone else clicking a summon attacks it when allowed, otherwise walks up to it.
        protected override void OnInteract()
        {
            Player player = Player.localPlayer;
            if (player == null || player == owner) return;
            if (player.CanAttack(this) && player.skills.skills.Count > 0)
            {
                ((PlayerSkills)player.skills).TryUse(0);
            }
            else
            {
                Vector3 destination = Utils.ClosestPoint(this, player.transform.position);
                player.movement.Navigate(destination, player.interactionRange);
            }
        }
    }
}
