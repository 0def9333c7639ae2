/*
 * Turns the chosen gravity mode into a rotation angle each frame and eases it toward that angle.
 * Awake binds the config entries and then applies the Harmony patches. Update handles the mode and
 * style hotkeys and resets the world angle when a new world loads. It then computes a target
 * angle: fixed for the sideways and upside-down modes, or proportional to tower height. It eases
 * CurrentRoll, which the camera patches read, and CurrentWorldAngle, which is passed to
 * WorldRotation.ApplyAngle.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace qOmniGravityMod
{
    /// <summary>
    /// The cycle key steps through these in declaration order and wraps with a modulo, so the
    /// values must stay contiguous from zero.
    /// </summary>
    public enum OmniMode
    {
        Normal,
        SidewaysLeft,
        SidewaysRight,
        UpsideDown,
        HeightRotation
    }

    public enum RotationStyle
    {
        World,
        Camera
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "q.whiteknuckle.omnigravity";
        public const string Name = "qOmniGravityMod";
        public const string Version = "1.1.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<OmniMode> Mode;
        internal static ConfigEntry<RotationStyle> Style;
        internal static ConfigEntry<float> MetersPerHalfTurn;
        internal static ConfigEntry<bool> ClockwiseRotation;
        internal static ConfigEntry<bool> LoopRotation;
        internal static ConfigEntry<float> SmoothSpeed;
        internal static ConfigEntry<bool> RotateMouseLook;
        internal static ConfigEntry<KeyCode> CycleModeKey;
        internal static ConfigEntry<KeyCode> CycleStyleKey;
        internal static ConfigEntry<float> WorldStepDegrees;

        // Camera-style roll applied on top of the camera pitch/yaw.
        internal static float CurrentRoll;

        // World-style rotation around the global Z axis.
        internal static float CurrentWorldAngle;

        private void Awake()
        {
            Log = Logger;

            Mode = Config.Bind("General", "Mode", OmniMode.HeightRotation,
                "Normal, SidewaysLeft, SidewaysRight, UpsideDown, or HeightRotation (world turns as you climb).");

            Style = Config.Bind("General", "RotationStyle", RotationStyle.World,
                "World: real gravity, the superstructure turns around you and you can stand on walls/ceilings. " +
                "Camera: only the view rolls.");

            CycleModeKey = Config.Bind("General", "CycleModeKey", KeyCode.F8, "Key that cycles through modes in-game.");
            CycleStyleKey = Config.Bind("General", "CycleStyleKey", KeyCode.F9, "Key that switches between World and Camera rotation style.");

            MetersPerHalfTurn = Config.Bind("HeightRotation", "MetersPerHalfTurn", 1000f,
                "Height climbed for a 180 degree turn. 1000 = sideways at 500m, upside down at 1000m.");

            ClockwiseRotation = Config.Bind("HeightRotation", "Clockwise", true,
                "Direction the world turns as you climb.");

            LoopRotation = Config.Bind("HeightRotation", "KeepRotatingPastHalfTurn", true,
                "true: keeps turning past upside down (full circle at 2x MetersPerHalfTurn). false: stays upside down.");

            SmoothSpeed = Config.Bind("General", "SmoothSpeed", 2f,
                "How fast the rotation eases to its target angle (higher = snappier).");

            RotateMouseLook = Config.Bind("Camera", "RotateMouseLook", true,
                "Camera style only: rotate mouse/stick input with the view so moving the mouse up always looks up on screen.");

            WorldStepDegrees = Config.Bind("World", "MinStepDegrees", 0.1f,
                "World style only: smallest rotation applied in one go. Raise it if slow turning costs too much performance.");

            // Patching comes after every entry is bound, because the patches read these static
            // entries and would find them null otherwise.
            new Harmony(Guid).PatchAll();

            Log.LogInfo($"{Name} {Version} loaded. Mode = {Mode.Value} ({Style.Value}). {CycleModeKey.Value} = cycle mode, {CycleStyleKey.Value} = World/Camera.");
        }

        private void Update()
        {
            if (Input.GetKeyDown(CycleModeKey.Value))
            {
                var modes = System.Enum.GetValues(typeof(OmniMode));
                // With five modes, HeightRotation (4) plus one gives 5 % 5 = 0, so it wraps back
                // to Normal.
                Mode.Value = (OmniMode)(((int)Mode.Value + 1) % modes.Length);
                Log.LogInfo($"Mode -> {Mode.Value}");
            }

            if (Input.GetKeyDown(CycleStyleKey.Value))
            {
                Style.Value = Style.Value == RotationStyle.World ? RotationStyle.Camera : RotationStyle.World;
                Log.LogInfo($"Style -> {Style.Value}");
            }

            // Drop back to level over a new world instead of easing an entire loop away.
            WorldRotation.CheckForNewWorld();

            float target = GetTargetAngle();
            // This is exponential smoothing that does not depend on frame rate. At SmoothSpeed 2
            // and a 1/60 s frame, 1 - e^(-0.033) ≈ 0.033, so about 3.3% of the remaining gap
            // closes each frame. Unscaled time keeps easing going when the game's time scale
            // changes.
            float speed = 1f - Mathf.Exp(-SmoothSpeed.Value * Time.unscaledDeltaTime);

            // Only the active style gets the target and the other one eases to zero, so switching
            // style unwinds one rotation while winding up the other.
            float targetRoll = Style.Value == RotationStyle.Camera ? target : 0f;
            float targetWorld = Style.Value == RotationStyle.World ? target : 0f;

            CurrentRoll = Ease(CurrentRoll, targetRoll, speed);
            CurrentWorldAngle = Ease(CurrentWorldAngle, targetWorld, speed);

            // Called every frame with the eased angle; WorldRotation turns the world only by the
            // difference from what it has already applied.
            WorldRotation.ApplyAngle(CurrentWorldAngle);
        }

        // HeightRotation is open ended, so it is eased linearly. LerpAngle is for a fixed angle that
        // has to take the short way around.
        private static float Ease(float current, float target, float t)
        {
            // For example, going from 350 to 0, LerpAngle moves forward by 10 degrees, while Lerp
            // would travel back through all 350.
            return Mode.Value == OmniMode.HeightRotation ? Mathf.Lerp(current, target, t) : Mathf.LerpAngle(current, target, t);
        }

        private static float GetTargetAngle()
        {
            switch (Mode.Value)
            {
                case OmniMode.SidewaysLeft: return 90f;
                case OmniMode.SidewaysRight: return -90f;
                case OmniMode.UpsideDown: return 180f;
                case OmniMode.HeightRotation:
                    // A negative height counts as zero, and MetersPerHalfTurn is treated as at
                    // least 1 so zero or negative settings cannot divide by zero or flip
                    // direction.
                    float height = Mathf.Max(WorldRotation.GetTowerHeight(), 0f);
                    // At 500 m with the default of 1000, this gives 500 / 1000 × 180 = 90.
                    // Clockwise then returns -90, which is the same as SidewaysRight.
                    float angle = height / Mathf.Max(MetersPerHalfTurn.Value, 1f) * 180f;

                    // Without looping, any height above MetersPerHalfTurn stays capped at 180
                    // degrees, so the view holds upside down.
                    if (!LoopRotation.Value) angle = Mathf.Min(angle, 180f);

                    return ClockwiseRotation.Value ? -angle : angle;
                default: return 0f;
            }
        }
    }
}
