namespace quaviNix
{
    /// <summary>
    /// Movement rules while typing. Typing into a field stops the player, except where hotkeys
    /// explicitly allow movement, or where autorun carries on while the chat line is focused.
    /// </summary>
    public static class WTChatAutorun
    {
        public static bool TypingBlocksMovement(bool anyInputActive, bool allowMovementDespiteHotkeys, bool chatFocused, bool autorun)
        {
            if (!anyInputActive || allowMovementDespiteHotkeys) return false;
            // Autorun needs no keys, so it keeps going while a chat message is typed.
            return !(chatFocused && autorun);
        }

        // Standing and walking allow movement; a cast only if the skill allows moving while it runs.
        public static bool MovementStateAllows(string state, bool castingWithMovement)
        {
            return state == "IDLE" || state == "MOVING" || (state == "CASTING" && castingWithMovement);
        }
    }
}
