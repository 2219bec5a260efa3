// The example host: plays BepInEx's chain loader and the game around the plug-in, and no more.
// It creates Plugin on a GameObject (AddComponent runs its Awake), makes the game's singletons, a
// moon where one enemy type spawns inside, and a local player who has landed and walked into the
// facility alone, and drives frames.
using System;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using ParanoiaMod;
using Unity.Netcode;
using UnityEngine;

public static class ExampleHost
{
    public static PlayerControllerB LocalPlayer;

    /// <summary>BepInEx's part, then the game's: the session this player hosts, the round, the HUD and the player.</summary>
    public static Plugin Start(string configPath)
    {
        Paths.ConfigPath = configPath;
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        NetworkManager.Singleton = new NetworkManager(NetworkManager.ServerClientId);
        var game = new GameObject("Game");
        StartOfRound round = game.AddComponent<StartOfRound>();
        RoundManager rounds = game.AddComponent<RoundManager>();
        HUDManager hud = game.AddComponent<HUDManager>();
        hud.clockNumber = new GameObject("Clock").AddComponent<TMPro.TextMeshProUGUI>();
        hud.clockNumber.text = "11:45\nAM";
        // The same 11:45 AM on the day's clock, which runs from 8 AM to midnight (OutdoorSafeUntil 0.55 is about 16-17 h).
        game.AddComponent<TimeOfDay>().normalizedTimeOfDay = 3.75f / 16f;
        LocalPlayer = new GameObject("Player").AddComponent<PlayerControllerB>();
        LocalPlayer.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        LocalPlayer.gameplayCamera.transform.SetParent(LocalPlayer.transform);
        LocalPlayer.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        game.AddComponent<GameNetworkManager>().localPlayerController = LocalPlayer;
        round.allPlayerScripts = new[] { LocalPlayer };
        round.inShipPhase = false;
        LocalPlayer.isInsideFactory = true;
        // The player holds a lit flashlight.
        var flashlight = new GameObject("Flashlight").AddComponent<FlashlightItem>();
        flashlight.transform.SetParent(LocalPlayer.transform);
        flashlight.flashlightBulb = flashlight.gameObject.AddComponent<Light>();
        flashlight.flashlightBulb.type = LightType.Spot;
        flashlight.flashlightBulb.intensity = 100f;
        flashlight.isHeld = true;
        LocalPlayer.ItemSlots[0] = LocalPlayer.currentlyHeldObjectServer = flashlight;

        // The facility around the player: a floor, four walls and powered ceiling lamps.
        _concrete = Lit("Concrete");
        Block(new Vector3(0f, -0.5f, 0f), new Vector3(24f, 1f, 24f));
        for (int side = -1; side <= 1; side += 2)
        {
            Block(new Vector3(12f * side, 2f, 0f), new Vector3(1f, 4f, 24f));
            Block(new Vector3(0f, 2f, 12f * side), new Vector3(24f, 4f, 1f));
        }
        // Behind the player, a wall across the room with a doorway and its locked door.
        for (int side = -1; side <= 1; side += 2)
            Block(new Vector3(6.3f * side, 2f, -8f), new Vector3(11.4f, 4f, 0.2f));
        Block(new Vector3(0f, 3.1f, -8f), new Vector3(1.2f, 1.8f, 0.2f));
        GameObject door = Block(new Vector3(0f, 1.1f, -8f), new Vector3(1.2f, 2.2f, 0.1f));
        door.name = "Door";
        door.GetComponent<Renderer>().sharedMaterial = Lit("Steel");
        door.AddComponent<DoorLock>();
        // Ahead on the right a wall juts out, with a corner to look round; behind, a stack of crates.
        Block(new Vector3(4.5f, 2f, 5f), new Vector3(6f, 4f, 0.2f));
        Block(new Vector3(0f, 0.75f, -3.5f), new Vector3(2.5f, 1.5f, 1f));
        // A row of ceiling lamps across the room ahead.
        for (int i = 0; i < 5; i++)
        {
            var lamp = new GameObject("Lamp");
            lamp.transform.position = new Vector3(i * 5f - 10f, 3.8f, 6f);
            lamp.AddComponent<Light>();
            Animator power = lamp.AddComponent<Animator>();
            power.runtimeAnimatorController = new RuntimeAnimatorController();
            power.SetBool("on", true);
            rounds.allPoweredLightsAnimators.Add(power);
        }

        // Loose scrap on the floor to the player's left.
        var scrap = new GameObject("Scrap").AddComponent<GrabbableObject>();
        scrap.itemProperties = new Item { isScrap = true, itemName = "Brass bell" };
        scrap.transform.position = new Vector3(-7f, 0.1f, -1f);
        scrap.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Bell" };
        scrap.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Lit("Brass");

        // The ship, landed 100 m away: its room lights, its hangar doors and the terminal with its screen.
        round.elevatorTransform = new GameObject("Ship").transform;
        round.elevatorTransform.position = new Vector3(0f, 0f, -100f);
        for (int i = 0; i < 3; i++)
            new GameObject("ShipLight").AddComponent<Light>().transform.SetParent(round.elevatorTransform, false);
        round.shipDoorsAnimator = new GameObject("ShipDoors").AddComponent<Animator>();
        round.shipDoorsAnimator.runtimeAnimatorController = new RuntimeAnimatorController();
        round.shipDoorsAnimator.SetBool("Closed", false);
        Terminal terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.transform.SetParent(round.elevatorTransform, false);
        terminal.terminalLight = terminal.gameObject.AddComponent<Light>();
        terminal.terminalUIScreen = new GameObject("TerminalScreen").AddComponent<Canvas>();
        terminal.terminalUIScreen.renderMode = RenderMode.WorldSpace;
        terminal.terminalUIScreen.transform.SetParent(terminal.transform, false);

        // The game's content: the players' ragdoll and suit, one enemy type whose prefab carries its sounds (blank placeholder clips).
        var ragdoll = new GameObject("PlayerRagdoll");
        ragdoll.SetActive(false);
        ragdoll.AddComponent<DeadBodyInfo>();
        ragdoll.AddComponent<Rigidbody>();
        ragdoll.AddComponent<SkinnedMeshRenderer>();
        round.playerRagdolls.Add(ragdoll);
        round.unlockablesList.unlockables.Add(new UnlockableItem { suitMaterial = Lit("Orange suit") });
        var prefab = new GameObject("CrawlerPrefab");
        prefab.SetActive(false);
        foreach (string clip in new[] { "CrawlerStep", "CrawlerGrowl" })
            prefab.AddComponent<AudioSource>().clip = AudioClip.Create(clip, 44100, 1, 44100, false);
        var crawler = new EnemyType { name = "Crawler", enemyName = "Crawler", enemyPrefab = prefab };
        Engine.Assets.Add(crawler);
        rounds.currentLevel = new SelectableLevel { PlanetName = "Example Moon" };
        rounds.currentLevel.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = crawler });
        return plugin;
    }

    static Material _concrete;

    /// <summary>A material on the game's lit shader.</summary>
    static Material Lit(string name) => new Material(Shader.Find("HDRP/Lit")) { name = name };

    /// <summary>A wall or floor of the facility: a box collider rendered in concrete.</summary>
    static GameObject Block(Vector3 center, Vector3 size)
    {
        var block = new GameObject("Wall");
        block.transform.position = center;
        block.transform.localScale = size;
        block.AddComponent<BoxCollider>();
        block.AddComponent<MeshRenderer>().sharedMaterial = _concrete;
        return block;
    }

    /// <summary>Starts the plug-in and runs a minute of game time at 30 frames a second.</summary>
    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        Engine.Run(60f);
        Console.WriteLine("meter after a minute alone in the facility: " + ParanoiaDirector.Instance.Meter.ToString("F1"));
    }
}
