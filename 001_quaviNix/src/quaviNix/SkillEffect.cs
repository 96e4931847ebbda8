/*
 * Base for networked skill visuals: the server sets caster and target through Initialize, Mirror
 * syncs them to clients, and each client start is announced through the static ClientStarted
 * callback.
 */
using System;
using UnityEngine;
using Mirror;

namespace quaviNix
{
    public abstract class SkillEffect : NetworkBehaviour
    {
        [SyncVar, HideInInspector] public Entity target;
        [SyncVar, HideInInspector] public Entity caster;
        public Entity Networktarget { get => target; set => target = value; }
        public Entity Networkcaster { get => caster; set => caster = value; }

        /// <summary>
        /// Static, so one subscriber list serves every effect.
        /// </summary>
        public static Action<SkillEffect> ClientStarted;

        public override void OnStartClient()
        {
            ClientStarted?.Invoke(this);
        }

        [Server]
        public void Initialize(Entity newCaster, Entity newTarget)
        {
            caster = newCaster;
            target = newTarget;
        }
    }
}
