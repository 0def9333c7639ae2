using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace qOmniGravityMod
{
    // Rotates the super structure around the player while keeping the player dynamic.
    // Everything else turns around the player, which stays put and still collides normally.
    internal static class WorldRotation
    {
        private static readonly Vector3 Axis = Vector3.forward;

        private static float appliedAngle;
        private static WorldLoader trackedLoader;

        private static readonly AccessTools.FieldRef<CL_GameManager, float> WorldOffsetRef =
            AccessTools.FieldRefAccess<CL_GameManager, float>("currentWorldOffset");

        internal static bool IsRotated => Mathf.Abs(Mathf.DeltaAngle(0f, appliedAngle)) > 0.01f;

        // Heights are measured in tower-local space, with the tower's origin as zero.
        internal static Transform Tower =>
            WorldLoader.initialized && WorldLoader.instance != null ? WorldLoader.instance.transform : null;

        internal static void CheckForNewWorld()
        {
            WorldLoader loader = WorldLoader.initialized ? WorldLoader.instance : null;
            // The reset happens only when the loader instance changes, including a change to or
            // from null.
            if (loader == trackedLoader) return;

            trackedLoader = loader;
            // Both values are zeroed together. appliedAngle is the angle that ApplyAngle treats as
            // already in the scene, so zeroing it lets the next delta start from 0.
            appliedAngle = 0f;
            Plugin.CurrentWorldAngle = 0f;

            // Heights are measured from the tower's origin, so warn if a new world does not start there.
            if (loader != null && (loader.transform.position != Vector3.zero || loader.transform.rotation != Quaternion.identity))
                Plugin.Log.LogWarning($"WorldLoader does not start at the origin ({loader.transform.position}, {loader.transform.eulerAngles}); tower height may be off.");
        }

        internal static float GetTowerHeight()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            ENT_Player player = ENT_Player.playerObject;
            if (gm == null || player == null) return 0f;

            Transform tower = Tower;
            // If there is no tower, this falls back to the game's own height.
            if (tower == null) return gm.GetPlayerCorrectedHeight();

            // The height is taken in tower-local Y, so it stays right while the tower is turned.
            // The game's world offset is subtracted so recentering does not change it.
            return tower.InverseTransformPoint(player.transform.position).y - WorldOffsetRef(gm);
        }

        internal static void ApplyAngle(float targetAngle)
        {
            Transform tower = Tower;
            ENT_Player player = ENT_Player.playerObject;
            if (tower == null || player == null) return;

            // Only the difference from the last applied angle is applied, because each Rotate
            // turns objects from where they are now.
            float angleDelta = targetAngle - appliedAngle;

            // While settling back to level, steps below the minimum are still applied.
            bool settling = Mathf.Abs(Mathf.DeltaAngle(0f, targetAngle)) < 0.01f && Mathf.Abs(appliedAngle) > 0f;

            // Deltas smaller than MinStepDegrees wait and build up over frames. Example: with 0.1
            // as the minimum, 0.03 per frame is applied about every fourth frame.
            if (Mathf.Abs(angleDelta) < Plugin.WorldStepDegrees.Value && !settling) return;

            // Everything is rotated relative to its own pre-rotation position, so this only works if
            // the player is not moved along with it.
            if (player.transform.IsChildOf(tower))
            {
                Plugin.Log.LogError("Player is inside the WorldLoader hierarchy; world rotation disabled.");
                // Switching to Camera style stops further world rotation attempts, and the view
                // rolls instead.
                Plugin.Style.Value = RotationStyle.Camera;
                return;
            }

            Rotate(Quaternion.AngleAxis(angleDelta, Axis), player.transform.position, tower, player);
            // appliedAngle is updated only after the rotation has been done, so an early return
            // leaves it unchanged.
            appliedAngle += angleDelta;
        }

        private static void Rotate(Quaternion q, Vector3 pivot, Transform tower, ENT_Player player)
        {
            RotateAround(tower, q, pivot);

            // The skybox is a separate hierarchy, not a child of the tower.
            List<GameObject> skyboxes = WorldLoader.SkyboxManager.activeSkyboxes;
            if (skyboxes != null)
            {
                foreach (GameObject skybox in skyboxes)
                    if (skybox != null && !skybox.transform.IsChildOf(tower))
                        RotateAround(skybox.transform, q, pivot);
            }

            // Root-level entities are not part of the tower, so they are turned separately along
            // with their velocity.
            List<GameEntity> entities = GameEntity.entities;
            if (entities != null)
            {
                foreach (GameEntity entity in entities)
                {
                    if (entity == null || entity == player) continue;
                    // Parented entities move with their parent. Rotating them here as well would
                    // turn them twice.
                    if (entity.transform.parent != null) continue;

                    RotateAround(entity.transform, q, pivot);

                    Rigidbody body = entity.GetComponent<Rigidbody>();
                    // Only non-kinematic bodies get their velocity rotated, so a body keeps moving
                    // the same way relative to the turned world.
                    if (body != null && !body.isKinematic)
                    {
                        body.linearVelocity = q * body.linearVelocity;
                        body.angularVelocity = q * body.angularVelocity;
                    }
                }
            }

            // The player is the pivot and is left alone.
            Physics.SyncTransforms();
        }

        private static void RotateAround(Transform t, Quaternion q, Vector3 pivot)
        {
            // This orbits the pivot and also turns the object's orientation by q.
            t.SetPositionAndRotation(pivot + q * (t.position - pivot), q * t.rotation);
        }

        internal static Vector3 ToTower(Vector3 world)
        {
            // The caller must make sure Tower is not null.
            return Tower.InverseTransformPoint(world);
        }

        internal static Vector3 FromTower(Vector3 local)
        {
            return Tower.TransformPoint(local);
        }
    }

    // While the world is rotated, the player and the death floor are moved into tower-local space
    // for the duration of the floor's Update, then moved back.
    [HarmonyPatch(typeof(DEN_DeathFloor), "Update")]
    internal static class DeathFloorPatch
    {
        private static void Prefix(DEN_DeathFloor __instance, out State __state)
        {
            __state = default;

            ENT_Player player = ENT_Player.playerObject;
            if (!WorldRotation.IsRotated || player == null || WorldRotation.Tower == null) return;

            __state.Swapped = true;
            __state.PlayerWorld = player.transform.position;

            // Both positions are converted, so the floor's height check works in unrotated tower
            // coordinates.
            player.transform.position = WorldRotation.ToTower(__state.PlayerWorld);
            __instance.transform.position = WorldRotation.ToTower(__instance.transform.position);
        }

        // A finalizer runs even when Update throws, so positions are always restored; the exception
        // is passed on.
        private static System.Exception Finalizer(System.Exception __exception, DEN_DeathFloor __instance, State __state)
        {
            if (!__state.Swapped) return __exception;

            __instance.transform.position = WorldRotation.FromTower(__instance.transform.position);

            ENT_Player player = ENT_Player.playerObject;
            if (player != null) player.transform.position = __state.PlayerWorld;

            // The corruption height is pushed far down after the floor runs while rotated.
            if (FXManager.fxMan != null) FXManager.fxMan.corruptionHeight = -10000f;

            return __exception;
        }

        private struct State
        {
            public bool Swapped;
            public Vector3 PlayerWorld;
        }
    }

    [HarmonyPatch(typeof(CL_GameManager), "SetWorldOffset")]
    internal static class WorldOffsetPatch
    {
        private static bool Prefix(float amount)
        {
            // Recentering while rotated would shift the world along an axis that is no longer
            // vertical, so it is skipped until the world is level again.
            if (!WorldRotation.IsRotated) return true;

            Plugin.Log.LogWarning($"Skipped world recentering by {amount} because the world is rotated.");
            return false;
        }
    }
}
