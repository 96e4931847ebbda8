/*
 * On the server, a pet's damage-dealt and kill events are re-raised on its owner's combat events,
 * so listeners on the owner also react to what the pet hits or kills.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace quaviNix
{
    public class PetCombat : Combat {

        public override void OnStartServer()
        {
            // allow equivalent actions for owner and pet
            onDamageDealtTo.AddListener(OnPetDamageDealtTo);
            onKilledEnemy.AddListener(OnPetKilledEnemy);
        }

        // forward damage dealt/killed events
        void OnPetDamageDealtTo(Entity victim) {
            ((Pet)entity).owner.combat.onDamageDealtTo.Invoke(victim);
        }
        void OnPetKilledEnemy(Entity victim) {
            ((Pet)entity).owner.combat.onKilledEnemy.Invoke(victim);
        }
    }
}
