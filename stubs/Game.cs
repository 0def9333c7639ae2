// Stand-in for the game's own classes: only what the mod reads or patches, and what the example
// host needs to build a level.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameEntity : MonoBehaviour
{
    public static List<GameEntity> entities = new List<GameEntity>();

    public GameEntity()
    {
        entities.Add(this);
    }
}

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;

    public CL_CameraControl camRoot;

    private void Awake()
    {
        playerObject = this;
    }
}

// The camera rig: its first child is the camera pivot.
public class CL_CameraControl : MonoBehaviour
{
    public float yaw;
    public float pitch;

    private void LateUpdate()
    {
        Vector2 look = InputManager.GetLookVector();
        yaw += look.x;
        pitch -= look.y;
        transform.GetChild(0).localRotation = Quaternion.Euler(pitch, yaw, 0f);
    }
}

public static class InputManager
{
    public static Vector2 GetLookVector() => Input.mouseDelta;
}

// Its transform is the tower.
public class WorldLoader : MonoBehaviour
{
    public static bool initialized;
    public static WorldLoader instance;

    private void Awake()
    {
        instance = this;
        initialized = true;
    }

    public class SkyboxManager
    {
        public static List<GameObject> activeSkyboxes = new List<GameObject>();
    }
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;

    private float currentWorldOffset;

    private void Awake()
    {
        gMan = this;
    }

    public float GetPlayerCorrectedHeight() => ENT_Player.playerObject.transform.position.y - currentWorldOffset;

    // Recentering moves the tower down while the player stays put.
    public void SetWorldOffset(float amount)
    {
        Transform tower = WorldLoader.instance.transform;
        tower.position = tower.position - new Vector3(0f, amount, 0f);
        currentWorldOffset += amount;
    }
}

public class DEN_DeathFloor : GameEntity
{
    private bool caughtPlayer;

    private void Update()
    {
        FXManager.fxMan.corruptionHeight = transform.position.y;
        if (caughtPlayer || ENT_Player.playerObject.transform.position.y >= transform.position.y) return;

        caughtPlayer = true;
        Console.WriteLine("The death floor caught the player.");
    }
}

public class FXManager : MonoBehaviour
{
    public static FXManager fxMan;

    public float corruptionHeight;

    private void Awake()
    {
        fxMan = this;
    }
}
