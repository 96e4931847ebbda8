/*
 * Holds one stored spellweave imprint per player, which empowers the next normal attack. Store
 * sets the imprint and BeginNormalAttack records the target of the empowered attack.
 * CompleteNormalAttack for that same target then consumes the imprint only when damage was dealt.
 * The state is wiped when the player's health empties and when the component is destroyed. A
 * player whose specialization is MageSlumberingMagicProjectionSpecialization can never keep an
 * imprint.
 */
using Mirror;
using UnityEngine;

namespace ElriTec
{
    public sealed class MageSpellweaveRuntime : MonoBehaviour
    {
        public const float WeaponAttackBonusMultiplier = 0.25f;

        private MageSpellweaveImprint imprint;
        private quaviNix.Entity pendingNormalAttackTarget;
        private quaviNix.Health health;

        public MageSpellweaveImprint CurrentImprint => imprint;

        private void Awake()
        {
            health = GetComponent<quaviNix.Health>();
            if (health != null)
                health.onEmpty.AddListener(Clear);
        }

        private void OnDestroy()
        {
            if (health != null)
                health.onEmpty.RemoveListener(Clear);
            Clear();
        }

        public static MageSpellweaveRuntime GetOrAdd(quaviNix.Player player)
        {
            if (player == null) return null;
            MageSpellweaveRuntime runtime = player.GetComponent<MageSpellweaveRuntime>();
            // Reuses the player's existing runtime and adds one only when there is none.
            return runtime != null ? runtime : player.gameObject.AddComponent<MageSpellweaveRuntime>();
        }

        public void Store(MageSpellweaveImprint value)
        {
            if (value == MageSpellweaveImprint.None) return;
            var player = GetComponent<quaviNix.Player>();
            if (player != null && player.specialization == WTProfessionCatalog.MageSlumberingMagicProjectionSpecialization)
            {
                Clear();
                return;
            }
            imprint = value;
            // Dropping the pending target means a completion from an attack already in flight no
            // longer matches and cannot consume the new imprint.
            pendingNormalAttackTarget = null;
        }

        public bool BeginNormalAttack(quaviNix.Entity target)
        {
            var player = GetComponent<quaviNix.Player>();
            if (player != null && player.specialization == WTProfessionCatalog.MageSlumberingMagicProjectionSpecialization)
            {
                Clear();
                return false;
            }
            // Without an imprint there is nothing to empower, so no target is recorded.
            if (imprint == MageSpellweaveImprint.None || target == null) return false;
            pendingNormalAttackTarget = target;
            return true;
        }

        public void CompleteNormalAttack(quaviNix.Entity target, int finalDamage)
        {
            // Completions for any other target are ignored. Example: after BeginNormalAttack(A),
            // CompleteNormalAttack(B, 40) changes nothing, while CompleteNormalAttack(A, 0) clears
            // the pending target but keeps the imprint.
            if (pendingNormalAttackTarget != target) return;
            pendingNormalAttackTarget = null;

            // Only a real effective hit consumes the stored imprint.
            if (finalDamage > 0)
                imprint = MageSpellweaveImprint.None;
        }

        public void Clear()
        {
            imprint = MageSpellweaveImprint.None;
            pendingNormalAttackTarget = null;
        }
    }
}
