// A plain stand-in for the game's own assembly, RoR2, which is not to be had here: the local user
// and body, health and damage, the teleporter and the world layer, with only what the plugin and
// the host example call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        // The host adds the local user when it places the player's body.
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public class CharacterBody : MonoBehaviour
    {
        public float moveSpeed;
        public HealthComponent healthComponent;
        public Vector3 corePosition => transform.position;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool alive => health > 0f;

        /// <summary>Takes the damage off; non-lethal damage never takes health below 1.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            float floor = (damageInfo.damageType & DamageType.NonLethal) != 0 ? Mathf.Min(health, 1f) : 0f;
            health = Mathf.Max(health - damageInfo.damage, floor);
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient;
        public DamageType damageType;
        public bool crit;
    }

    [Flags]
    public enum DamageType { Generic = 0, NonLethal = 1 }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;

        public bool isCharging { get; private set; }
        public bool isCharged { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // The host starts and finishes the charge, as the player and the boss fight do in the game.
        public void StartCharging()
        {
            isCharging = true;
            onTeleporterBeginChargingGlobal?.Invoke(this);
        }

        public void FinishCharging()
        {
            isCharging = false;
            isCharged = true;
        }
    }

    public struct LayerIndex
    {
        public int mask;
        public static readonly LayerIndex world = new LayerIndex { mask = 1 };
    }
}
