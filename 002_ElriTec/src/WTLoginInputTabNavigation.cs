/*
 * Adds Tab navigation between the login account and password fields using the Input System
 * keyboard. Tab on the account field selects the password field, and Shift+Tab on the password
 * field selects the account field. Nothing happens unless the login panel is active in the
 * hierarchy.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using quaviNix;

[RequireComponent(typeof(UILogin))]
public sealed class WTLoginInputTabNavigation : MonoBehaviour
{
    UILogin login;

    void Awake()
    {
        login = GetComponent<UILogin>();
    }

    void Update()
    {
        Keyboard keyboard = Keyboard.current;
        EventSystem eventSystem = EventSystem.current;
        // Exits unless a keyboard and an event system exist, the login panel is active, and Tab
        // was pressed this frame.
        if (keyboard == null ||
            eventSystem == null ||
            login == null ||
            login.panel == null ||
            !login.panel.activeInHierarchy ||
            !keyboard.tabKey.wasPressedThisFrame)
        {
            return;
        }

        GameObject selected = eventSystem.currentSelectedGameObject;
        InputField next = null;
        if (login.accountInput != null && selected == login.accountInput.gameObject)
        {
            next = login.passwordInput;
        }
        else if (login.passwordInput != null && selected == login.passwordInput.gameObject &&
                 (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed))
        {
            next = login.accountInput;
        }

        // Any other selection leaves next null, so Tab does nothing; a non-interactable target is
        // skipped as well.
        if (next == null || !next.interactable) return;

        eventSystem.SetSelectedGameObject(next.gameObject);
        // Starts editing the field so typing goes straight into it, rather than only selecting it.
        next.ActivateInputField();
    }
}
