using HarmonyLib;
using UnityEngine;

namespace qOmniGravityMod
{
    // Camera style: roll the view's pivot around its local Z axis (the camera's forward axis).
    [HarmonyPatch(typeof(CL_CameraControl), "LateUpdate")]
    internal static class CameraRollPatch
    {
        private static void Postfix(CL_CameraControl __instance)
        {
            ENT_Player player = ENT_Player.playerObject;
            // Only the local player's own camera rig is rolled. Other CL_CameraControl instances
            // are left alone.
            if (player == null || player.camRoot != __instance) return;
            // Below about 0.01 degrees the roll is skipped, which avoids touching the rotation
            // when the view is effectively level.
            if (Mathf.Abs(Plugin.CurrentRoll) < 0.01f) return;

            Transform pivot = __instance.transform.GetChild(0);
            // Premultiplying applies the roll in the parent's frame on top of whatever rotation
            // the game set this frame. That rotation is rewritten each frame, so the roll does not
            // pile up.
            pivot.localRotation = Quaternion.Euler(0f, 0f, Plugin.CurrentRoll) * pivot.localRotation;
        }
    }

    // The view is rolled, so look input is rotated by the same angle to keep "mouse up" meaning up
    // on screen.
    [HarmonyPatch(typeof(InputManager), "GetLookVector")]
    internal static class LookInputPatch
    {
        private static void Postfix(ref Vector2 __result)
        {
            if (!Plugin.RotateMouseLook.Value) return;
            if (Mathf.Abs(Plugin.CurrentRoll) < 0.01f) return;

            float rad = Plugin.CurrentRoll * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);

            Vector2 v = __result;
            // This is a standard 2D rotation by CurrentRoll, so a roll of 90 turns input (0,1)
            // into (-1,0).
            __result = new Vector2(cos * v.x - sin * v.y, sin * v.x + cos * v.y);
        }
    }
}
