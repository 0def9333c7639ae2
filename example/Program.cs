/*
 * Builds a small level from the stub game classes, adds the plug-in, then reads console commands
 * line by line to press keys, move the mouse, move the player along the tower, recenter or add a
 * world, and run frames. Each component joins the stub engine's frame loop as it is added, so
 * frames reach the level and the plug-in with no further wiring. The commands reach the level
 * through the Level fields and the statics that each Awake sets.
 */
using System;
using System.Globalization;
using System.Linq;
using qOmniGravityMod;
using UnityEngine;

namespace Example
{
    // The level that the game would load, built from the stand-ins.
    public class Level
    {
        /// <summary>
        /// Field initializers run in this order, and each Make wakes its component at once, so
        /// WorldLoader.instance, ENT_Player.playerObject, CL_GameManager.gMan and FXManager.fxMan
        /// are set before the constructor body runs.
        /// </summary>
        public readonly WorldLoader Tower = Make<WorldLoader>(Vector3.zero);
        public readonly GameObject Skybox = new GameObject();
        public readonly ENT_Player Player = Make<ENT_Player>(new Vector3(0f, 100f, 0f));
        public readonly GameEntity Crate = Make<GameEntity>(new Vector3(2f, 100f, 0f));
        /// <summary>
        /// The floor starts 10 m below the player.
        /// </summary>
        public readonly DEN_DeathFloor Floor = Make<DEN_DeathFloor>(new Vector3(0f, 90f, 0f));
        public readonly CL_GameManager GameManager = Make<CL_GameManager>(Vector3.zero);
        public readonly FXManager Fx = Make<FXManager>(Vector3.zero);

        public Level()
        {
            WorldLoader.SkyboxManager.activeSkyboxes.Add(Skybox);
            // The rig follows the player, and the bare child added next is the pivot that
            // CL_CameraControl.LateUpdate turns; without it GetChild(0) would fail on the first
            // frame.
            Player.camRoot = Make<CL_CameraControl>(Player.transform.position, Player.transform);
            new GameObject().transform.parent = Player.camRoot.transform;
            Crate.gameObject.AddComponent<Rigidbody>().linearVelocity = new Vector3(1f, 0f, 0f);
        }

        /// <summary>
        /// Parent is set before position because the stub's position setter converts through the
        /// current parent; in the other order the world position would shift to the parent's frame.
        /// </summary>
        public static T Make<T>(Vector3 position, Transform parent = null) where T : Component, new()
        {
            T component = new GameObject().AddComponent<T>();
            component.transform.parent = parent;
            component.transform.position = position;
            return component;
        }
    }

    // The host's part: the level, the plug-in loaded as the mod loader loads it, and frames run
    // as the engine runs them, from commands typed one a line.
    internal static class Program
    {
        private static void Main()
        {
            Level level = new Level();
            new GameObject().AddComponent<Plugin>();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Every word after the first must parse as an invariant-culture float, or the
                // command becomes empty and falls to the error line; All stops at the first
                // failure, so 'mouse 2 x' is rejected while 'mouse 2 -1.5' sets the delta.
                float[] numbers = new float[Math.Max(words.Length - 1, 0)];
                bool parsed = words.Skip(1).Select((w, i) => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])).All(ok => ok);
                string command = words.Length == 0 || !parsed ? "" : words[0];

                // Keys are matched on the raw words, since 'key F8' fails the number parse above.
                if (words.Length == 2 && words[0] == "key" && Enum.TryParse(words[1], out KeyCode key)) Input.keysDown.Add(key);
                else if (command == "mouse" && numbers.Length == 2) Input.mouseDelta = new Vector2(numbers[0], numbers[1]);
                else if (command == "climb" && numbers.Length == 1) Climb(level, numbers[0]);
                else if (command == "frames" && numbers.Length == 1) Frames(level, (int)numbers[0]);
                else if (command == "recenter" && numbers.Length == 1) level.GameManager.SetWorldOffset(numbers[0]);
                else if (command == "newworld" && numbers.Length == 3) Level.Make<WorldLoader>(new Vector3(numbers[0], numbers[1], numbers[2]));
                else Console.WriteLine($"Unknown command, key or number: {line}");
            }
        }

        /// <summary>
        /// Moves the player along the tower's own up axis: with the tower upside down, climbing 20
        /// lowers the player's world height by 20.
        /// </summary>
        private static void Climb(Level level, float metres)
        {
            Transform tower = WorldLoader.instance.transform;
            Transform player = level.Player.transform;
            player.position = tower.TransformPoint(tower.InverseTransformPoint(player.position) + new Vector3(0f, metres, 0f));
        }

        private static void Frames(Level level, int count)
        {
            // The state is printed once after the whole batch.
            for (int i = 0; i < count; i++) Engine.RunFrame(1f / 60f);

            Transform tower = WorldLoader.instance.transform;
            Rigidbody crate = level.Crate.GetComponent<Rigidbody>();
            CL_CameraControl camera = level.Player.camRoot;
            Console.WriteLine($"tower: position {tower.position}, rotation {tower.eulerAngles}");
            Console.WriteLine($"player: position {level.Player.transform.position}, height in the tower {WorldRotation.GetTowerHeight():F2}");
            Console.WriteLine($"crate: position {level.Crate.transform.position}, velocity {crate.linearVelocity}");
            Console.WriteLine($"skybox: rotation {level.Skybox.transform.eulerAngles}");
            Console.WriteLine($"camera: yaw {camera.yaw:F2}, pitch {camera.pitch:F2}, pivot rotation {camera.transform.GetChild(0).eulerAngles}");
            Console.WriteLine($"corruption height: {level.Fx.corruptionHeight:F2}");
        }
    }
}
