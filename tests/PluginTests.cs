/*
 * Drives the example level and the plug-in through the stub engine with xUnit, checking rolls,
 * positions, velocities, config text and log lines after frames of a sixtieth of a second. The
 * constructor resets the stubs' static lists, deletes the config file and captures console output,
 * where both the stub log and the death floor write; Dispose removes the Harmony patches after
 * each test. Load adds the plug-in to the freshly built level and then overrides its config
 * entries before any frames run. AssertAngle compares only the Z Euler angle, the roll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace qOmniGravityMod.Tests
{
    // Each test builds the example's level, loads the plug-in as the mod loader does and runs
    // frames as the engine does. All tests share static state, so they stay in this one class.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Deleting this file before each test makes every Bind fall back to its default unless the
        /// test writes the file first.
        /// </summary>
        private static readonly string ConfigPath = "BepInEx/config/" + Plugin.Guid + ".cfg";

        private readonly StringWriter log = new StringWriter();
        private readonly Level level;

        public PluginTests()
        {
            // Without clearing, components and entities from earlier tests would still be run and
            // found.
            Engine.components.Clear();
            GameEntity.entities.Clear();
            WorldLoader.SkyboxManager.activeSkyboxes.Clear();
            // File.Delete throws when the folder is missing but not when only the file is, so the
            // folder is made first.
            Directory.CreateDirectory("BepInEx/config");
            File.Delete(ConfigPath);
            // The stub log and the death floor both print to the console, so the tests read their
            // messages from this writer.
            Console.SetOut(log);
            level = new Level();
            // The last test's angles are dropped as they are for a new world.
            WorldRotation.CheckForNewWorld();
        }

        // Harmony's patches outlive the plug-in, so they are taken off before the next load.
        public void Dispose() => new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);

        /// <summary>
        /// Speed 1000 keeps e^-(1000/60), about 6e-8, of any gap after one frame, so a single frame
        /// reaches the target.
        /// </summary>
        private static void Load(OmniMode mode, RotationStyle style)
        {
            new GameObject().AddComponent<Plugin>();
            Plugin.Mode.Value = mode;
            Plugin.Style.Value = style;
            Plugin.SmoothSpeed.Value = 1000f;
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(1f / 60f);
        }

        private static void AssertAngle(float expected, Transform transform, float tolerance = 0.01f)
        {
            // C# % keeps the dividend's sign; adding 540 and wrapping again maps the gap into
            // -180..180, so 359.995 against 0 counts as -0.005.
            float off = ((transform.eulerAngles.z - expected) % 360f + 540f) % 360f - 180f;
            Assert.InRange(off, -tolerance, tolerance);
        }

        private static void AssertNear(float x, float y, Vector3 actual)
        {
            Assert.Equal(x, actual.x, 0.01f);
            Assert.Equal(y, actual.y, 0.01f);
            Assert.Equal(0f, actual.z, 0.01f);
        }

        [Fact]
        public void LoadBindsTheFileWritesItBackAndPatchesTheGame()
        {
            // Only Mode is in the file, so the constructor reads it and every other setting takes
            // its default.
            File.WriteAllText(ConfigPath, "[General]\n# Picked by hand.\nMode = UpsideDown\n");

            new GameObject().AddComponent<Plugin>();

            Assert.Equal(OmniMode.UpsideDown, Plugin.Mode.Value);
            string[] written = File.ReadAllLines(ConfigPath);
            // The stub writes one key line per Bind, so ten lines mean ten settings were bound and
            // written back from a one-setting file.
            Assert.Equal(10, written.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
            Assert.Contains("Mode = UpsideDown", written);
            Assert.Contains("# Key that cycles through modes in-game.", written);
            Assert.Equal(4, new Harmony(Plugin.Guid).GetPatchedMethods().Count());
            Assert.Contains("qOmniGravityMod 1.1.0 loaded. Mode = UpsideDown (World).", log.ToString());
        }

        [Fact]
        public void HotkeysCycleTheModesAndSwitchTheStyle()
        {
            Load(OmniMode.Normal, RotationStyle.World);
            List<OmniMode> seen = new List<OmniMode>();
            for (int i = 0; i < 5; i++)
            {
                // The engine clears keysDown after each frame, so each Add is one press.
                Input.keysDown.Add(KeyCode.F8);
                Frames(1);
                seen.Add(Plugin.Mode.Value);
            }

            Input.keysDown.Add(KeyCode.F9);
            Frames(1);

            // Five presses from Normal land on Normal again, so the cycle has these five modes in
            // this order.
            Assert.Equal(new[] { OmniMode.SidewaysLeft, OmniMode.SidewaysRight, OmniMode.UpsideDown, OmniMode.HeightRotation, OmniMode.Normal }, seen);
            Assert.Equal(RotationStyle.Camera, Plugin.Style.Value);
            Assert.Contains("Mode -> Normal", log.ToString());
            Assert.Contains("Style -> Camera", log.ToString());
        }

        [Fact]
        public void FixedModesEaseTheShortWayAtSmoothSpeed()
        {
            Load(OmniMode.SidewaysRight, RotationStyle.Camera);
            Frames(1);
            Plugin.Mode.Value = OmniMode.UpsideDown;
            Plugin.SmoothSpeed.Value = 6f;
            Frames(1);

            // From -90 towards 180 the short way is down: 1 - e^-0.1 of the 90 degree gap.
            Assert.Equal(-98.56f, Plugin.CurrentRoll, 0.01f);

            // A speed of 0 makes the step 1 - e^0 = 0, so ten more frames leave the roll
            // unchanged.
            Plugin.SmoothSpeed.Value = 0f;
            Frames(10);
            Assert.Equal(-98.56f, Plugin.CurrentRoll, 0.01f);
        }

        /// <summary>
        /// The expected angle is height / metres per half turn × 180, negated when clockwise: 100 m
        /// at 1000 m gives 18 or -18, 1500 m would give 270 but stops at 180 without looping, a
        /// negative height gives 0, and 0 m per half turn gives 18000, what 1 m would.
        /// </summary>
        [Theory]
        [InlineData(100f, 1000f, true, true, -18f)]
        [InlineData(100f, 1000f, false, true, 18f)]
        [InlineData(1500f, 1000f, false, false, 180f)]
        [InlineData(-50f, 1000f, false, true, 0f)]
        [InlineData(100f, 0f, false, true, 18000f)]
        public void HeightRotationFollowsTheTowerHeight(float height, float metersPerHalfTurn, bool clockwise, bool loop, float angle)
        {
            level.Player.transform.position = new Vector3(0f, height, 0f);
            Load(OmniMode.HeightRotation, RotationStyle.Camera);
            Plugin.MetersPerHalfTurn.Value = metersPerHalfTurn;
            Plugin.ClockwiseRotation.Value = clockwise;
            Plugin.LoopRotation.Value = loop;
            Frames(1);

            Assert.Equal(angle, Plugin.CurrentRoll, 0.01f);
        }

        [Fact]
        public void WorldStyleTurnsTheSceneAroundThePlayer()
        {
            Load(OmniMode.UpsideDown, RotationStyle.World);
            Frames(1);

            // A half turn around the player at (0, 100) takes the tower origin to (0, 200), the
            // crate at (2, 100) to (-2, 100) and its velocity (1, 0, 0) to (-1, 0, 0), while the
            // player stays put.
            AssertAngle(180f, level.Tower.transform);
            AssertNear(0f, 200f, level.Tower.transform.position);
            AssertNear(0f, 100f, level.Player.transform.position);
            AssertNear(-2f, 100f, level.Crate.transform.position);
            AssertNear(-1f, 0f, level.Crate.GetComponent<Rigidbody>().linearVelocity);
            AssertAngle(180f, level.Skybox.transform);
        }

        [Fact]
        public void WorldStyleTurnsChildrenWithTheirParentAndKeepsKinematicVelocity()
        {
            GameEntity kinematic = Level.Make<GameEntity>(new Vector3(4f, 100f, 0f));
            Rigidbody body = kinematic.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.linearVelocity = new Vector3(1f, 0f, 0f);
            GameEntity child = Level.Make<GameEntity>(new Vector3(2f, 101f, 0f), level.Crate.transform);
            GameObject innerSkybox = new GameObject();
            innerSkybox.transform.parent = level.Tower.transform;
            innerSkybox.transform.position = new Vector3(5f, 0f, 0f);
            WorldLoader.SkyboxManager.activeSkyboxes.Add(innerSkybox);

            Load(OmniMode.UpsideDown, RotationStyle.World);
            Frames(1);

            // The same half turn takes (4, 100) to (-4, 100) and the child's (2, 101), 1 m above
            // the crate, to (-2, 99); the kinematic body's velocity is expected unchanged.
            AssertNear(-4f, 100f, kinematic.transform.position);
            AssertNear(1f, 0f, body.linearVelocity);
            AssertNear(-2f, 99f, child.transform.position);
            // The skybox is both a tower child and an active skybox; (-5, 200) is one half turn of
            // (5, 0), where a second turn would bring it back to (5, 0).
            AssertNear(-5f, 200f, innerSkybox.transform.position);
        }

        [Fact]
        public void WorldStyleWaitsForMinStepDegrees()
        {
            // At 180 m per half turn one metre is one degree, so 0.05 m asks for 0.05 degrees,
            // expected to be held back, and 0.15 m for 0.15 degrees, expected to be applied.
            level.Player.transform.position = new Vector3(0f, 0.05f, 0f);
            Load(OmniMode.HeightRotation, RotationStyle.World);
            Plugin.MetersPerHalfTurn.Value = 180f;
            Plugin.ClockwiseRotation.Value = false;
            Frames(1);
            AssertAngle(0f, level.Tower.transform, 0.001f);

            level.Player.transform.position = new Vector3(0f, 0.15f, 0f);
            Frames(1);
            AssertAngle(0.15f, level.Tower.transform, 0.001f);
        }

        [Fact]
        public void WorldStyleSettlesBackToExactlyLevel()
        {
            Load(OmniMode.UpsideDown, RotationStyle.World);
            Frames(1);
            Plugin.Style.Value = RotationStyle.Camera;
            // Speed 2 over 600 frames, 10 s, leaves e^-20, about 2e-9, of the 180 degree gap, well
            // inside the 0.001 tolerance.
            Plugin.SmoothSpeed.Value = 2f;
            Frames(600);

            AssertAngle(0f, level.Tower.transform, 0.001f);
        }

        [Fact]
        public void WorldStyleWithThePlayerInsideTheTowerSwitchesToCamera()
        {
            level.Player.transform.parent = level.Tower.transform;
            Load(OmniMode.UpsideDown, RotationStyle.World);
            Frames(1);

            Assert.Contains("[Error:qOmniGravityMod] Player is inside", log.ToString());
            Assert.Equal(RotationStyle.Camera, Plugin.Style.Value);
            AssertAngle(0f, level.Tower.transform);
        }

        [Fact]
        public void NewWorldResetsBothAnglesAndWarnsOffTheOrigin()
        {
            Load(OmniMode.UpsideDown, RotationStyle.World);
            Frames(1);
            // With easing stopped, a zero angle after the next frame must come from the reset for
            // the new world.
            Plugin.SmoothSpeed.Value = 0f;
            WorldLoader loader = Level.Make<WorldLoader>(Vector3.zero);
            Frames(1);

            Assert.Equal(0f, Plugin.CurrentWorldAngle);
            AssertAngle(0f, loader.transform);
            AssertAngle(180f, level.Tower.transform);
            Assert.DoesNotContain("does not start at the origin", log.ToString());

            // A loader off the origin is expected to draw the warning that the one at zero did
            // not.
            Level.Make<WorldLoader>(new Vector3(0f, 5f, 0f));
            Frames(1);
            Assert.Contains("[Warning:qOmniGravityMod] WorldLoader does not start", log.ToString());
        }

        [Fact]
        public void CameraStyleRollsThePivotAndTheLookInput()
        {
            Load(OmniMode.SidewaysLeft, RotationStyle.Camera);
            Frames(1);
            AssertAngle(90f, level.Player.camRoot.transform.GetChild(0));

            // Rolled 90 degrees, a mouse move of (0, 1) is expected to reach the rig as (-1, 0):
            // yaw gains -1 and pitch, which subtracts y, stays 0.
            Input.mouseDelta = new Vector2(0f, 1f);
            Frames(1);
            Assert.Equal(-1f, level.Player.camRoot.yaw, 0.01f);
            Assert.Equal(0f, level.Player.camRoot.pitch, 0.01f);
        }

        [Fact]
        public void CameraStyleLeavesOtherCamerasAndUnrotatedLookAlone()
        {
            CL_CameraControl other = Level.Make<CL_CameraControl>(Vector3.zero);
            new GameObject().transform.parent = other.transform;
            Load(OmniMode.SidewaysLeft, RotationStyle.Camera);
            Plugin.RotateMouseLook.Value = false;
            Input.mouseDelta = new Vector2(0f, 1f);
            Frames(1);

            AssertAngle(0f, other.transform.GetChild(0));
            Assert.Equal(0f, level.Player.camRoot.yaw);
            // Unrotated, the (0, 1) move only lowers pitch by 1, as CL_CameraControl subtracts y.
            Assert.Equal(-1f, level.Player.camRoot.pitch);
        }

        [Fact]
        public void DeathFloorSeesTowerSpaceWhileTurned()
        {
            Load(OmniMode.UpsideDown, RotationStyle.World);
            Frames(1);
            // Climbing 20 m up the turned tower puts the player 20 m below the floor in world space.
            level.Player.transform.position = new Vector3(0f, 80f, 0f);
            Frames(1);

            // The floor at (0, 90) turned around (0, 100) sits at (0, 110); the stub floor
            // compares world heights, where 80 would be caught, so no catch means its Update saw
            // tower-space heights, and world positions are expected again after the frame.
            Assert.DoesNotContain("caught the player", log.ToString());
            AssertNear(0f, 80f, level.Player.transform.position);
            AssertNear(0f, 110f, level.Floor.transform.position);
            // The stub floor writes its own height into corruptionHeight, yet the test expects
            // -10000 while turned.
            Assert.Equal(-10000f, level.Fx.corruptionHeight);
        }

        [Fact]
        public void DeathFloorIsLeftAloneWhileLevelAndPutBackWhenItThrows()
        {
            Load(OmniMode.Normal, RotationStyle.World);
            Frames(1);
            // While level, the value is the floor's untouched world height of 90.
            Assert.Equal(90f, level.Fx.corruptionHeight);
            FXManager.fxMan = null;
            // Engine.Call invokes with DoNotWrapExceptions, so the NullReferenceException from the
            // floor's Update reaches the test unwrapped.
            Assert.Throws<NullReferenceException>(() => Frames(1));

            FXManager.fxMan = level.Fx;
            Plugin.Mode.Value = OmniMode.UpsideDown;
            Frames(1);
            FXManager.fxMan = null;
            Assert.Throws<NullReferenceException>(() => Frames(1));
            // Even when the floor throws mid-frame while turned, the player and floor are expected
            // back at their world positions.
            AssertNear(0f, 100f, level.Player.transform.position);
            AssertNear(0f, 110f, level.Floor.transform.position);
        }

        [Fact]
        public void RecenteringRunsWhileLevelAndIsSkippedWhileTurned()
        {
            Load(OmniMode.Normal, RotationStyle.World);
            Frames(1);
            // While level, the recenter runs: the tower drops from 0 to -50 and the tower height
            // stays 100.
            level.GameManager.SetWorldOffset(50f);
            AssertNear(0f, -50f, level.Tower.transform.position);
            Assert.Equal(100f, WorldRotation.GetTowerHeight(), 0.01f);

            Plugin.Mode.Value = OmniMode.UpsideDown;
            Frames(1);
            // After the half turn around (0, 100) the tower sits at (0, 250), and this recenter is
            // expected to be skipped with a warning.
            level.GameManager.SetWorldOffset(50f);
            Assert.Contains("[Warning:qOmniGravityMod] Skipped world recentering by 50", log.ToString());
            AssertNear(0f, 250f, level.Tower.transform.position);
            Assert.Equal(100f, WorldRotation.GetTowerHeight(), 0.01f);

            // Past a full turn, Normal eases to -360, which is level again.
            Plugin.Mode.Value = OmniMode.HeightRotation;
            // At 40 m per half turn the 100 m height asks for 450 degrees, past a full turn.
            Plugin.MetersPerHalfTurn.Value = 40f;
            Frames(1);
            Plugin.Mode.Value = OmniMode.Normal;
            Plugin.SmoothSpeed.Value = 2f;
            Frames(600);
            level.GameManager.SetWorldOffset(50f);
            // Once settled, the tower is back at -50, and this recenter drops it to -100.
            AssertNear(0f, -100f, level.Tower.transform.position);
        }
    }
}
