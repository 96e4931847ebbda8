/*
 * Plays visual effects for gameplay events and registers a catalog of effect prefabs with Mirror's
 * client so networked spawns of them can be resolved. Two startup hooks do the wiring. The
 * AfterSceneLoad hook subscribes the skill and gameplay presentation events. The
 * SubsystemRegistration hook listens for scene loads so that a NetworkManagerMMO found in a loaded
 * scene runs RegisterCatalog on its onStartClient event. The gameplay handlers act only while a
 * server is active; each loads the catalog afresh and plays one ground effect. Registration adds
 * each catalog prefab with a NetworkIdentity and a nonzero assetId, skipping ones already
 * registered.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Mirror;
using quaviNix;

namespace ElriTec
{
    internal static class WTAlphaVfxRegistration
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallPresentation()
        {
            // Each event is unsubscribed before it is subscribed, so running this method more than
            // once leaves a single handler per event and an effect does not play twice for one
            // event.
            WTSkillPresentationHook.AfterApply -= WTAlphaCombatVfx.Present;
            WTSkillPresentationHook.AfterApply += WTAlphaCombatVfx.Present;
            WTGameplayPresentationEvents.PlayerRespawned -= OnG1PlayerRespawned;
            WTGameplayPresentationEvents.PlayerRespawned += OnG1PlayerRespawned;
            WTGameplayPresentationEvents.QuestCompleted -= OnG1QuestCompleted;
            WTGameplayPresentationEvents.QuestCompleted += OnG1QuestCompleted;
            WTGameplayPresentationEvents.ObeliskAttuned -= OnG1ObeliskAttuned;
            WTGameplayPresentationEvents.ObeliskAttuned += OnG1ObeliskAttuned;
            WTGameplayPresentationEvents.ObeliskTravelDeparted -= OnG1ObeliskTravelDeparted;
            WTGameplayPresentationEvents.ObeliskTravelDeparted += OnG1ObeliskTravelDeparted;
            WTGameplayPresentationEvents.ObeliskTravelArrived -= OnG1ObeliskTravelArrived;
            WTGameplayPresentationEvents.ObeliskTravelArrived += OnG1ObeliskTravelArrived;
        }

        private static void OnG1PlayerRespawned(Player player)
        {
            // This guard is shared by all five gameplay handlers: nothing plays unless
            // NetworkServer is active and a player is given, so a client without a server shows
            // nothing from here.
            if (!NetworkServer.active || player == null) return;
            // The catalog is loaded on every event rather than cached in this class. A null
            // catalog or an unset entry skips the effect without an error.
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            // Respawn and quest completion place the effect at the player's current transform
            // position, while the obelisk handlers below use the position passed with the event.
            if (catalog != null && catalog.g1Revive != null) WTSkillVfx.PlayGround(catalog.g1Revive, player, player.transform.position);
        }

        private static void OnG1QuestCompleted(Player player)
        {
            if (!NetworkServer.active || player == null) return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null && catalog.g1QuestComplete != null) WTSkillVfx.PlayGround(catalog.g1QuestComplete, player, player.transform.position);
        }

        /// <summary>
        /// The effect is placed at the event's position, which need not be where the player stands.
        /// </summary>
        private static void OnG1ObeliskAttuned(Player player, Vector3 position)
        {
            if (!NetworkServer.active || player == null) return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null && catalog.g1ObeliskAttune != null) WTSkillVfx.PlayGround(catalog.g1ObeliskAttune, player, position);
        }

        private static void OnG1ObeliskTravelDeparted(Player player, Vector3 position)
        {
            if (!NetworkServer.active || player == null) return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            // Departure plays the catalog's g1RuneComplete entry, and arrival below plays
            // g1RuneArrive.
            if (catalog != null && catalog.g1RuneComplete != null) WTSkillVfx.PlayGround(catalog.g1RuneComplete, player, position);
        }

        private static void OnG1ObeliskTravelArrived(Player player, Vector3 position)
        {
            if (!NetworkServer.active || player == null) return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null && catalog.g1RuneArrive != null) WTSkillVfx.PlayGround(catalog.g1RuneArrive, player, position);
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so this first HookManager call
        /// may find no manager. The sceneLoaded subscription then retries after every scene load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void InstallRegistration()
        {
            // Removing before adding keeps exactly one OnSceneLoaded handler if this method runs
            // again.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            HookManager();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            HookManager();
        }

        private static void HookManager()
        {
            // Inactive objects are searched too, so a disabled manager still gets hooked. Only the
            // single object this call returns is hooked, even if a scene holds several.
            NetworkManagerMMO manager = Object.FindAnyObjectByType<NetworkManagerMMO>(FindObjectsInactive.Include);
            // A scene without a manager, or a manager whose onStartClient event is null, is
            // skipped; a later scene load tries again.
            if (manager == null || manager.onStartClient == null) return;
            // The same manager can be found again on every scene load, so the listener is removed
            // first to keep RegisterCatalog from stacking on one event.
            manager.onStartClient.RemoveListener(RegisterCatalog);
            manager.onStartClient.AddListener(RegisterCatalog);
        }

        /// <summary>
        /// This runs on each client start through onStartClient and can also be called directly.
        /// Repeat calls are harmless because RegisterMirrorPrefab returns early for a prefab
        /// already registered under its own assetId.
        /// </summary>
        public static void RegisterCatalog()
        {
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null) return;

            // Each named catalog entry goes through the same checks, so unset (null) entries are
            // simply skipped.
            RegisterMirrorPrefab(catalog.physicalSlash);
            RegisterMirrorPrefab(catalog.bloodSlash);
            RegisterMirrorPrefab(catalog.bloodHit);
            RegisterMirrorPrefab(catalog.smiteImpact);
            RegisterMirrorPrefab(catalog.glacialField);
            RegisterMirrorPrefab(catalog.fireWave);
            RegisterMirrorPrefab(catalog.stoneShockwave);
            RegisterMirrorPrefab(catalog.buff);
            RegisterMirrorPrefab(catalog.radiantBurst);
            RegisterMirrorPrefab(catalog.fireboltCarrier);
            RegisterMirrorPrefab(catalog.iceBoltCarrier);
            RegisterMirrorPrefab(catalog.smiteCarrier);
            RegisterMirrorPrefab(catalog.mendCarrier);
            RegisterMirrorPrefab(catalog.divineLightCarrier);
            RegisterMirrorPrefab(catalog.sparkCarrier);
            RegisterMirrorPrefab(catalog.emberCarrier);
            RegisterMirrorPrefab(catalog.frostShardCarrier);
            RegisterMirrorPrefab(catalog.arcLightningCarrier);
            RegisterMirrorPrefab(catalog.icePrisonCarrier);
            RegisterMirrorPrefab(catalog.searingLanceCarrier);
            RegisterMirrorPrefab(catalog.mageNormalAttackCarrier);
            RegisterMirrorPrefab(catalog.holySparkCarrier);
            RegisterMirrorPrefab(catalog.acolyteNormalAttackCarrier);
            RegisterMirrorPrefab(catalog.arrowCarrier);
            RegisterMirrorPrefab(catalog.titanArrowCarrier);
            RegisterMirrorPrefab(catalog.explosiveBoltCarrier);
            RegisterMirrorPrefab(catalog.heavyBoltCarrier);
            RegisterMirrorPrefab(catalog.projectileHolyImpact);
            RegisterMirrorPrefab(catalog.holySparkImpact);
            RegisterMirrorPrefab(catalog.heavyAxeSlash);
            RegisterMirrorPrefab(catalog.clawSlash);
            RegisterMirrorPrefab(catalog.hammerSlam);
            RegisterMirrorPrefab(catalog.executionFinisher);
            RegisterMirrorPrefab(catalog.steelImpact);
            RegisterMirrorPrefab(catalog.dashSteel);
            RegisterMirrorPrefab(catalog.dashClaw);
            RegisterMirrorPrefab(catalog.killingFlurry);
            RegisterMirrorPrefab(catalog.whirlclaw);
            RegisterMirrorPrefab(catalog.interruptHoly);
            RegisterMirrorPrefab(catalog.interruptBlood);
            RegisterMirrorPrefab(catalog.lightningImpact);
            RegisterMirrorPrefab(catalog.tauntImpact);
            RegisterMirrorPrefab(catalog.wardPulse);
            RegisterMirrorPrefab(catalog.mirrorBurst);
            RegisterMirrorPrefab(catalog.batchAAuraGold);
            RegisterMirrorPrefab(catalog.batchAAuraRage);
            RegisterMirrorPrefab(catalog.batchAAuraBulwark);
            RegisterMirrorPrefab(catalog.batchAAuraBlood);
            RegisterMirrorPrefab(catalog.batchAGroupHoly);
            RegisterMirrorPrefab(catalog.batchAGroupSteel);
            RegisterMirrorPrefab(catalog.batchAGroupBlood);
            RegisterMirrorPrefab(catalog.batchAWardHoly);
            RegisterMirrorPrefab(catalog.batchAWardArcane);
            RegisterMirrorPrefab(catalog.batchAWardBlood);
            RegisterMirrorPrefab(catalog.batchAHealBlood);
            RegisterMirrorPrefab(catalog.batchASpeedBuff);
            RegisterMirrorPrefab(catalog.batchAStanceFlame);
            RegisterMirrorPrefab(catalog.batchAStanceFrost);
            RegisterMirrorPrefab(catalog.batchAStanceStorm);
            RegisterMirrorPrefab(catalog.batchAStaticNova);
            RegisterMirrorPrefab(catalog.batchAMarkBlood);
            RegisterMirrorPrefab(catalog.batchAMarkSteel);
            RegisterMirrorPrefab(catalog.batchAInterruptArcane);
            RegisterMirrorPrefab(catalog.batchAInterruptSteel);
            RegisterMirrorPrefab(catalog.batchABloodHit);
            RegisterMirrorPrefab(catalog.batchBEffigy);
            RegisterMirrorPrefab(catalog.batchBEffigyPulse);
            RegisterMirrorPrefab(catalog.batchBHealHoly);
            RegisterMirrorPrefab(catalog.batchBSanctuaryField);
            RegisterMirrorPrefab(catalog.batchBBloodField);
            RegisterMirrorPrefab(catalog.batchBFrostField);
            RegisterMirrorPrefab(catalog.batchBIcicleShower);
            RegisterMirrorPrefab(catalog.batchBThunderstorm);
            RegisterMirrorPrefab(catalog.batchBCaltrops);
            RegisterMirrorPrefab(catalog.batchBBlindingPowder);
            RegisterMirrorPrefab(catalog.batchBPowderCharge);
            RegisterMirrorPrefab(catalog.batchBTriggerCharge);
            RegisterMirrorPrefab(catalog.batchBStormOfArrows);
            RegisterMirrorPrefab(catalog.batchBShrapnelBolt);
            RegisterMirrorPrefab(catalog.batchBArrowImpact);
            RegisterMirrorPrefab(catalog.batchBDebuffFeet);
            RegisterMirrorPrefab(catalog.batchBDashBlood);
            RegisterMirrorPrefab(catalog.batchBDashShadow);
            RegisterMirrorPrefab(catalog.batchBBlinkOut);
            RegisterMirrorPrefab(catalog.batchBBlinkIn);
            RegisterMirrorPrefab(catalog.g1RuneCast);
            RegisterMirrorPrefab(catalog.g1RuneComplete);
            RegisterMirrorPrefab(catalog.g1RuneArrive);
            RegisterMirrorPrefab(catalog.g1RuneCancel);
            RegisterMirrorPrefab(catalog.g1ObeliskAttune);
            RegisterMirrorPrefab(catalog.g1Revive);
            RegisterMirrorPrefab(catalog.g1QuestComplete);
            // The areaPrefabs array may be absent, and any null elements inside it are skipped by
            // RegisterMirrorPrefab.
            if (catalog.areaPrefabs != null)
                for (int i = 0; i < catalog.areaPrefabs.Length; i++)
                    RegisterMirrorPrefab(catalog.areaPrefabs[i]);

            // One more prefab is loaded from Resources by path. If nothing exists at that path,
            // Load returns null and registration skips it.
            RegisterMirrorPrefab(
                Resources.Load<GameObject>(
                    "Skills/Mage/Mage_ArcaneBolt"));
        }

        private static void RegisterMirrorPrefab(GameObject prefab)
        {
            // A prefab is skipped when it is null, has no NetworkIdentity, or has an assetId of
            // zero; a zero id is not registered here.
            if (prefab == null) return;
            NetworkIdentity identity;
            if (!prefab.TryGetComponent<NetworkIdentity>(out identity) || identity.assetId == 0U) return;

            GameObject registered;
            // When the assetId is already mapped and the mapped object is this same prefab,
            // nothing happens. When a different prefab holds that id, the error is logged and the
            // existing registration is kept.
            if (NetworkClient.GetPrefab(identity.assetId, out registered))
            {
                if (registered == prefab) return;
                Debug.LogError(
                    "WT VFX did not replace prefab '" + registered.name +
                    "' which already uses assetId " + identity.assetId + ".");
                return;
            }

            // Registration is keyed by the prefab's own NetworkIdentity assetId, the value checked
            // above.
            NetworkClient.RegisterPrefab(prefab);
        }
    }
}
