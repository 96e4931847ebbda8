/*
 * Creates one persistent object after the first scene load and, while it is enabled, routes
 * quaviNix input hooks through WTKeybinds. OnEnable fills static delegate hooks for movement,
 * turning, jump, autorun, nearest-target and the skillbook, and subscribes autorun stopping to
 * chat entry. OnDisable clears the same hooks and removes the subscription. Update polls one-shot
 * bindings each frame: it toggles autorun, opens menus through the ESC shell, runs focus actions
 * on the unit frame controller and targets party members. It does nothing while a text input is
 * active, and it stops autorun whenever there is no local player.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    // Bootstrap for live keybind routing. It installs after the first scene
    // load and forwards held movement to quaviNix's existing pipeline.
    public sealed class WTKeybindRuntime : MonoBehaviour
    {
        WTEscShell shell;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Inactive objects count too, so an instance that already exists in any state blocks a
            // second one.
            if (FindAnyObjectByType<WTKeybindRuntime>(FindObjectsInactive.Include) != null) return;
            // DontDestroyOnLoad keeps the object, and so the installed hooks, alive across scene
            // changes.
            DontDestroyOnLoad(new GameObject("WT Keybind Runtime", typeof(WTKeybindRuntime)));
        }

        void OnEnable()
        {
            // These hooks replace quaviNix's default input reads while enabled; OnDisable resets
            // them to null, which returns control to the defaults.
            PlayerCharacterControllerMovement.keyboardMoveOverride = KeyboardMove;
            PlayerCharacterControllerMovement.turnAxisOverride = TurnAxis;
            PlayerCharacterControllerMovement.jumpPressedOverride = () => WTKeybinds.GetDown("movement.jump");
            PlayerCharacterControllerMovement.autorunForward = () => WTKeybinds.AutorunActive;
            // Removing before adding keeps the handler subscribed once, even if OnEnable runs more
            // than once.
            UIChat.EnteredChat -= WTKeybinds.StopAutorun;
            UIChat.EnteredChat += WTKeybinds.StopAutorun;
            PlayerTabTargeting.targetNearestOverride = () => WTKeybinds.GetDown("target.nearest");
            UISkills.skillbookHotkeyOverride = () => WTKeybinds.GetDown("ui.skillbook");
        }

        void OnDisable()
        {
            PlayerCharacterControllerMovement.keyboardMoveOverride = null;
            PlayerCharacterControllerMovement.turnAxisOverride = null;
            PlayerCharacterControllerMovement.jumpPressedOverride = null;
            PlayerCharacterControllerMovement.autorunForward = null;
            UIChat.EnteredChat -= WTKeybinds.StopAutorun;
            PlayerTabTargeting.targetNearestOverride = null;
            UISkills.skillbookHotkeyOverride = null;
        }

        void Update()
        {
            // Stopping autorun with no local player keeps it from carrying over to the next
            // character.
            if (Player.localPlayer == null) { WTKeybinds.StopAutorun(); return; }
            // While a text field has input, no hotkey below fires, so typing bind letters does not
            // trigger actions.
            if (UIUtils.AnyInputActive()) return;
            if (WTKeybinds.GetDown("movement.autorun"))
                WTKeybinds.ToggleAutorun();

            // The shell is looked up lazily; while none exists, the search repeats each frame and
            // the menu calls below do nothing.
            if (shell == null) shell = FindAnyObjectByType<WTEscShell>(FindObjectsInactive.Include);
            if (WTKeybinds.GetDown("ui.macros"))
                shell?.OpenMacros();
            if (WTKeybinds.GetDown("ui.interface"))
                shell?.OpenInterface();

            // Target/focus actions go through the unit frame controller.
            if (WTKeybinds.GetDown("target.focus.set"))
                WTUnitFrameController.Instance?.SetFocusFromCurrentTarget();
            if (WTKeybinds.GetDown("target.focus.target"))
                WTUnitFrameController.Instance?.TargetFocus();
            if (WTKeybinds.GetDown("target.focus.clear"))
                WTUnitFrameController.Instance?.ClearFocus();

            // Party-member targeting selects a member of the local player's
            // party by position.
            if (WTKeybinds.GetDown("target.party.1"))
                WTPartyTargetResolver.TryTargetPartyMember(Player.localPlayer, 1);
            if (WTKeybinds.GetDown("target.party.2"))
                WTPartyTargetResolver.TryTargetPartyMember(Player.localPlayer, 2);
            if (WTKeybinds.GetDown("target.party.3"))
                WTPartyTargetResolver.TryTargetPartyMember(Player.localPlayer, 3);
            if (WTKeybinds.GetDown("target.party.4"))
                WTPartyTargetResolver.TryTargetPartyMember(Player.localPlayer, 4);
        }

        static Vector2 KeyboardMove()
        {
            float x = 0f, y = 0f;
            // Holding left and right together cancels out to 0.
            if (WTKeybinds.GetMovementHeld("movement.left")) x -= 1f;
            if (WTKeybinds.GetMovementHeld("movement.right")) x += 1f;
            // Pressing forward by hand ends autorun, so the player's own input takes over.
            if (WTKeybinds.GetMovementHeld("movement.forward"))
            {
                if (WTKeybinds.AutorunActive) WTKeybinds.StopAutorun();
                y += 1f;
            }
            if (WTKeybinds.GetMovementHeld("movement.backward"))
            {
                // Backward always stops autorun, even when it is already off.
                WTKeybinds.StopAutorun();
                y -= 1f;
            }
            // The vector is not normalized: forward plus right gives (1, 1).
            return new Vector2(x, y);
        }

        static float TurnAxis()
        {
            float x = 0f;
            // Holding both turn keys cancels out to 0.
            if (WTKeybinds.GetHeld("movement.turnLeft")) x -= 1f;
            if (WTKeybinds.GetHeld("movement.turnRight")) x += 1f;
            return x;
        }
    }
}
