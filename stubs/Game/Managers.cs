// Stand-in for the game's managers: HUDManager (tips, control tips, camera shakes, ping scan kept for a reader),
// ScreenShakeType, RoundManager (noises kept for a reader), SoundManager (ringing ears), IngamePlayerSettings,
// GameNetworkManager, MenuManager and QuickMenuManager.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong,
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    // For a reader: every tip shown, the control tip lines now shown (and for which item), the camera shakes,
    // and how often the ping scan ran.
    public readonly List<(string Header, string Body, bool IsWarning)> Tips = new List<(string Header, string Body, bool IsWarning)>();
    public readonly List<string> ControlTips = new List<string>();
    public Item ControlTipsItem;
    public readonly List<ScreenShakeType> Shakes = new List<ScreenShakeType>();
    public int PingScans;

    private InputAction _pingScan;

    private void Awake()
    {
        Instance = this;
    }

    private void OnEnable()
    {
        InputActionAsset actions = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
            ? IngamePlayerSettings.Instance.playerInput.actions
            : InputSystem.actions;
        _pingScan = actions != null ? actions.FindAction("PingScan", false) : null;
        if (_pingScan != null) _pingScan.performed += PingScan_performed;
    }

    private void OnDisable()
    {
        if (_pingScan != null) _pingScan.performed -= PingScan_performed;
        _pingScan = null;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // The game shows the tip on the HUD; this stub only records it and ignores useSave and
        // prefsKey.
        Tips.Add((headerText, bodyText, isWarning));
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ControlTips.Clear();
        if (allLines != null)
            for (int i = 0; i < allLines.Length && i < 4; i++)
                ControlTips.Add(allLines[i]);
        ControlTipsItem = holdingItem ? itemProperties : null;
    }

    public void ClearControlTips()
    {
        ControlTips.Clear();
        ControlTipsItem = null;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        // The game plays a camera shake animation; here the shake is only recorded.
        Shakes.Add(shakeType);
    }

    private void PingScan_performed(InputAction.CallbackContext context)
    {
        // The game's handler starts a scan that reveals nearby scan nodes; this stub only counts
        // the presses.
        PingScans++;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public Transform spawnedScrapContainer;

    // For a reader: every audible noise made.
    public readonly List<(Vector3 Position, float Range, float Loudness, int TimesPlayedInSameSpot, bool InsideClosedShip, int Id)> Noises =
        new List<(Vector3 Position, float Range, float Loudness, int TimesPlayedInSameSpot, bool InsideClosedShip, int Id)>();

    private void Awake()
    {
        Instance = this;
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        // The game alerts enemies within range of the noise; this stub only records it.
        Noises.Add((noisePosition, noiseRange, noiseLoudness, timesPlayedInSameSpot, noiseIsInsideClosedShip, noiseID));
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;

    // Seconds left of ringing ears, and seconds since they last started ringing.
    public float earsRingingTimer;
    public float timeSinceEarsStartedRinging = 100f;

    // For a reader: the severity (timer) each time the ears started ringing.
    public readonly List<float> EarsRang = new List<float>();

    private bool _ringing;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        if (earsRingingTimer > 0f)
        {
            if (!_ringing)
            {
                _ringing = true;
                timeSinceEarsStartedRinging = 0f;
                EarsRang.Add(earsRingingTimer);
            }
            earsRingingTimer = Mathf.Max(0f, earsRingingTimer - Time.deltaTime);
        }
        else
        {
            _ringing = false;
        }
        timeSinceEarsStartedRinging += Time.deltaTime;
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public int lookSensitivity = 10;
    }

    public static IngamePlayerSettings Instance;
    public Settings settings = new Settings();
    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
        if (playerInput == null) playerInput = GetComponent<PlayerInput>();
        if (playerInput == null) playerInput = gameObject.AddComponent<PlayerInput>();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
    }
}

public class MenuManager : MonoBehaviour
{
    private void Start()
    {
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
