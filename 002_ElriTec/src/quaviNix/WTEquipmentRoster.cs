/*
 * Defines a ScriptableObject asset holding a list of equipment entries, summary counters and a
 * validation text. Each entry pairs an EquipmentItem reference with its asset identifiers and a
 * snapshot of classification and stat values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    [Serializable]
    public class WTEquipmentDatabaseEntry
    {
        public EquipmentItem item;
        public string assetGuid;
        public string assetPath;
        public string logicalKey;
        public WTEquipmentDatabaseCategory category;
        public string family;
        public string slot;
        public int division;
        public int requiredLevel;
        public EquipmentGrade grade;
        public string statProfile;
        public int rawArmor;
        public int coreMain;
        public int coreVitality;
        public int minDamage;
        public int maxDamage;
        public float attackInterval;
        public WTEquipmentVisualStatus visualStatus;
        public EquipmentBindingRule bindingRule;
        public bool placeholderName;
    }

    /// <summary>
    /// Serialized catalogue of EquipmentItem ScriptableObjects.
    /// It gives editors and debug tools one stable, reference-valued roster
    /// while the source assets remain the authority for gameplay stats.
    /// </summary>
    [CreateAssetMenu(fileName = "WTEquipmentDatabase", menuName = "Wandering Tales/Equipment Database")]
    public class WTEquipmentDatabase : ScriptableObject
    {
        public const string ResourcePath = "Items/WTEquipmentDatabase";

        public List<WTEquipmentDatabaseEntry> entries = new List<WTEquipmentDatabaseEntry>();
        /// <summary>
        /// The counters and the summary are plain serialized fields. Nothing in this class derives
        /// them from entries, so whatever writes entries must also update them to keep them
        /// consistent.
        /// </summary>
        public int armorCount;
        public int weaponCount;
        public int secondaryCount;
        public int helmetCount;
        public int authoredVisualCount;
        public int placeholderVisualCount;
        public int noVisualCount;
        public int placeholderNameCount;
        public int nonPlaceholderNameCount;
        [TextArea] public string validationSummary;
    }
}
