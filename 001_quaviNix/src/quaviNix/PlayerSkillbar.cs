using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The action slots of the local player: 60 backing slots (five bars of twelve), each holding
    /// a skill name, an item name or a custom reference such as a macro, and each with its own
    /// key binding. Slots and bindings are kept per character on this machine.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerSkillbar : NetworkBehaviour
    {
        public const int SlotCount = 60;
        const int SaveVersion = 1;

        [Header("Components")]
        public Player player;

        [Header("Slots")]
        public SkillbarEntry[] slots = DefaultSlots();
        ActionSlotBinding[] bindings = new ActionSlotBinding[SlotCount];

        // Hooks filled by other systems (macros, the action bar layout); all may stay null.
        public static Func<string, bool> isCustomSlotReference;
        public static Func<string, bool> activateCustomSlot;
        public static Action<int> assignCustomSlotFromDrag;
        public static Func<Player, UISkillbarSlot, string, bool> presentCustomSlot;
        public static Func<int, bool> actionSlotInputAllowed;
        public static Action<int, bool> actionSlotHoverChanged;
        public static event Action<string> onSkillActivated;

        [Serializable]
        class SavedSkillbar
        {
            public string[] references;
            public ActionSlotBinding[] bindings;
        }

        // The first ten slots start on the number row, 1 to 0.
        static SkillbarEntry[] DefaultSlots()
        {
            SkillbarEntry[] defaults = new SkillbarEntry[SlotCount];
            for (int i = 0; i < SlotCount; ++i)
            {
                defaults[i].reference = "";
                defaults[i].hotKey = i < 9 ? KeyCode.Alpha1 + i : i == 9 ? KeyCode.Alpha0 : KeyCode.None;
            }
            return defaults;
        }

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
            for (int i = 0; i < bindings.Length && i < slots.Length; ++i)
                bindings[i] = new ActionSlotBinding { primary = slots[i].hotKey };
        }

        public static bool CanPlaceSkillOnActionBar(ScriptableSkill data)
        {
            // Passive skills work on their own and have nothing to press.
            return data != null && !(data is PassiveSkill);
        }

        public static bool CanPlaceSkillOnActionBar(Skill skill)
        {
            return CanPlaceSkillOnActionBar(skill.data);
        }

        // bindings ////////////////////////////////////////////////////////////
        public ActionSlotBinding GetBinding(int slotIndex)
        {
            return slotIndex >= 0 && slotIndex < bindings.Length ? bindings[slotIndex] : default(ActionSlotBinding);
        }

        public void SetBinding(int slotIndex, ActionSlotBinding binding)
        {
            if (slotIndex < 0 || slotIndex >= bindings.Length) return;
            bindings[slotIndex] = binding;
            PersistSlots();
        }

        public void ClearBinding(int slotIndex)
        {
            SetBinding(slotIndex, default(ActionSlotBinding));
        }

        public bool HasBinding(ActionSlotBinding binding)
        {
            return FindSlotWithBinding(binding, -1) != -1;
        }

        public int FindSlotWithBinding(ActionSlotBinding binding, int exceptSlot)
        {
            if (!binding.IsBound) return -1;
            for (int i = 0; i < bindings.Length; ++i)
                if (i != exceptSlot && bindings[i].Equals(binding)) return i;
            return -1;
        }

        // slots ///////////////////////////////////////////////////////////////
        public void ClearPassiveSkillSlot(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= slots.Length) return;
            slots[slotIndex].reference = "";
            PersistSlots();
        }

        [Client]
        public void ActivateSlot(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= slots.Length) return;
            string reference = slots[slotIndex].reference;
            if (string.IsNullOrEmpty(reference)) return;

            // Custom content (a macro) runs its own action.
            if (isCustomSlotReference != null && isCustomSlotReference(reference))
            {
                if (activateCustomSlot != null) activateCustomSlot(reference);
                return;
            }

            int skillIndex = player.skills.GetSkillIndexByName(reference);
            if (skillIndex != -1)
            {
                Skill skill = player.skills.skills[skillIndex];
                if (skill.level > 0 && CanPlaceSkillOnActionBar(skill))
                {
                    ((PlayerSkills)player.skills).TryUse(skillIndex);
                    onSkillActivated?.Invoke(reference);
                }
                return;
            }

            int inventoryIndex = player.inventory.GetItemIndexByName(reference);
            if (inventoryIndex != -1)
                UIInventory.TryUseInventoryItem(player, inventoryIndex);
        }

        // drag and drop (UIDragAndDropable sends these) ////////////////////////
        // A learned skill from the skills window onto an action slot: {skill index, slot index}.
        [Client]
        void OnDragAndDrop_SkillsSlot_SkillbarSlot(int[] slotIndices)
        {
            Skill skill = player.skills.skills[slotIndices[0]];
            if (skill.level <= 0 || !CanPlaceSkillOnActionBar(skill)) return;
            slots[slotIndices[1]].reference = skill.name;
            PersistSlots();
        }

        // An item the player can use, from the bag onto an action slot.
        [Client]
        void OnDragAndDrop_InventorySlot_SkillbarSlot(int[] slotIndices)
        {
            ItemSlot slot = player.inventory.slots[slotIndices[0]];
            if (slot.amount <= 0 || !(slot.item.data is UsableItem)) return;
            slots[slotIndices[1]].reference = slot.item.name;
            PersistSlots();
        }

        // One action slot onto another swaps their contents; each slot keeps its own key.
        [Client]
        void OnDragAndDrop_SkillbarSlot_SkillbarSlot(int[] slotIndices)
        {
            string from = slots[slotIndices[0]].reference;
            slots[slotIndices[0]].reference = slots[slotIndices[1]].reference;
            slots[slotIndices[1]].reference = from;
            PersistSlots();
        }

        // An action slot dragged off the bars is emptied.
        [Client]
        void OnDragAndClear_SkillbarSlot(int slotIndex)
        {
            slots[slotIndex].reference = "";
            PersistSlots();
        }

        // After a specialization change some skills are gone; their slots are emptied.
        [Client]
        public void PruneUnresolvedSkillSlots()
        {
            bool changed = false;
            for (int i = 0; i < slots.Length; ++i)
            {
                string reference = slots[i].reference;
                if (string.IsNullOrEmpty(reference)) continue;
                if (isCustomSlotReference != null && isCustomSlotReference(reference)) continue;
                if (player.skills.GetSkillIndexByName(reference) != -1) continue;
                if (player.inventory.GetItemIndexByName(reference) != -1) continue;
                if (player.equipment.GetItemIndexByName(reference) != -1) continue;
                slots[i].reference = "";
                changed = true;
            }
            if (changed) PersistSlots();
        }

        // input ///////////////////////////////////////////////////////////////
        [ClientCallback]
        void Update()
        {
            if (!isLocalPlayer || UIUtils.AnyInputActive()) return;
            for (int i = 0; i < slots.Length && i < bindings.Length; ++i)
            {
                if (!bindings[i].MatchesCurrentInput()) continue;
                if (actionSlotInputAllowed != null && !actionSlotInputAllowed(i)) continue;
                ActivateSlot(i);
            }
        }

        // persistence /////////////////////////////////////////////////////////
        string SaveKey()
        {
            return name + "_WT_Skillbar_v" + SaveVersion;
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Load();
        }

        [Client]
        public void PersistSlots()
        {
            if (!isLocalPlayer) return;
            SavedSkillbar saved = new SavedSkillbar
            {
                references = new string[slots.Length],
                bindings = bindings
            };
            for (int i = 0; i < slots.Length; ++i)
                saved.references[i] = slots[i].reference ?? "";
            PlayerPrefs.SetString(SaveKey(), JsonUtility.ToJson(saved));
            PlayerPrefs.Save();
        }

        // Without a save the defaults stay, with the class's normal attack (first in every class
        // template) on the first slot; a shorter save fills the first slots only.
        [Client]
        void Load()
        {
            string json = PlayerPrefs.GetString(SaveKey(), "");
            if (string.IsNullOrEmpty(json))
            {
                if (player.skills.skills.Count > 0 && player.skills.skills[0].level > 0 &&
                    CanPlaceSkillOnActionBar(player.skills.skills[0]) && string.IsNullOrEmpty(slots[0].reference))
                    slots[0].reference = player.skills.skills[0].name;
                return;
            }
            SavedSkillbar saved;
            try { saved = JsonUtility.FromJson<SavedSkillbar>(json); }
            catch (Exception) { saved = null; }
            if (saved == null) return;
            if (saved.references != null)
                for (int i = 0; i < saved.references.Length && i < slots.Length; ++i)
                    slots[i].reference = saved.references[i] ?? "";
            if (saved.bindings != null)
                for (int i = 0; i < saved.bindings.Length && i < bindings.Length; ++i)
                    bindings[i] = saved.bindings[i];
        }
    }
}
