// Stand-in for the game's own types (the game can't be had here): the players, the round, the HUD,
// the ship terminal, enemies and items, with only the members the plug-in calls. Each singleton
// sets its Instance when its object wakes; a player's health really falls when damaged.
using System.Collections.Generic;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
        public string playerUsername = "Player";
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public int health = 100;
        public int currentSuitID;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public bool inTerminalMenu;
        public DeadBodyInfo deadBody;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX, bool callRPC, CauseOfDeath causeOfDeath,
            int deathAnimation, bool fallDamage, Vector3 force)
        {
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) isPlayerDead = true;
        }
    }
}

public enum CauseOfDeath { Mauling }

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public bool inShipPhase = true;
    public Transform elevatorTransform;
    public Animator shipDoorsAnimator;
    public bool hangarDoorsClosed;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public int collidersAndRoomMaskAndDefault = -1;
    public UnlockablesList unlockablesList = new UnlockablesList();
    void Awake() { Instance = this; }
}

public class UnlockablesList { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }
public class UnlockableItem { public Material suitMaterial; }

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel;
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    void Awake() { Instance = this; }
}

/// <summary>The moon the round is on, with the enemies that spawn inside and outside.</summary>
public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

public class SpawnableEnemyWithRarity { public EnemyType enemyType; }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    void Awake() { Instance = this; }
    /// <summary>The tip on screen, "header: body"; the example host prints it.</summary>
    public string shownTip;
    public TMPro.TextMeshProUGUI clockNumber;
    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey)
    {
        shownTip = headerText + ": " + bodyText;
        Debug.Log("[HUD] " + shownTip);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    /// <summary>How much of the day has passed: 0 at its start, 1 at its end.</summary>
    public float normalizedTimeOfDay;
    void Awake() { Instance = this; }
}

public class DoorLock : MonoBehaviour { }

public class Terminal : MonoBehaviour { public Canvas terminalUIScreen; public Light terminalLight; }
public class EnemyType : ScriptableObject { public string enemyName; public GameObject enemyPrefab; }

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public GameNetcodeStuff.PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;
}
public class Item { public bool isScrap; public string itemName; }

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
}

public class FlashlightItem : GrabbableObject { public Light flashlightBulb; }

public class DeadBodyInfo : MonoBehaviour { public GameNetcodeStuff.PlayerControllerB playerScript; }
