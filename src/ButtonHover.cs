/*
 * Answers hover for one pointer button: outside cursor menus by the button's own look check,
 * inside them by casting the pointer's screen point through two cameras.
 */
using UnityEngine;
namespace BetterTradeBook
{
    static class ButtonHover
    {
        // Checks whether the mouse or the controller pointer is over the button.
        internal static bool IsOver(GoPointerButton button)
        {
            if (!button || !button.gameObject.activeInHierarchy) return false;
            if (!GameState.inCursorMenu) return button.IsLookedAt();
            var pointer = MouseButtonPointer.instance; if (!pointer) return false;
            var uiCamera = Fields.Get<Camera>(pointer, "uiCam"); var world = Camera.main;
            if (!uiCamera || !world) return false;
            bool mouse = Fields.Get<bool>(pointer, "trackMouse");
            // With mouse tracking off, the controller pointer's world position is projected into
            // each camera's screen separately, since the two cameras place it differently.
            var uiPoint = mouse ? Input.mousePosition : uiCamera.WorldToScreenPoint(pointer.controllerPointer.position);
            var worldPoint = mouse ? Input.mousePosition : world.WorldToScreenPoint(pointer.controllerPointer.position);
            // The main-camera ray on layer 23 runs only when the UI-layer ray misses, and the hit
            // must carry this very button.
            if (!Physics.Raycast(uiCamera.ScreenPointToRay(uiPoint), out RaycastHit hit, 160f, 1 << 5) && !Physics.Raycast(world.ScreenPointToRay(worldPoint), out hit, 160f, 1 << 23)) return false;
            return hit.collider.GetComponent<GoPointerButton>() == button;
        }
    }
}
