using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Base of everything that lives, fights and moves: players, monsters, npcs, pets and mounts.
    /// The server runs a string state machine (UpdateServer returns the next state), clients
    /// only present it (UpdateClient, UpdateOverlays).
    /// </summary>
    [RequireComponent(typeof(Level))]
    [RequireComponent(typeof(Health))]
    [RequireComponent(typeof(Mana))]
    [RequireComponent(typeof(Combat))]
    public abstract class Entity : NetworkBehaviour
    {
        [Header("Components")]
        public Level level;
        public Health health;
        public Mana mana;
        public Combat combat;
        public Equipment equipment;
        public Movement movement;
        public Skills skills;
        public Animator animator;
        public AudioSource audioSource;
        public new Collider collider; // hides the engine's obsolete Component.collider

        // The server's state machine state: IDLE, MOVING, CASTING, STUNNED, DEAD, TRADING,
        // CRAFTING. Clients read it to animate.
        [Header("State")]
        [SyncVar] public string state = "IDLE";

        // The selected target, synced so clients can show it. A skill aimed at another entity
        // (mouseover, macro) opens a short intent that target returns instead.
        [SyncVar] Entity selectedTarget;
        Entity skillIntentTarget;
        Entity targetBeforeIntent;
        bool intentBracketOpen;
        int intentBracketFrame;
        int intentClears;
        int intentClearsAtBracket;

        [Header("Movement")]
        [Tooltip("Movement speed before slows and hastes, in units per second.")]
        public float baseSpeed = 5;

        [SyncVar] public double stunTimeEnd;
        [SyncVar] public double lastCombatTime;
        [SyncVar] public bool inSafeZone;
        [SyncVar, SerializeField] long _gold;
        [SyncVar(hook = nameof(OnHiddenChanged))] bool hidden;
        bool deathHandled;

        /// <summary>
        /// Lets another handler veto pointer selection of an entity (e.g. a Giant's visual that
        /// should win the click). Returning false swallows the click.
        /// </summary>
        public static Func<Entity, bool> BeforePointerSelect;

        /// <summary>Called when a world click reached only terrain and no entity.</summary>
        public static Action TerrainPointerFallback;

        public long gold
        {
            get { return _gold; }
            set
            {
                long before = _gold;
                _gold = value;
                // Gold changes outside WTPlayerGold.ApplyDelta are still audited; ApplyDelta
                // suppresses this record while it writes its own.
                if (this is Player player)
                    ElriTec.WTEconomyAudit.RecordUnscopedPlayerGold(name, player.account, before, value);
            }
        }

        public Entity target
        {
            get { return skillIntentTarget != null ? skillIntentTarget : selectedTarget; }
            set { selectedTarget = value; }
        }

        // What the UI shows as selected, never the short skill intent.
        public Entity DisplayedTarget => selectedTarget;

        // Selects the entity; a skill that resolves its target (e.g. a heal falling back to the
        // caster) also re-aims an open skill intent.
        public void SetTarget(Entity value)
        {
            selectedTarget = value;
            if (skillIntentTarget != null)
                skillIntentTarget = value;
        }

        /// <summary>
        /// Aims the next skill at an entity without changing the selection. The client opens an
        /// intent around one TryUse and ends it afterwards; the server opens one per request and
        /// clears it when the cast ends.
        /// </summary>
        public void BeginSkillIntent(Entity intended)
        {
            // An intent the server began without ending it (it clears instead) leaves the bracket
            // open; such a bracket is stale after its frame.
            if (!intentBracketOpen || intentBracketFrame != Time.frameCount)
            {
                intentBracketOpen = true;
                intentBracketFrame = Time.frameCount;
                intentClearsAtBracket = intentClears;
                targetBeforeIntent = skillIntentTarget;
            }
            skillIntentTarget = intended;
        }

        public void EndSkillIntent()
        {
            // In host mode the request runs inside the client's bracket. If it cleared the intent
            // and began its own, that server intent must outlive the bracket.
            if (intentBracketOpen && intentClears == intentClearsAtBracket)
                skillIntentTarget = targetBeforeIntent;
            intentBracketOpen = false;
            targetBeforeIntent = null;
        }

        public void ClearSkillIntent()
        {
            skillIntentTarget = null;
            ++intentClears;
        }

        // the entity's movement speed, with movement modifiers (slows, hastes) applied
        public virtual float speed
        {
            get
            {
                float control = 1;
                foreach (IMovementSpeedModifier modifier in GetComponents<IMovementSpeedModifier>())
                    control *= modifier.MovementSpeedMultiplier;
                if (!(this is Player player)) return baseSpeed * control;
                // a player's racial buffs (Rally's haste, Stone Form's weight) and Relentless
                float buffs = 1;
                if (skills.GetBuffIndexByName(ElriTec.RacialAbilityRules.RallySpeedBuffName) >= 0) buffs *= ElriTec.RacialAbilityRules.RallySpeedMultiplier;
                if (ElriTec.RacialAbilityRules.HasStoneForm(this)) buffs *= ElriTec.RacialAbilityRules.StoneFormMoveMultiplier;
                return baseSpeed * ElriTec.RacialAbilityRules.CombineMoveMultiplier(buffs, ElriTec.RacialAbilityRules.OutOfCombatMoveMultiplier(player), control);
            }
        }

        protected virtual void Start()
        {
            // A server without a client never shows the model, so it does not animate it.
            if (!isClient && animator != null)
                animator.enabled = false;
        }

        public override void OnStartServer()
        {
            // Someone loaded while dead already had their death handled.
            deathHandled = health.current == 0;
        }

        void Update()
        {
            if (isServer)
            {
                // Death is handled once per life, on the tick after health ran out, so a
                // damage listener may still rescue the entity (e.g. a training dummy refill).
                if (health.current == 0)
                {
                    if (!deathHandled)
                    {
                        deathHandled = true;
                        OnDeath();
                    }
                }
                else deathHandled = false;
                state = UpdateServer();
            }
            if (isClient)
            {
                UpdateClient();
                UpdateOverlays();
            }
        }

        // the server state machine: returns the next state
        protected abstract string UpdateServer();

        // client side presentation of the synced state
        protected abstract void UpdateClient();

        // Per-frame update of world-space overlays (name texts etc.) on clients. A plain entity
        // draws none; overlay components such as nameplates and health bars update themselves.
        protected virtual void UpdateOverlays() { }

        // attacking //////////////////////////////////////////////////////////
        // The basic rules every kind of entity shares; subclasses add who may fight whom.
        public virtual bool CanAttack(Entity entity)
        {
            return entity != null && entity != this &&
                   health.current > 0 &&
                   entity.health.current > 0 &&
                   !inSafeZone && !entity.inSafeZone;
        }

        // Called on the server when another entity damages this one.
        [ServerCallback]
        public virtual void OnAggro(Entity entity)
        {
            lastCombatTime = NetworkTime.time;
        }

        // Called on the server once health ran out (see Update).
        [Server]
        public virtual void OnDeath()
        {
            // A corpse neither casts nor stays stunned, and the cast does not resume on revive.
            stunTimeEnd = NetworkTime.time;
            skills.CancelCast();
            ClearSkillIntent();
        }

        [Server]
        public void Revive(float healthPercentage = 1)
        {
            health.current = Mathf.RoundToInt(health.max * healthPercentage);
        }

        // Hidden entities (e.g. monsters waiting to respawn) stay in the world but are not shown
        // on any client.
        [Server]
        public void Hide()
        {
            hidden = true;
            ApplyHidden(true);
        }

        [Server]
        public void Show()
        {
            hidden = false;
            ApplyHidden(false);
        }

        void OnHiddenChanged(bool _, bool value) => ApplyHidden(value);

        void ApplyHidden(bool value)
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = !value;
        }

        // safe zones //////////////////////////////////////////////////////////
        protected virtual void OnTriggerEnter(Collider col)
        {
            if (col.CompareTag("SafeZone"))
                inSafeZone = true;
        }

        protected virtual void OnTriggerExit(Collider col)
        {
            if (col.CompareTag("SafeZone"))
                inSafeZone = false;
        }

        // selection ///////////////////////////////////////////////////////////
        [ClientCallback]
        void OnMouseDown()
        {
            TrySelectFromPointer();
        }

        /// <summary>
        /// The local player clicked this entity (its collider or a selection hitbox): the first
        /// click selects it, a click on the selected target interacts with it.
        /// </summary>
        public void TrySelectFromPointer()
        {
            if (BeforePointerSelect != null && !BeforePointerSelect(this)) return;
            Player player = Player.localPlayer;
            if (player == null || Utils.IsCursorOverUserInterface()) return;
            if (player.state != "IDLE" && player.state != "MOVING" &&
                player.state != "CASTING" && player.state != "STUNNED") return;

            player.indicator.SetViaParent(transform);
            if (player.DisplayedTarget != this)
                player.CmdSetTarget(netIdentity);
            else
                OnInteract();
        }

        // Interacting with the selected target; by default the local player walks up to it.
        protected virtual void OnInteract()
        {
            Player player = Player.localPlayer;
            player.movement.Navigate(Utils.ClosestPoint(this, player.transform.position), player.interactionRange);
        }
    }
}
