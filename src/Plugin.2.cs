/*
 * Binds every setting of the add-on into the BepInEx config file in one Awake pass and exposes
 * each as a static ConfigEntry, so other classes read current values through Plugin fields. After
 * binding, a stored revision number selects which entries are forced back to their defaults. The
 * new revision is then written and the file saved, so each migration happens once per config file.
 * Only after that does Awake build a hidden, scene-persistent GameObject carrying
 * ParanoiaDirector, so that component starts from the final, migrated values. Every static entry
 * is null until Awake has run.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ParanoiaMod
{
    /// <summary>
    /// Phantom-sound mod for Lethal Company: the player slowly gets the
    /// feeling of not being alone (outdoor monster growl, footsteps,
    /// screams, ambience) when nobody else is nearby. If a crewmate is
    /// close - paranoia drops fast and sounds stop.
    ///
    /// Paranoia gauge (0-100) by default:
    ///   - local player alone >= AloneDistance from every alive player:
    ///     gauge grows; on the company ship only at night with the door
    ///     open, faster inside the facility; during the day OUTDOORS it
    ///     falls (Outdoor* settings).
    ///   - at least one alive player closer: gauge falls fast, sounds stop.
    /// </summary>
    [BepInPlugin("local.paranoiamod", "Paranoia", "2.8.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake from the plugin's own Logger and kept static, so any class can log
        /// without holding the plugin instance. Awake's migration and start-up messages call it, so
        /// it has to be set before them.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound as General.Enabled, default true. Like every ConfigEntry field here, it stays null
        /// until Awake binds it. Reading Value earlier, for instance from another static
        /// initializer, throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// A Unity Input System Key bound as General.KillSwitchKey, default F8. Its description
        /// sets it apart from the Tools keys: it still works when test keys are off.
        /// </summary>
        internal static ConfigEntry<Key> KillSwitchKey;
        /// <summary>
        /// Distance in metres. By its description, the player counts as alone when no living player
        /// is within this radius. The terminal tension entries below name this same setting in
        /// their descriptions, so one edit shifts both.
        /// </summary>
        internal static ConfigEntry<float> AloneDistance;
        /// <summary>
        /// Gauge points gained per second while alone, before any location multiplier. The bind
        /// below works out how long a full gauge takes.
        /// </summary>
        internal static ConfigEntry<float> RisePerSecond;
        /// <summary>
        /// Multiplies RisePerSecond inside the facility only, per its description. Outdoors and on
        /// the ship it is not part of the rate.
        /// </summary>
        internal static ConfigEntry<float> FactoryMultiplier;
        /// <summary>
        /// Points per second the gauge loses on the ship or near others. OutdoorDayFall scales this
        /// rate down for safe daytime outdoors.
        /// </summary>
        internal static ConfigEntry<float> FallPerSecond;
        /// <summary>
        /// Seconds of quiet after an automatic event ends, counted on top of the time the event
        /// runs. Setting it to 0 removes the gap entirely.
        /// </summary>
        internal static ConfigEntry<float> EventGapSeconds;
        /// <summary>
        /// Picks the scheduling mode, per its description. True lets a global 0..100 timer decide
        /// when an event happens and the local gauge decide who gets it. False makes each event
        /// roll its own chance every second.
        /// </summary>
        internal static ConfigEntry<bool> DirectorUseGlobalTimer;
        /// <summary>
        /// Per its description, when this is true and the host also runs the add-on, the host
        /// drives the global timer and the player with the highest gauge receives the event. With
        /// false, or without the add-on on the host, everything stays local.
        /// </summary>
        internal static ConfigEntry<bool> DirectorNetwork;
        /// <summary>
        /// Seconds for the global timer to climb from 0 to 100 while inside. Its description says
        /// the timer holds still while an event runs and restarts from zero each day.
        /// </summary>
        internal static ConfigEntry<float> DirectorFillSeconds;
        /// <summary>
        /// Global-timer mark for the light event. With the defaults the order is LightMark 35, then
        /// MediumMark 65, then the heavy event at 100, which is what makes the three tiers arrive
        /// in sequence.
        /// </summary>
        internal static ConfigEntry<float> DirectorLightMark;
        /// <summary>
        /// Mark for the medium event. Its description says it plays doors or radio when those are
        /// enabled and falls back to a sound otherwise, so with both disabled it behaves like a
        /// second light mark.
        /// </summary>
        internal static ConfigEntry<float> DirectorMediumMark;
        /// <summary>
        /// Seconds a reached mark stays pending when its event cannot start, for example because
        /// the player is not alone. After that the mark is dropped rather than fired late.
        /// </summary>
        internal static ConfigEntry<float> DirectorMarkWaitSeconds;
        /// <summary>
        /// Fraction of the day, with 0 at day start and 1 at midnight. Outdoors before this point
        /// the gauge does not rise. The description ramps the rise from here up to OutdoorFullAt,
        /// so it assumes this is the smaller of the two.
        /// </summary>
        internal static ConfigEntry<float> OutdoorSafeUntil;
        /// <summary>
        /// From this fraction of the day onward the outdoor rise runs at full speed. With the
        /// defaults, the ramp spans 0.55 to 0.8 of the day.
        /// </summary>
        internal static ConfigEntry<float> OutdoorFullAt;
        /// <summary>
        /// Multiplies FallPerSecond for safe daytime outdoors. With 0, the gauge neither rises nor
        /// falls there.
        /// </summary>
        internal static ConfigEntry<float> OutdoorDayFall;
        /// <summary>
        /// Multiplier on the outdoor rise while the player is alone on the ship at evening or night
        /// with the door open. With 0, the gauge never rises on the ship.
        /// </summary>
        internal static ConfigEntry<float> ShipOpenDoorRise;
        /// <summary>
        /// Default false. The description says the gauge then reacts only to being alone and to
        /// location, not to real monsters or bodies.
        /// </summary>
        internal static ConfigEntry<bool> FearEnabled;
        internal static ConfigEntry<float> FearMonsterRange;
        /// <summary>
        /// Rise per second with a monster right next to the player and in plain view. The
        /// description says it shrinks with distance and is three times weaker out of sight, so at
        /// the default 3 an unseen monster at close range adds 1 point per second.
        /// </summary>
        internal static ConfigEntry<float> FearMonsterRise;
        /// <summary>
        /// Extra rise per second, added only while a monster is chasing this player in particular.
        /// </summary>
        internal static ConfigEntry<float> FearChaseRise;
        /// <summary>
        /// Seconds after a chase or close encounter during which AfterChaseRise keeps applying, and
        /// only while the player is alone.
        /// </summary>
        internal static ConfigEntry<float> FearAfterChaseSeconds;
        internal static ConfigEntry<float> FearAfterChaseRise;
        /// <summary>
        /// When true, per its description, automatic events do not start while a monster is chasing
        /// the player or watching them up close.
        /// </summary>
        internal static ConfigEntry<bool> FearBlocksEvents;
        /// <summary>
        /// One-off gauge jump on first sight of a dead crewmate's body, once per body per round.
        /// With the default 12, a gauge at 50 goes to 62; 0 turns the reaction off.
        /// </summary>
        internal static ConfigEntry<float> FearCorpseJump;
        /// <summary>
        /// Metres within which a body counts as seen, provided nothing blocks the line of sight.
        /// </summary>
        internal static ConfigEntry<float> FearCorpseRange;
        /// <summary>
        /// Rise per second while standing within 8 m of a body and looking at it. The 8 m limit
        /// appears only in the description text, not in any entry.
        /// </summary>
        internal static ConfigEntry<float> FearCorpseRise;
        /// <summary>
        /// Read through TestKeysActive rather than directly. Its description lists the keys it
        /// covers and says a single key can be turned off by setting it to None.
        /// </summary>
        internal static ConfigEntry<bool> TestKeysEnabled;
        /// <summary>
        /// Key for the hidden Ctrl+Shift+Alt combination that, per its description, toggles test
        /// keys in game until the game restarts. None disables the combination.
        /// </summary>
        internal static ConfigEntry<Key> DevComboKey;
        /// <summary>
        /// A plain static flag, not a config entry, so it is never written to the file and starts
        /// false on each launch. Nothing in this file sets it.
        /// </summary>
        internal static bool DevUnlocked;

        // Tools
        internal static ConfigEntry<Key> ShowMeterKey;
        /// <summary>
        /// Writes a list of every game audio clip. The description names
        /// BepInEx/config/ParanoiaMod_AudioClips.txt as the output file.
        /// </summary>
        internal static ConfigEntry<Key> DumpClipsKey;
        internal static ConfigEntry<Key> TestFootstepsKey;
        /// <summary>
        /// Plays a short beep, which the description offers as a quick check that the add-on's
        /// audio can be heard at all.
        /// </summary>
        internal static ConfigEntry<Key> TestBeepKey;

        // Audio
        internal static ConfigEntry<float> Volume;

        // RedLight
        internal static ConfigEntry<Key> TestRedLightKey;
        /// <summary>
        /// Master switch for the red-flashlight event. Its test key above is bound into the Tools
        /// section, as is every Test key in this class, so all of them sit together in the file.
        /// </summary>
        internal static ConfigEntry<bool> RedLightEnabled;
        /// <summary>
        /// False keeps a normal white beam, while the event, the avenger and the blood still run as
        /// usual, per its description.
        /// </summary>
        internal static ConfigEntry<bool> RedLightRedBeam;
        /// <summary>
        /// Strength of the red beam relative to the normal flashlight, 1..6. The description
        /// reasons that pure red looks about four times dimmer than white at equal power. So 1 is
        /// clearly darker, the default 2 is slightly dimmer, and 3 is about equal to white.
        /// </summary>
        internal static ConfigEntry<float> RedLightBeamBoost;
        /// <summary>
        /// False limits the event to the test key.
        /// </summary>
        internal static ConfigEntry<bool> RedLightAuto;
        /// <summary>
        /// Gauge value (0..100) below which the event cannot happen at all.
        /// </summary>
        internal static ConfigEntry<float> RedLightMinMeter;
        /// <summary>
        /// Seconds between events. Its description says the count also starts at game launch, so
        /// the first automatic event comes at least 300 s in by default.
        /// </summary>
        internal static ConfigEntry<float> RedLightCooldown;
        /// <summary>
        /// Per-second start chance once the day's event is planned and every condition holds. At
        /// 0.04 the mean wait is 1 / 0.04 = 25 s, and the chance it starts within a minute is 1 −
        /// 0.96^60 ≈ 0.91.
        /// </summary>
        internal static ConfigEntry<float> RedLightChance;
        /// <summary>
        /// Probability, rolled once at the start of each day, that an automatic red light is
        /// planned for that day. At 0.5 that averages one planned day in two. Per the description,
        /// a plan whose conditions never arise waits for a later day.
        /// </summary>
        internal static ConfigEntry<float> RedLightChancePerRound;
        /// <summary>
        /// Lower bound of a plain event's length in seconds. The avenger variant has its own bounds
        /// in the Avenger section.
        /// </summary>
        internal static ConfigEntry<float> RedLightMinDuration;
        internal static ConfigEntry<float> RedLightMaxDuration;
        /// <summary>
        /// Angle in degrees from the screen centre within which blood traces are revealed.
        /// </summary>
        internal static ConfigEntry<float> RedLightCone;
        /// <summary>
        /// Wall messages separated by '|'. The description says Latin and Cyrillic capitals and the
        /// marks ! ? . ' - are supported, digits are not, and other characters are skipped. Text
        /// past about 14 letters wraps onto a second line.
        /// </summary>
        internal static ConfigEntry<string> RedLightMessages;
        internal static ConfigEntry<bool> RedLightSounds;
        /// <summary>
        /// Applies on top of Audio.Volume, per its description. If the two multiply, the defaults
        /// give 0.7 × 0.8 = 0.56.
        /// </summary>
        internal static ConfigEntry<float> RedLightVolume;
        /// <summary>
        /// Amount and spread of blood, 0.2..3. A value of 2 doubles it and 0.5 halves it, affecting
        /// both the number of traces and how densely they cover the map.
        /// </summary>
        internal static ConfigEntry<float> RedLightDensity;
        /// <summary>
        /// When true, all facility lights go dark during the event on this client only, leaving the
        /// red flashlight as the only light.
        /// </summary>
        internal static ConfigEntry<bool> RedLightBlackout;
        /// <summary>
        /// True builds an invisible trace map across the facility once per round, on first entry.
        /// False places blood only around the player when the event begins.
        /// </summary>
        internal static ConfigEntry<bool> RedLightMap;
        /// <summary>
        /// Trace brightness inside the beam, 0.2..3. The description advises lowering it if the
        /// blood seems to glow and raising it if it looks black.
        /// </summary>
        internal static ConfigEntry<float> RedLightBrightness;

        // Terminal
        internal static ConfigEntry<Key> TestTerminalKey;
        /// <summary>
        /// Default false. Per its description it covers the whole terminal family: sounds from the
        /// terminal, the emergency message, the ship door lock and the ship lights.
        /// </summary>
        internal static ConfigEntry<bool> TerminalEnabled;
        internal static ConfigEntry<bool> TerminalAuto;
        /// <summary>
        /// Threshold on a separate tension meter, not the paranoia gauge. That meter grows only
        /// while the player is alone at the ship terminal.
        /// </summary>
        internal static ConfigEntry<float> TerminalMinTension;
        internal static ConfigEntry<float> TerminalRise;
        internal static ConfigEntry<float> TerminalCooldown;
        /// <summary>
        /// Base per-second chance, which the description says grows with tension.
        /// </summary>
        internal static ConfigEntry<float> TerminalChance;
        /// <summary>
        /// Share of events that are turn-around traps. The rest draw from OtherMessages, which
        /// carry no trap.
        /// </summary>
        internal static ConfigEntry<float> TerminalTurnChance;
        internal static ConfigEntry<float> TerminalVolume;
        /// <summary>
        /// A separate feature from the main terminal event: sounds from the terminal's direction
        /// while the player is alone on the ship but not using it. It has its own tension, cooldown
        /// and chance entries below.
        /// </summary>
        internal static ConfigEntry<bool> TerminalAmbientEnabled;
        internal static ConfigEntry<float> TerminalAmbientMinTension;
        internal static ConfigEntry<float> TerminalAmbientRise;
        internal static ConfigEntry<float> TerminalAmbientCooldown;
        internal static ConfigEntry<float> TerminalAmbientChance;
        /// <summary>
        /// Share of the terminal's ambient events that are emergency alerts. At the default 0.7,
        /// the other 30% are key clicks and knocks.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertShare;
        /// <summary>
        /// Seconds the WARNING text waits for the player to open the terminal. The siren repeats
        /// during that time.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertSeconds;
        /// <summary>
        /// Chance (0..1) that the ship lights go out, on this client only, when the player opens
        /// the terminal while WARNING is showing.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertLights;
        /// <summary>
        /// Delay after leaving the terminal before the lights return. The description says the real
        /// delay is 0.75 to 1.35 times this value, so the default 8 gives 6 to 10.8 s; 0 means at
        /// once.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertLightsDelay;
        internal static ConfigEntry<bool> TerminalAlertMessage;
        /// <summary>
        /// Locks the ship doors on this client only during an alert. Per its description they
        /// reopen a few seconds after the lights return or once the signal fades.
        /// </summary>
        internal static ConfigEntry<bool> TerminalAlertLockDoors;
        /// <summary>
        /// Text is English because the description says the game's terminal font has no Cyrillic;
        /// entries are '|'-separated.
        /// </summary>
        internal static ConfigEntry<string> TerminalTurnMessages;
        internal static ConfigEntry<string> TerminalOtherMessages;

        // Doors
        internal static ConfigEntry<Key> TestDoorKey;
        /// <summary>
        /// Per its description, up to AtOnce doors or doorways behind the player become walls, each
        /// side textured to match its neighbouring wall.
        /// </summary>
        internal static ConfigEntry<bool> DoorsEnabled;
        internal static ConfigEntry<bool> DoorsAuto;
        /// <summary>
        /// Seconds after game start before any door may vanish.
        /// </summary>
        internal static ConfigEntry<float> DoorsStartDelay;
        internal static ConfigEntry<float> DoorsMinParanoia;
        internal static ConfigEntry<float> DoorsCooldown;
        /// <summary>
        /// Base per-second chance, rising with the gauge. It applies only while a door the player
        /// just passed is behind them.
        /// </summary>
        internal static ConfigEntry<float> DoorsChance;
        /// <summary>
        /// With MaxSeconds this gives a 5..10 s vanish by default. The description says the return
        /// is delayed while the player looks at or stands in the doorway.
        /// </summary>
        internal static ConfigEntry<float> DoorsMinSeconds;
        internal static ConfigEntry<float> DoorsMaxSeconds;
        /// <summary>
        /// How many doors or doorways vanish at once, 1..4.
        /// </summary>
        internal static ConfigEntry<int> DoorsAtOnce;
        /// <summary>
        /// Per its description this matters only when FillWall is false. With the default FillWall
        /// true it changes nothing.
        /// </summary>
        internal static ConfigEntry<bool> DoorsNoCollision;
        /// <summary>
        /// Fills the opening with a solid, collidable slab. If the opening cannot be worked out, an
        /// empty doorway is left instead.
        /// </summary>
        internal static ConfigEntry<bool> DoorsFillWall;
        /// <summary>
        /// Also walls up doorways that have only a frame. These are noticed as the player walks
        /// through them.
        /// </summary>
        internal static ConfigEntry<bool> DoorsFrames;

        // Avenger
        internal static ConfigEntry<bool> AvengerEnabled;
        /// <summary>
        /// Share of automatic red-light events that include the avenger. With Chance 1 and the
        /// current ChancePerRound default of 0.5, a hunt is planned on about one day in two. The
        /// test key without Shift never brings it.
        /// </summary>
        internal static ConfigEntry<float> AvengerChance;
        /// <summary>
        /// Shortest hunt in seconds. Its description sets a floor of 20.
        /// </summary>
        internal static ConfigEntry<float> AvengerMinSeconds;
        internal static ConfigEntry<float> AvengerMaxSeconds;
        /// <summary>
        /// With SpawnMaxDistance this keeps the spawn 14..22 m from the player by default.
        /// </summary>
        internal static ConfigEntry<float> AvengerSpawnMin;
        internal static ConfigEntry<float> AvengerSpawnMax;
        /// <summary>
        /// True spawns out of sight around a corner, where the path is longer than a straight line.
        /// False spawns in view where the player is looking. If no corner spot fits, the best
        /// available one is used.
        /// </summary>
        internal static ConfigEntry<bool> AvengerSpawnHidden;
        /// <summary>
        /// When the avenger catches up, it lunges and strikes, then returns and hunts again until
        /// its strikes are spent. False keeps only the flash, per its description.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrike;
        /// <summary>
        /// Health removed per strike, 0..100. The bind below works through the totals.
        /// </summary>
        internal static ConfigEntry<int> AvengerStrikeDamage;
        internal static ConfigEntry<bool> AvengerStrikeFollows;
        /// <summary>
        /// Upper limit on strikes per hunt, 1..6. A strike lands only when the avenger has caught
        /// the player, and another hunt follows a strike only if at least 12 s of the event remain.
        /// </summary>
        internal static ConfigEntry<int> AvengerStrikeCount;
        /// <summary>
        /// When true, the strike count follows the event's random length: short gives 1, medium 2,
        /// longest 3, capped at StrikeCount. False always uses StrikeCount.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrikeByDuration;
        /// <summary>
        /// False leaves at least 1 health after any strike.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrikeLethal;
        /// <summary>
        /// Speed while watched. Per its description it applies only when FreezeInLight is false.
        /// </summary>
        internal static ConfigEntry<float> AvengerWatchedSpeed;
        /// <summary>
        /// Base speed while the avenger is out of the beam and the player stands still. The
        /// description adds 30% during a flashlight glitch, so 3.1 × 1.3 ≈ 4.0 m/s, and caps any
        /// speed-up at ChaseMaxSpeed.
        /// </summary>
        internal static ConfigEntry<float> AvengerHiddenSpeed;
        /// <summary>
        /// Amount by which the avenger outpaces a walking player, in m/s.
        /// </summary>
        internal static ConfigEntry<float> AvengerChaseMargin;
        /// <summary>
        /// The description asks for this to sit above walking speed (about 4.5) and below running
        /// (about 8–10), so that sprinting escapes. The default 5.8 fits that window.
        /// </summary>
        internal static ConfigEntry<float> AvengerChaseMaxSpeed;
        /// <summary>
        /// Distance at which the avenger counts as having caught the player. The flashlight goes
        /// out and the climax begins.
        /// </summary>
        internal static ConfigEntry<float> AvengerCatchDistance;
        /// <summary>
        /// Figure size, 0.6..1.6. At 1 it stands about 2.6 m tall, so 1.6 gives roughly 4.2 m.
        /// </summary>
        internal static ConfigEntry<float> AvengerScale;
        internal static ConfigEntry<bool> AvengerSmoke;
        internal static ConfigEntry<bool> AvengerCrawl;
        internal static ConfigEntry<bool> AvengerLightEater;
        internal static ConfigEntry<float> AvengerVolume;
        /// <summary>
        /// True stops the avenger while the red beam falls on it. False makes it creep while
        /// watched, at WatchedSpeed.
        /// </summary>
        internal static ConfigEntry<bool> AvengerFreezeInLight;
        internal static ConfigEntry<bool> AvengerFlicker;
        /// <summary>
        /// Gaps between flashlight glitches run from 3 to 7 s by default. The description halves
        /// them when the avenger is near, giving 1.5 to 3.5 s.
        /// </summary>
        internal static ConfigEntry<float> AvengerFlickerMin;
        internal static ConfigEntry<float> AvengerFlickerMax;
        /// <summary>
        /// Full darkness per glitch lasts 0.8 to 1.4 s by default, after 0.5 to 0.8 s of blinking.
        /// The avenger advances during it, so longer darkness brings it closer.
        /// </summary>
        internal static ConfigEntry<float> AvengerFlickerDarkMin;
        internal static ConfigEntry<float> AvengerFlickerDarkMax;
        /// <summary>
        /// Chance per glitch that the avenger jumps elsewhere. The description keeps at least 9 s
        /// between jumps.
        /// </summary>
        internal static ConfigEntry<float> AvengerTeleportChance;
        /// <summary>
        /// The description sets a floor of CatchDistance + 1.5. With the defaults that is 3.2 + 1.5
        /// = 4.7 m, which the default 6 clears.
        /// </summary>
        internal static ConfigEntry<float> AvengerTeleportMin;
        internal static ConfigEntry<float> AvengerTeleportMax;
        internal static ConfigEntry<float> AvengerMusicVolume;
        internal static ConfigEntry<bool> AvengerVoiceEnabled;
        internal static ConfigEntry<float> AvengerVoiceVolume;
        /// <summary>
        /// Has an effect only in a build that embeds Audio/avenger_voice.wav. Elsewhere, per its
        /// description, it changes nothing.
        /// </summary>
        internal static ConfigEntry<bool> AvengerUseRecording;
        /// <summary>
        /// Shortest pause between cries while the avenger approaches. With VoiceMaxSeconds the
        /// default range is 9 to 16 s.
        /// </summary>
        internal static ConfigEntry<float> AvengerVoiceMin;
        internal static ConfigEntry<float> AvengerVoiceMax;
        internal static ConfigEntry<bool> AvengerCameraShake;
        internal static ConfigEntry<bool> AvengerVignette;
        internal static ConfigEntry<bool> AvengerJumpScare;
        internal static ConfigEntry<bool> AvengerDecoys;
        /// <summary>
        /// Share of teleports that land close, 4 to 7 m in front of or behind the player, instead
        /// of far away around a corner.
        /// </summary>
        internal static ConfigEntry<float> AvengerCloseTeleportChance;
        /// <summary>
        /// Chance a glitch becomes a long blackout of 2.6 to 4.2 s instead of 0.8 to 1.4 s. The
        /// avenger charges the player during it.
        /// </summary>
        internal static ConfigEntry<float> AvengerLongDarkChance;
        /// <summary>
        /// False uses the newer model; true uses the older black horned figure. NeckSnap,
        /// HangingChains, ChainSounds and ModelBrightness concern the newer model only.
        /// </summary>
        internal static ConfigEntry<bool> AvengerClassicModel;
        /// <summary>
        /// Brightness of the newer model, 0.2..3. It is lit by the player's flashlight, so in
        /// darkness only the eyes show.
        /// </summary>
        internal static ConfigEntry<float> AvengerModelBrightness;
        internal static ConfigEntry<bool> AvengerHangingChains;
        internal static ConfigEntry<bool> AvengerChainSounds;
        /// <summary>
        /// Per its description, when PackSounds is true this affects only the fallback voice.
        /// </summary>
        internal static ConfigEntry<bool> AvengerRaspyVoice;
        internal static ConfigEntry<bool> AvengerPackSounds;
        /// <summary>
        /// Style selector: 3 is beast, 2 is nightmare, 1 is a slow, raspy taped voice, and 0 picks
        /// at random per hunt. If a build holds only one style, that one plays.
        /// </summary>
        internal static ConfigEntry<int> AvengerVoiceStyle;
        internal static ConfigEntry<bool> AvengerNeckSnap;
        /// <summary>
        /// Final sideways head angle in degrees, 0..120, used when NeckSnap is on.
        /// </summary>
        internal static ConfigEntry<float> AvengerNeckTilt;
        internal static ConfigEntry<bool> AvengerFootsteps;
        internal static ConfigEntry<float> AvengerFootstepVolume;
        /// <summary>
        /// Roars far off in the corridors during a hunt: at the start and every 20 to 35 s after,
        /// per its description.
        /// </summary>
        internal static ConfigEntry<bool> AvengerDistantRoars;
        internal static ConfigEntry<float> AvengerDistantRoarVolume;

        // Radio
        internal static ConfigEntry<Key> TestRadioKey;
        /// <summary>
        /// Default false. The description says the broadcast plays on this client only, sends
        /// nothing over the network and leaves the game's voice chat alone.
        /// </summary>
        internal static ConfigEntry<bool> RadioEnabled;
        internal static ConfigEntry<bool> RadioAuto;
        internal static ConfigEntry<float> RadioStartDelay;
        /// <summary>
        /// Lowest gauge for a broadcast. The description says some scenarios need a higher value.
        /// </summary>
        internal static ConfigEntry<float> RadioMinParanoia;
        /// <summary>
        /// Minimum gap between broadcasts; the default 420 s is 7 minutes.
        /// </summary>
        internal static ConfigEntry<float> RadioCooldown;
        internal static ConfigEntry<float> RadioChance;
        internal static ConfigEntry<float> RadioVolume;
        /// <summary>
        /// Subtitles are signed with a random living teammate's name, or ??? per its description.
        /// </summary>
        internal static ConfigEntry<bool> RadioSubtitles;
        /// <summary>
        /// Applies to automatic broadcasts only. The test key plays whether or not a walkie is
        /// held.
        /// </summary>
        internal static ConfigEntry<bool> RadioRequireWalkie;
        /// <summary>
        /// '|'-separated scenario names to skip. The description lists HelpMe, WhereAreYou,
        /// DontGoThere, Whisper and Static.
        /// </summary>
        internal static ConfigEntry<string> RadioDisabled;

        // Director tests, audition and ban list
        internal static ConfigEntry<Key> TestEventKey;
        /// <summary>
        /// Cycles through the world events one per press. On the host, global events go to every
        /// player running the add-on, with the host as victim; on a client they play locally.
        /// </summary>
        internal static ConfigEntry<Key> TestWorldEventKey;
        /// <summary>
        /// A second radius, separate from AloneDistance. With the defaults, a crewmate at 20 m
        /// breaks neither rule of "alone" for the gauge…
        /// </summary>
        internal static ConfigEntry<float> DirectorIsolationDistance;
        /// <summary>
        /// Chance that a light or medium mark fires a global event rather than a local one. It
        /// applies only with two or more add-on players in the round; heavy marks stay local. At
        /// 0.45 the split is 45% global and 55% local.
        /// </summary>
        internal static ConfigEntry<float> DirectorGlobalChance;
        /// <summary>
        /// Bound under the key Director.BlinkSeconds, not under its field name.
        /// </summary>
        internal static ConfigEntry<float> WorldBlinkSeconds;
        internal static ConfigEntry<Key> AuditionKey;
        /// <summary>
        /// Adds the clip last played with AuditionKey to Sounds.BannedClips. It has nothing to act
        /// on until a clip has been auditioned.
        /// </summary>
        internal static ConfigEntry<Key> BanClipKey;

        // Sounds
        internal static ConfigEntry<bool> SoundsEnabled;
        /// <summary>
        /// False leaves phantom sounds to the test keys.
        /// </summary>
        internal static ConfigEntry<bool> SoundsAuto;
        internal static ConfigEntry<float> SoundsStartDelay;
        /// <summary>
        /// Minimum gap between any two phantom sounds, whichever event plays them.
        /// </summary>
        internal static ConfigEntry<float> SoundsGlobalCooldown;
        internal static ConfigEntry<float> SoundsVolume;
        /// <summary>
        /// The per-second chance runs from this value at low gauge to ChanceMax at full gauge. That
        /// gives mean waits of 1 / 0.02 = 50 s and 1 / 0.10 = 10 s.
        /// </summary>
        internal static ConfigEntry<float> SoundsChanceMin;
        internal static ConfigEntry<float> SoundsChanceMax;
        /// <summary>
        /// '|'-separated event names. The description maps the older names DistantGrowl and
        /// DistantScream to their newer counterparts.
        /// </summary>
        internal static ConfigEntry<string> SoundsDisabledEvents;
        /// <summary>
        /// Filled by BanClipKey and editable by hand. The description says keys take the form
        /// "Source/Name" and a bare clip name also matches.
        /// </summary>
        internal static ConfigEntry<string> SoundsBannedClips;
        /// <summary>
        /// Outdoor and ship night sounds need the time-of-day danger to be at least this value. At
        /// 0 they always play; at 1 only in deep night.
        /// </summary>
        internal static ConfigEntry<float> SoundsNightDanger;
        /// <summary>
        /// Multiplier on the chance of outdoor monster sounds while on the ship. At full gauge,
        /// 0.10 × 0.5 gives 0.05 per second.
        /// </summary>
        internal static ConfigEntry<float> SoundsShipChance;
        internal static ConfigEntry<bool> SoundsAmbient;
        /// <summary>
        /// Ambient pauses run from 22 to 55 s by default, and the description says they shorten as
        /// the gauge rises.
        /// </summary>
        internal static ConfigEntry<float> SoundsAmbientMin;
        internal static ConfigEntry<float> SoundsAmbientMax;
        internal static ConfigEntry<float> SoundsAmbientVolume;

        // Sound pool
        internal static ConfigEntry<float> PoolGameWeight;
        /// <summary>
        /// Relative weights of the three pools. With all three present and picked in proportion, 3
        /// : 1.5 : 3 gives 40%, 20% and 40%. A weight of 0 removes its pool.
        /// </summary>
        internal static ConfigEntry<float> PoolSynthWeight;
        internal static ConfigEntry<float> PoolUserWeight;
        /// <summary>
        /// Lets wav files from BepInEx/config/ParanoiaMod/sounds/ join the pool. The description
        /// says the folders and a README are created automatically.
        /// </summary>
        internal static ConfigEntry<bool> PoolUserEnabled;

        // Debug
        internal static ConfigEntry<bool> LogMeter;
        /// <summary>
        /// Seconds between gauge log lines, used when LogMeter is true.
        /// </summary>
        internal static ConfigEntry<float> LogInterval;

        /// <summary>
        /// Evaluated on every read, so a change to DevUnlocked applies at once. Either flag alone
        /// is enough to turn test keys on.
        /// </summary>
        internal static bool TestKeysActive => TestKeysEnabled.Value || DevUnlocked;

        /// <summary>
        /// Revision stamped into Meta.ConfigRevision after migration. Raising it reruns the
        /// unconditional resets for every older file; new per-revision blocks compare against the
        /// stored value.
        /// </summary>
        const int ConfigRevisionNow = 16;

        /// <summary>
        /// Goes through the untyped BoxedValue so one helper serves bool, float, int, string and
        /// Key entries alike. A null entry is skipped rather than throwing.
        /// </summary>
        static void ResetToDefault(ConfigEntryBase entry)
        {
            if (entry != null) entry.BoxedValue = entry.DefaultValue;
        }

        /// <summary>
        /// Unity calls this once when the plugin component loads. The order matters: logger first,
        /// then every Bind, then the migration that needs bound entries, then creation of the
        /// director.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // Each Bind(section, key, default, description) returns the stored value when the file
            // already holds that section and key; otherwise it uses the default and adds the
            // entry. The key strings, not the field names, identify a setting, so renaming a key
            // abandons users' stored values.
            Enabled = Config.Bind("General", "Enabled", true,
                "Головний вимикач мода.");
            KillSwitchKey = Config.Bind("General", "KillSwitchKey", Key.F8,
                "Гаряча клавіша: тимчасово вимкнути/увімкнути ефекти (на випадок, " +
                "якщо стало занадто жорстко).");

            AloneDistance = Config.Bind("Paranoia", "AloneDistance", 35f,
                "Якщо жоден живий гравець не ближче цієї відстані (метри) - " +
                "вважаємо, що ти сам.");
            // From empty to full takes 100 / 0.35 ≈ 286 s, about 4.8 minutes outdoors at night,
            // which matches the description's roughly five minutes.
            RisePerSecond = Config.Bind("Paranoia", "RisePerSecond", 0.35f,
                "Наскільки росте шкала (0..100) за секунду, поки ти сам. " +
                "0.35 = приблизно 5 хвилин до максимуму надворі вночі " +
                "(до 0.13.0 було 0.8). Всередині комплексу множиться на FactoryMultiplier.");
            // Inside the facility the rise is 0.35 × 1.6 = 0.56 points per second, so 100 / 0.56 ≈
            // 179 s, about three minutes to fill.
            FactoryMultiplier = Config.Bind("Paranoia", "FactoryMultiplier", 1.6f,
                "Множник росту шкали всередині комплексу: 0.35 x 1.6 = ~0.56 " +
                "за секунду, приблизно 3 хвилини до максимуму " +
                "(до 0.13.0 було 0.8 x 1.5 = 1.2, тобто ~1.5 хвилини).");
            // The description equates 0.55 with roughly 16–17 in-game hours. It has no effect
            // inside the facility.
            OutdoorSafeUntil = Config.Bind("Paranoia", "OutdoorSafeUntil", 0.55f,
                "Частка доби (0 = початок дня, 1 = опівніч), до якої надворі " +
                "безпечно: шкала не росте, а повільно спадає. 0.55 приблизно " +
                "відповідає 16-17 годині ігрового часу. Всередині комплексу не діє.");
            OutdoorFullAt = Config.Bind("Paranoia", "OutdoorFullAt", 0.8f,
                "Частка доби, з якої надворі шкала росте на повну швидкість " +
                "(вечір і ніч). Між OutdoorSafeUntil і цим значенням ріст плавно " +
                "збільшується. 0.8 приблизно відповідає 20-21 годині.");
            // By day outdoors the gauge falls at 4 × 0.5 = 2 points per second, so a full gauge
            // drains in 50 s instead of 25 s.
            OutdoorDayFall = Config.Bind("Paranoia", "OutdoorDayFall", 0.5f,
                "Удень надворі (коли безпечно) шкала спадає зі швидкістю " +
                "FallPerSecond x це число. 0 = удень надворі шкала просто не " +
                "росте й не спадає.");
            ShipOpenDoorRise = Config.Bind("Paranoia", "ShipOpenDoorRise", 1f,
                "На кораблі ввечері й уночі, коли ти сам і двері корабля ВІДЧИНЕНІ, " +
                "шкала росте як надворі (RisePerSecond x небезпека доби) x це число. " +
                "Зачинив двері, і шкала спадає. Удень на кораблі завжди безпечно. " +
                "0 = на кораблі шкала ніколи не росте.");
            // At 4 points per second, a full gauge of 100 empties in 25 s.
            FallPerSecond = Config.Bind("Paranoia", "FallPerSecond", 4f,
                "Наскільки падає шкала за секунду, коли ти на кораблі або " +
                "поруч з іншими.");
            EventGapSeconds = Config.Bind("Paranoia", "EventGapSeconds", 20f,
                "Мінімальна пауза (секунди) між автоматичними подіями: поки щось " +
                "триває і ще стільки секунд після цього нові автоматичні події не " +
                "стартують (захист від серії подій підряд). 0 = без паузи.");

            DirectorUseGlobalTimer = Config.Bind("Director", "UseGlobalTimer", true,
                "Режисер (з 2.1.0): глобальна шкала-таймер 0..100 вирішує, КОЛИ буде " +
                "подія, а локальна шкала параної, ПО КОМУ (поки без мережі: завжди по " +
                "тобі). Шкала росте, поки ти в комплексі (надворі лише ввечері/вночі), " +
                "на кораблі стоїть, з новим днем з нуля. На відмітках LightMark і " +
                "MediumMark легка/середня подія, на 100 важка (червоний ліхтарик, якщо " +
                "він запланований на день). false = стара логіка: кожна подія сама кидає " +
                "кубик щосекунди.");
            DirectorNetwork = Config.Bind("Director", "Network", true,
                "Мережевий режисер (з 2.2.0): якщо в хоста теж стоїть Paranoia, глобальну " +
                "шкалу веде хост (росте, поки хоч хтось із модом у комплексі), а подію " +
                "отримує гравець з найвищою шкалою параної. Без мода в хоста все працює " +
                "локально, як 2.1.0. false = завжди локально.");
            // At 100 / 450 ≈ 0.22 points per second, a steady climb reaches LightMark 35 at 157.5
            // s, MediumMark 65 at 292.5 s and 100 at 450 s. Those are the roughly 2.5, 5 and 7.5
            // minutes the description gives. Every migration resets it.
            DirectorFillSeconds = Config.Bind("Director", "FillSeconds", 450f,
                "За скільки секунд у комплексі глобальна шкала доходить від 0 до 100 " +
                "(тобто як часто важка подія). 450 (2.8.0) = легка через ~2.5 хв у " +
                "комплексі, середня через ~5, важка через ~7.5 (раз за день, якщо довго " +
                "всередині). Поки йде подія, шкала стоїть.");
            DirectorLightMark = Config.Bind("Director", "LightMark", 35f,
                "Відмітка глобальної шкали для легкої події (фантомний звук).");
            DirectorMediumMark = Config.Bind("Director", "MediumMark", 65f,
                "Відмітка глобальної шкали для середньої події (двері/радіо, якщо " +
                "ввімкнені, інакше звук).");
            // Reset to this default on every migration, along with FillSeconds.
            DirectorMarkWaitSeconds = Config.Bind("Director", "MarkWaitSeconds", 90f,
                "Скільки секунд відмітка чекає, якщо подія зараз не може статися " +
                "(ти не сам, ліхтарик вимкнений тощо). Потім пропадає.");
            DirectorIsolationDistance = Config.Bind("Director", "IsolationDistance", 15f,
                "2.4.0: ближче за скільки метрів має бути інший живий гравець, щоб жертва " +
                "вважалась \"у команді\". Далі = \"сама\": їй дістаються локальні події для " +
                "самотніх (стукіт у двері, червоний ліхтарик тощо), у команді лише ті, що " +
                "бачить тільки вона (фальшивий HUD).");
            DirectorGlobalChance = Config.Bind("Director", "GlobalChance", 0.45f,
                "2.4.0: шанс (0..1), що легка чи середня відмітка дасть глобальну подію " +
                "(для всіх гравців з модом), а не локальну. Лише коли в раунді 2+ гравці з " +
                "модом; важка відмітка завжди локальна.");
            WorldBlinkSeconds = Config.Bind("Director", "BlinkSeconds", 4f,
                "2.4.0: на скільки секунд гасне світло комплексу в глобальній події " +
                "\"кліпання\".");

            FearEnabled = Config.Bind("Fear", "Enabled", false,
                "Страх від справжніх монстрів і трупів (з 0.13.0). З 0.14.1 ВИМКНЕНО " +
                "за замовчуванням, поки не перевірено в грі. false = шкала реагує лише " +
                "на те, що ти сам і де ти.");
            FearMonsterRange = Config.Bind("Fear", "MonsterRange", 22f,
                "На якій відстані (метри) монстр поруч підіймає шкалу. Нешкідливі " +
                "(Docile Locust Bees, Manticoil) і монстри в іншому середовищі (він " +
                "надворі, а ти в комплексі) не враховуються.");
            FearMonsterRise = Config.Bind("Fear", "MonsterRise", 3f,
                "Наскільки росте шкала за секунду, коли монстр зовсім поруч і добре " +
                "видно (спадає з відстанню; поза видимістю втричі слабше).");
            FearChaseRise = Config.Bind("Fear", "ChaseRise", 5f,
                "Додатковий ріст шкали за секунду, поки монстр переслідує саме тебе.");
            FearAfterChaseSeconds = Config.Bind("Fear", "AfterChaseSeconds", 60f,
                "Скільки секунд після погоні (або близької зустрічі) шкала ще росте: " +
                "відчуття, що він десь поруч. Діє, лише коли ти сам.");
            FearAfterChaseRise = Config.Bind("Fear", "AfterChaseRise", 0.6f,
                "Наскільки росте шкала за секунду в цей післяпогонний час.");
            FearBlocksEvents = Config.Bind("Fear", "BlocksEvents", true,
                "true = поки монстр переслідує тебе або дивиться на тебе зблизька, " +
                "автоматичні події мода не стартують: під час справжньої небезпеки " +
                "мають лунати лише справжні звуки.");
            FearCorpseJump = Config.Bind("Fear", "CorpseJump", 12f,
                "На скільки стрибає шкала, коли ти вперше бачиш тіло загиблого " +
                "товариша (один раз на тіло за раунд). 0 = не реагує.");
            FearCorpseRange = Config.Bind("Fear", "CorpseRange", 18f,
                "З якої відстані (метри) тіло вважається побаченим (воно має " +
                "бути в полі зору без перешкод).");
            FearCorpseRise = Config.Bind("Fear", "CorpseRise", 1f,
                "Наскільки росте шкала за секунду, поки ти стоїш ближче 8 м і " +
                "дивишся на тіло.");

            // The migration resets this to false only for files whose stored revision is below 9.
            TestKeysEnabled = Config.Bind("Tools", "TestKeysEnabled", false,
                "Чи працюють тестові клавіші (F2-F7, F9-F12, Insert, Home). false = " +
                "усі вони вимкнені (для звичайної гри, так за замовчуванням); true = " +
                "для тестів; клавіша аварійного вимикача (General.KillSwitchKey) " +
                "працює завжди. Будь-яку клавішу можна вимкнути окремо, " +
                "виставивши None.");
            DevComboKey = Config.Bind("Tools", "DevComboKey", Key.F10,
                "Прихована комбінація: Ctrl+Shift+Alt+ця клавіша вмикає й вимикає " +
                "тестові клавіші просто в грі, без правки конфігу (діє до перезапуску " +
                "гри). None = комбінацію вимкнено.");

            ShowMeterKey = Config.Bind("Tools", "ShowMeterKey", Key.F10,
                "Показати поточне значення шкали параної підказкою на екрані (для тестів).");
            DumpClipsKey = Config.Bind("Tools", "DumpAudioClipsKey", Key.F9,
                "Записати список усіх аудіо-кліпів гри у BepInEx/config/ParanoiaMod_AudioClips.txt.");
            TestFootstepsKey = Config.Bind("Tools", "TestFootstepsKey", Key.F6,
                "Тест: кроки за спиною, що наближаються і замовкають, коли обернешся.");
            TestBeepKey = Config.Bind("Tools", "TestBeepKey", Key.F7,
                "Тест: короткий звуковий сигнал (перевірка, що звук мода взагалі чути).");

            Volume = Config.Bind("Audio", "Volume", 0.7f,
                "Гучність звуків мода (0..1).");

            // RedLight
            TestRedLightKey = Config.Bind("Tools", "TestRedLightKey", Key.F5,
                "Тест: запустити/зупинити подію \"червоний ліхтарик\" " +
                "(потрібен увімкнений ліхтарик: червоне світло = твій ліхтарик). З Shift - з Кривавим месником.");
            RedLightEnabled = Config.Bind("RedLight", "Enabled", true,
                "Увімкнути подію \"червоний ліхтарик\".");
            RedLightRedBeam = Config.Bind("RedLight", "RedBeam", true,
                "true = під час події твій ліхтарик світить червоним. false = звичайний " +
                "білий ліхтарик (для тесту: краще видно месника, анімації й справжній колір " +
                "крові); подія, месник і кров працюють як завжди.");
            // The migration resets it to 2 for files whose stored revision is below 15.
            RedLightBeamBoost = Config.Bind("RedLight", "BeamBoost", 2f,
                "Наскільки червоний промінь сильніший за справжній ліхтарик (1..6). Чистий " +
                "червоний око бачить ~в 4 рази тьмянішим за біле світло тієї ж сили, тому 1 = " +
                "помітно темніше за білий ліхтарик (так було до 2.2.1), 2 = трохи тьмяніше за " +
                "білий (за замовчуванням з 2.3.2), 3 = приблизно як білий.");
            RedLightAuto = Config.Bind("RedLight", "AutoTrigger", true,
                "Чи запускається подія сама (за шкалою параної). Якщо false - лише вручну " +
                "клавішею тесту.");
            RedLightMinMeter = Config.Bind("RedLight", "MinParanoia", 60f,
                "Мінімальне значення шкали параної (0..100), з якого подія взагалі можлива.");
            RedLightCooldown = Config.Bind("RedLight", "CooldownSeconds", 300f,
                "Мінімум секунд між подіями (і після запуску гри до першої).");
            // Every migration resets it to 0.5, whatever the stored revision.
            RedLightChancePerRound = Config.Bind("RedLight", "ChancePerRound", 0.5f,
                "Шанс, що в цей день (раунд) буде автоматичний червоний ліхтарик (0..1). Кидок " +
                "раз на початку дня. 0.5 = у середньому раз на 2 дні; 0 = ніколи сам. Подія " +
                "стартує, коли виконані умови нижче (шкала, сам, у комплексі, ліхтарик увімкнений); " +
                "якщо за день умов не було, вона чекає наступного разу.");
            RedLightChance = Config.Bind("RedLight", "ChancePerSecond", 0.04f,
                "Коли подію на сьогодні заплановано і всі умови виконані: шанс запуску щосекунди (0.04 = 4%).");
            RedLightMinDuration = Config.Bind("RedLight", "MinDurationSeconds", 12f,
                "Мінімальна тривалість події, секунд.");
            RedLightMaxDuration = Config.Bind("RedLight", "MaxDurationSeconds", 20f,
                "Максимальна тривалість події, секунд.");
            RedLightCone = Config.Bind("RedLight", "RevealConeDegrees", 40f,
                "Кут конуса (градуси від центру екрана), в якому проявляються сліди.");
            // Default messages are English only. Files below revision 12 get them back on
            // migration, along with the terminal message lists.
            RedLightMessages = Config.Bind("RedLight", "Messages",
                "TURN AROUND|RUN|HE SEES YOU|YOU ARE NOT ALONE|BEHIND YOU|LEAVE|" +
                "DONT LOOK BACK|HE IS HERE",
                "Написи кров'ю на стінах через |. За замовчуванням лише англійська. " +
                "Підтримуються великі літери латиниці та кирилиці, цифри ні, з " +
                "розділових: ! ? . ' -. Інші символи пропускаються. Один напис = " +
                "один рядок до ~14 літер, довші переносяться на два рядки.");
            RedLightSounds = Config.Bind("RedLight", "Sounds", true,
                "Звуковий супровід події: гул, серцебиття, тріск ліхтарика, дихання " +
                "за спиною, далекий грюк у кінці.");
            RedLightVolume = Config.Bind("RedLight", "SoundVolume", 0.8f,
                "Гучність звуків цієї події (0..1), додатково до загальної Audio.Volume.");
            RedLightDensity = Config.Bind("RedLight", "BloodDensity", 1f,
                "Скільки крові в комплексі: 1 = звичайно, 2 = вдвічі більше, " +
                "0.5 = вдвічі менше (0.2..3). Впливає на кількість слідів і на те, " +
                "наскільки густо вони розкидані по карті.");
            RedLightMap = Config.Bind("RedLight", "BloodMap", true,
                "Генерувати невидиму карту слідів по всьому комплексу (раз за раунд, коли " +
                "заходиш усередину). Під час події промінь проявляє те, що вже лежить на карті. " +
                "Якщо false, кров з'являється лише навколо тебе на початку події.");
            RedLightBrightness = Config.Bind("RedLight", "Brightness", 1f,
                "Яскравість слідів у промені (0.2..3). 1 = темно-червона кров, яка в центрі " +
                "променя читається як кров, а не чорна пляма; менше = темніше, більше = " +
                "яскравіше. Якщо здається, що кров світиться, зменш; якщо чорна, збільш.");
            RedLightBlackout = Config.Bind("RedLight", "Blackout", true,
                "Під час події гасити все світло комплексу (лише в тебе на клієнті): " +
                "лишається тільки червоний ліхтарик.");

            // Terminal
            TestTerminalKey = Config.Bind("Tools", "TestTerminalKey", Key.F11,
                "Тест: запустити/зупинити подію \"одержимий термінал\" " +
                "(спершу відкрий термінал на кораблі).");
            // Reset to false for files below revision 12. Radio and Fear get the same treatment.
            TerminalEnabled = Config.Bind("Terminal", "Enabled", false,
                "Увімкнути подію \"одержимий термінал\" (разом із звуками від термінала, " +
                "екстреним повідомленням, замиканням дверей корабля й світлом). З 0.14.1 " +
                "ВИМКНЕНО за замовчуванням, поки не перевірено в грі.");
            TerminalAuto = Config.Bind("Terminal", "AutoTrigger", true,
                "Чи запускається подія сама. Якщо false - лише вручну клавішею тесту.");
            TerminalMinTension = Config.Bind("Terminal", "MinTension", 30f,
                "Мінімальна \"напруга чергування\" (0..100), з якої подія можлива. " +
                "Напруга росте, поки ти сам за терміналом на кораблі.");
            // At the default 1 per second, tension reaches the MinTension of 30 after 30 s alone
            // at the terminal.
            TerminalRise = Config.Bind("Terminal", "TensionPerSecond", 1f,
                "Наскільки росте напруга за секунду, поки ти сам за терміналом " +
                "(інші гравці далі за Paranoia.AloneDistance).");
            TerminalCooldown = Config.Bind("Terminal", "CooldownSeconds", 240f,
                "Мінімум секунд між подіями (і після запуску гри до першої).");
            TerminalChance = Config.Bind("Terminal", "ChancePerSecond", 0.04f,
                "Базовий шанс запуску щосекунди, коли всі умови виконані " +
                "(росте разом з напругою).");
            TerminalTurnChance = Config.Bind("Terminal", "TurnAroundChance", 0.6f,
                "Яка частка подій - повідомлення \"обернись\" з пасткою: якщо різко " +
                "розвернешся, за спиною щось пролунає (0..1).");
            TerminalVolume = Config.Bind("Terminal", "SoundVolume", 0.8f,
                "Гучність звуків цієї події (0..1), додатково до загальної Audio.Volume.");

            TerminalAmbientEnabled = Config.Bind("Terminal", "SoundsFromTerminal", true,
                "Страшні звуки з боку термінала, коли ти сам на кораблі, але НЕ за " +
                "терміналом (наприклад, дивишся камери).");
            TerminalAmbientMinTension = Config.Bind("Terminal", "SoundsMinTension", 25f,
                "Мінімальна напруга (0..100), з якої термінал може подати звук. " +
                "Росте, поки ти сам на кораблі.");
            // At 0.6 per second, the SoundsMinTension of 25 is reached after 25 / 0.6 ≈ 42 s alone
            // on the ship.
            TerminalAmbientRise = Config.Bind("Terminal", "SoundsTensionPerSecond", 0.6f,
                "Наскільки росте ця напруга за секунду, поки ти сам на кораблі " +
                "(екіпаж далі за Paranoia.AloneDistance).");
            TerminalAmbientCooldown = Config.Bind("Terminal", "SoundsCooldownSeconds", 120f,
                "Мінімум секунд між звуками термінала (і після запуску гри до першого).");
            // The description divides this by four while the player looks straight at the
            // terminal: 0.05 becomes 0.0125, so the mean wait grows from 20 s to 80 s.
            TerminalAmbientChance = Config.Bind("Terminal", "SoundsChancePerSecond", 0.05f,
                "Базовий шанс звуку щосекунди, коли всі умови виконані. Якщо дивишся " +
                "прямо на термінал, шанс у 4 рази менший.");
            TerminalAlertShare = Config.Bind("Terminal", "AlertShare", 0.7f,
                "Яка частка таких подій - \"екстрене повідомлення\": ворожа сирена, " +
                "червоний напис WARNING на екрані термінала, лампа термінала пульсує " +
                "червоним (0..1). Решта - клацання клавіш і стуки.");
            TerminalAlertSeconds = Config.Bind("Terminal", "AlertSeconds", 90f,
                "Скільки секунд напис WARNING чекає, поки ти зайдеш у термінал. " +
                "Сирена за цей час повторюється.");
            TerminalAlertLights = Config.Bind("Terminal", "AlertShipLightsChance", 0.5f,
                "Шанс, що в момент, коли ти заходиш у термінал, поки висів напис " +
                "WARNING, гасне світло на кораблі (лише в тебе на клієнті) (0..1). " +
                "0 = ніколи. Світло вмикається ПІСЛЯ виходу з термінала, див. AlertLightsReturnSeconds.");
            TerminalAlertLightsDelay = Config.Bind("Terminal", "AlertLightsReturnSeconds", 8f,
                "Через скільки секунд ПІСЛЯ виходу з термінала світло на кораблі знову " +
                "вмикається (мерехтить і вмикається). Реально від 0.75 до 1.35 від цього " +
                "значення. 0 = одразу.");
            TerminalAlertLockDoors = Config.Bind("Terminal", "AlertLocksShipDoors", true,
                "Під час екстреного повідомлення двері корабля зачиняються (лише в тебе " +
                "на клієнті) і не відкриваються кнопкою, тож вийти з корабля не вийде. " +
                "Відкриваються через кілька секунд після того, як повернулось світло, " +
                "або коли сигнал затих.");
            TerminalAlertMessage = Config.Bind("Terminal", "AlertShowsMessage", true,
                "Коли заходиш у термінал, поки висів напис WARNING, на екрані " +
                "друкується повідомлення (можливо, з пасткою \"обернись\").");
            TerminalTurnMessages = Config.Bind("Terminal", "TurnAroundMessages",
                "TURN AROUND|THEY ARE BEHIND YOU|LOOK BEHIND YOU|DON'T LOOK AT THE SCREEN|" +
                "HE IS STANDING BEHIND YOU",
                "Повідомлення \"обернись\" через |. Шрифт термінала гри не має " +
                "кирилиці, тож пиши англійською.");
            TerminalOtherMessages = Config.Bind("Terminal", "OtherMessages",
                "RUN|LEAVE THE SHIP|YOU ARE NOT ALONE ON BOARD|SIGNAL LOST|" +
                "THE CREW IS ALREADY GONE|WHY ARE YOU STILL HERE",
                "Інші повідомлення через | (без пастки з поворотом).");

            // Doors
            TestDoorKey = Config.Bind("Tools", "TestDoorKey", Key.F12,
                "Тест: найближчі двері (до 18 м) зникають на кілька секунд, навіть якщо " +
                "дивишся на них. Працює в комплексі. Повторне натискання повертає двері.");
            // Reset both in the below-12 block and on every migration. A player who turned doors
            // off finds them on again after any revision bump.
            DoorsEnabled = Config.Bind("Doors", "Enabled", true,
                "Увімкнути двері, що зникають за спиною (до [Doors] AtOnce дверей і " +
                "пройомів стають стіною з матеріалом кожного боку). З 2.8.0 знову ввімкнено " +
                "за замовчуванням (стіни переписано в 2.4.x).");
            DoorsAuto = Config.Bind("Doors", "AutoTrigger", true,
                "Чи зникають двері самі (за шкалою параної). Якщо false - лише вручну " +
                "клавішею тесту.");
            DoorsStartDelay = Config.Bind("Doors", "StartDelaySeconds", 120f,
                "Скільки секунд після запуску гри двері не зникають.");
            DoorsMinParanoia = Config.Bind("Doors", "MinParanoia", 35f,
                "Мінімальне значення шкали параної (0..100), з якого двері " +
                "можуть зникнути.");
            DoorsCooldown = Config.Bind("Doors", "CooldownSeconds", 150f,
                "Мінімум секунд між двома зникненнями дверей.");
            DoorsChance = Config.Bind("Doors", "ChancePerSecond", 0.05f,
                "Базовий шанс щосекунди, поки є підходящі двері (ти щойно пройшов повз " +
                "них і вони за спиною). Росте разом зі шкалою.");
            DoorsMinSeconds = Config.Bind("Doors", "MinSeconds", 5f,
                "Мінімум секунд, на які двері зникають.");
            DoorsMaxSeconds = Config.Bind("Doors", "MaxSeconds", 10f,
                "Максимум секунд, на які двері зникають. Якщо ти в цей час " +
                "дивишся на пройом або стоїш у ньому, двері повертаються пізніше.");
            DoorsAtOnce = Config.Bind("Doors", "AtOnce", 2,
                "2.4.4: скільки дверей / пройомів за спиною (поза полем зору) зникають за " +
                "раз, 1..4. Обернувся: позаду замість дверей стіни.");
            DoorsNoCollision = Config.Bind("Doors", "RemoveCollision", true,
                "Поки двері зникли, прибирати в них і колізію (щоб можна було пройти " +
                "крізь порожній пройом, а не вдаритись об невидиму стіну). Лише в тебе " +
                "на клієнті. Діє, лише якщо FillWall = false.");
            DoorsFillWall = Config.Bind("Doors", "FillWall", true,
                "Замість зниклих дверей з'являється суцільна стіна (плита з матеріалом " +
                "сусідньої стіни, з колізією). Якщо мод не зміг визначити пройом, " +
                "лишається порожній пройом. Лише в тебе на клієнті.");
            DoorsFrames = Config.Bind("Doors", "FrameOnlyDoorways", true,
                "Так само закладати стіною пройоми без дверей, де є лише дверна рама " +
                "(мод помічає їх, коли ти проходиш крізь них). Лише в тебе на клієнті.");

            // Avenger
            AvengerEnabled = Config.Bind("Avenger", "Enabled", true,
                "Увімкнути \"Кривавого месника\": 3D-силует з червоними очима й усмішкою, " +
                "що переслідує тебе під час червоного ліхтарика. Тест: Shift+F5.");
            AvengerChance = Config.Bind("Avenger", "Chance", 1f,
                "Яка частка автоматичних подій \"червоний ліхтарик\" відбувається з " +
                "месником (0..1). 1 = кожна автоматична подія йде з месником (при " +
                "RedLight.ChancePerRound 0.45 це в середньому раз на ~2.2 дня). " +
                "Клавіша F5 запускає звичайну подію без месника, Shift+F5 завжди з ним.");
            // The default hunt length runs from 55 to 75 s, chosen at random per event.
            AvengerMinSeconds = Config.Bind("Avenger", "MinSeconds", 55f,
                "Мінімальна тривалість події з месником, секунд (не менше 20).");
            AvengerMaxSeconds = Config.Bind("Avenger", "MaxSeconds", 75f,
                "Максимальна тривалість події з месником, секунд.");
            AvengerSpawnMin = Config.Bind("Avenger", "SpawnMinDistance", 14f,
                "Мінімальна відстань від тебе, на якій він з'являється (метри).");
            AvengerSpawnMax = Config.Bind("Avenger", "SpawnMaxDistance", 22f,
                "Максимальна відстань від тебе, на якій він з'являється (метри).");
            AvengerSpawnHidden = Config.Bind("Avenger", "SpawnOutOfSight", false,
                "true = месник з'являється поза твоїм полем зору, за кутом (де шлях до тебе довший " +
                "за пряму), і кричить, коли побачить тебе. false = старий режим: з'являється на очах " +
                "там, куди ти дивишся. Якщо підходящого місця за кутом нема, береться найкраще з тих, що є.");
            AvengerStrike = Config.Bind("Avenger", "Strike", true,
                "Удар у розв'язці: коли месник наздогнав, він робить ривок і б'є рукою (глухий удар і " +
                "урон), а потім розсипається димом, \"телепортується\" і полює знову, поки не використає " +
                "всі удари полювання (див. StrikeCount). false = без ударів, лише спалах.");
            AvengerStrikeCount = Config.Bind("Avenger", "StrikeCount", 3,
                "Найбільше ударів за одне полювання (1..6). З 1.11.0 жоден удар не гарантований: він б'є " +
                "лише тоді, коли наздогнав тебе; час події вийшов = зникає без удару. Після удару полює " +
                "знову, якщо до кінця ще 12+ с. Скільки максимум, залежить і від довжини події " +
                "(див. StrikeByDuration).");
            AvengerStrikeByDuration = Config.Bind("Avenger", "StrikeByDuration", true,
                "true = кількість ударів залежить від довжини цієї події (вона випадкова між " +
                "[Avenger] MinSeconds і MaxSeconds): коротка = 1 удар, середня = 2, найдовша = 3 " +
                "(до StrikeCount). false = завжди рівно StrikeCount ударів.");
            // Three strikes at 30 remove 90, leaving 10 of 100 health; at 34 they remove 102 and
            // kill. The damage is applied through the game's own handling, so other players see
            // it. Every migration resets this entry.
            AvengerStrikeDamage = Config.Bind("Avenger", "StrikeDamage", 30,
                "Скільки здоров'я забирає один удар (0..100). 30 (2.8.0) = три удари лишають 10 " +
                "здоров'я: месник вбиває лише вже пораненого (або з StrikeCount 4+). 34 = три " +
                "удари вбивають гравця зі 100 здоров'я. Для м'якшого варіанту постав 25 (до 75 за " +
                "полювання). StrikeLethal = false лишає після удару щонайменше 1 здоров'я. 0 = без " +
                "урону. Урон зараховує сама гра (як від звичайного монстра), тож його бачать і інші " +
                "гравці.");
            AvengerStrikeLethal = Config.Bind("Avenger", "StrikeLethal", true,
                "true = удари можуть вбити (смертельна подія). false = удар ніколи не вбиває: " +
                "після нього лишається щонайменше 1 здоров'я.");
            AvengerStrikeFollows = Config.Bind("Avenger", "StrikeFollows", true,
                "true = якщо в темряві розв'язки ти трохи відступив (до ~3.5 м далі за " +
                "CatchDistance), у мить спалаху месник опиняється перед тобою й б'є. Устиг " +
                "відбігти далі = удар промахнеться (з 1.11.0). false = він б'є з того " +
                "місця, де зупинився.");
            AvengerWatchedSpeed = Config.Bind("Avenger", "WatchedSpeed", 1.2f,
                "Швидкість, м/с, поки ти на нього дивишся (він повзе й іноді завмирає). " +
                "Діє лише при FreezeInLight = false.");
            AvengerHiddenSpeed = Config.Bind("Avenger", "HiddenSpeed", 3.1f,
                "Базова швидкість, м/с, коли він поза променем ліхтарика або ліхтарик вимкнений, а гравець стоїть. " +
                "Коли гравець іде, месник швидший за нього на ChaseMargin; коли біжить, швидкість обмежує ChaseMaxSpeed. " +
                "Під час збою ліхтарика ще на 30% швидше. Якщо інакше він не встигне до розв'язки, швидкість збільшується сама, " +
                "але не більше ChaseMaxSpeed.");
            AvengerChaseMargin = Config.Bind("Avenger", "ChaseMargin", 0.8f,
                "На скільки м/с месник швидший за гравця, що йде (щоб наздоганяти й обганяти того, хто просто йде). " +
                "Гравця, що біжить, він не наздожене, бо упирається в ChaseMaxSpeed.");
            // Resets in the below-12 block cover HiddenSpeed but not this cap, so a user's cap
            // survives migration.
            AvengerChaseMaxSpeed = Config.Bind("Avenger", "ChaseMaxSpeed", 5.8f,
                "Найбільша швидкість погоні, м/с. Має бути більшою за швидкість ходьби гравця (близько 4.5) і меншою за швидкість бігу " +
                "(близько 8-10), тоді від месника можна втекти бігом.");
            AvengerCatchDistance = Config.Bind("Avenger", "CatchDistance", 3.2f,
                "Відстань, на якій він \"наздоганяє\": ліхтарик гасне й настає розв'язка " +
                "(метри).");
            AvengerScale = Config.Bind("Avenger", "Scale", 1f,
                "Розмір фігури (0.6..1.6). 1 = близько 2.6 м заввишки.");
            AvengerCrawl = Config.Bind("Avenger", "Crawl", true,
                "true = месник іноді пересувається поповзом на чотирьох, як павук (у першій " +
                "появі зрідка, після удару частіше), а перед ударом підводиться. false = завжди ходить.");
            AvengerLightEater = Config.Bind("Avenger", "LightEater", true,
                "true = \"пожирання світла\": чим ближче месник (з 11 м), тим тьмяніший ліхтарик і тим " +
                "сильніше він тремтить; впритул лишається близько половини яскравості. Лише візуально: " +
                "промінь тримає його на місці як і раніше.");
            AvengerSmoke = Config.Bind("Avenger", "Smoke", true,
                "Чорний дим, що йде від фігури й лишається шлейфом позаду.");
            AvengerVolume = Config.Bind("Avenger", "SoundVolume", 1f,
                "Гучність звуків месника (0..1), додатково до загальної Audio.Volume. " +
                "0 = без звуку.");
            AvengerFreezeInLight = Config.Bind("Avenger", "FreezeInLight", true,
                "Поки на месника падає червоне світло твого ліхтарика (він у промені), він стоїть на місці. " +
                "Щойно він поза променем, іде до тебе. false = старий режим: повзе, поки дивишся на нього " +
                "(див. WatchedSpeed).");
            AvengerFlicker = Config.Bind("Avenger", "FlashlightGlitch", true,
                "Ліхтарик час від часу збоїть: блимає й на мить гасне (частіше, чим ближче " +
                "месник). У цій темряві він може телепортуватись (див. TeleportChance).");
            AvengerFlickerMin = Config.Bind("Avenger", "GlitchMinSeconds", 3f,
                "Найменша пауза між збоями ліхтарика, секунд (коли месник далеко; " +
                "близько паузи вдвічі коротші).");
            AvengerFlickerMax = Config.Bind("Avenger", "GlitchMaxSeconds", 7f,
                "Найбільша пауза між збоями ліхтарика, секунд.");
            AvengerFlickerDarkMin = Config.Bind("Avenger", "GlitchDarkMinSeconds", 0.8f,
                "Найкоротша повна темрява під час збою ліхтарика, секунд (перед нею " +
                "ліхтарик ще 0.5-0.8 с блимає). У цій темряві месник іде до тебе, тож що " +
                "довша вона, то ближче він підійде.");
            AvengerFlickerDarkMax = Config.Bind("Avenger", "GlitchDarkMaxSeconds", 1.4f,
                "Найдовша повна темрява під час збою ліхтарика, секунд.");
            AvengerTeleportChance = Config.Bind("Avenger", "TeleportChance", 0.5f,
                "Імовірність (0..1), що під час збою ліхтарика месник перестрибне " +
                "в інше місце. 0 = ніколи. Між стрибками щонайменше 9 секунд.");
            // Together with TeleportMaxDistance, jumps land 6 to 13 m from the player by default,
            // with corners and out-of-sight spots preferred.
            AvengerTeleportMin = Config.Bind("Avenger", "TeleportMinDistance", 6f,
                "Найменша відстань від тебе, на яку він може перестрибнути " +
                "(метри). Не менша за CatchDistance + 1.5.");
            AvengerTeleportMax = Config.Bind("Avenger", "TeleportMaxDistance", 13f,
                "Найбільша відстань від тебе, на яку він може перестрибнути " +
                "(метри). Бажані місця: за кутом, поза полем зору.");
            AvengerMusicVolume = Config.Bind("Avenger", "MusicVolume", 1f,
                "Гучність зловісної музики події з месником (0..1), додатково до " +
                "загальної Audio.Volume. 0 = без музики.");
            AvengerVoiceEnabled = Config.Bind("Avenger", "VoiceEnabled", true,
                "Голос месника (синтезований кодом; з 1.7.0 голос звіра/демона з перероблених безкоштовних записів, див. PackSounds). Гарчання, що переходить у крик, лунає, коли месник помітив гравця " +
                "(ти потрапив у його поле зору), далі гарчання й крики раз на кілька " +
                "секунд, поки він іде до тебе в темряві, і крик у мить розв'язки. При " +
                "самій появі він мовчить. false = без голосу.");
            AvengerVoiceVolume = Config.Bind("Avenger", "VoiceVolume", 0.7f,
                "Гучність голосу месника (0..1), додатково до SoundVolume й загальної " +
                "Audio.Volume.");
            AvengerUseRecording = Config.Bind("Avenger", "UseRecording", false,
                "Лише для особистої збірки (INSTALL.bat), де в мод вшито власний запис " +
                "Audio/avenger_voice.wav: true = замість синтезованого голосу лунає цей запис. " +
                "У збірці для Thunderstore запису нема, тому там параметр нічого не міняє.");
            AvengerVoiceMin = Config.Bind("Avenger", "VoiceMinSeconds", 9f,
                "Найменша пауза між криками, поки він іде до тебе, секунд.");
            AvengerVoiceMax = Config.Bind("Avenger", "VoiceMaxSeconds", 16f,
                "Найбільша пауза між криками після того, як він тебе помітив, секунд.");
            AvengerCameraShake = Config.Bind("Avenger", "CameraShake", true,
                "Струс камери: слабкий, коли месник помітив тебе зблизька чи з'явився " +
                "поруч, і сильний у мить удару. Використовується вбудований струс гри. " +
                "false = без струсу.");
            AvengerVignette = Config.Bind("Avenger", "Vignette", true,
                "Затемнення країв екрана (тунельний зір): росте з наближенням месника, " +
                "б'ється разом із серцем і майже закриває екран у розв'язці. Бачиш лише ти. " +
                "false = вимкнено.");
            AvengerJumpScare = Config.Bind("Avenger", "JumpScare", true,
                "У мить удару його крикливе обличчя різко росте з темряви прямо перед " +
                "камерою. false = вимкнено.");
            AvengerDecoys = Config.Bind("Avenger", "DecoyVoices", true,
                "Обманні голоси: частина його криків лунає в тебе за спиною чи збоку, " +
                "хоча сам він далеко. false = крики завжди лунають від нього.");
            AvengerCloseTeleportChance = Config.Bind("Avenger", "CloseTeleportChance", 0.4f,
                "Імовірність (0..1), що телепорт під час збою ліхтарика буде не 'подалі й " +
                "за кутом', а прямо поруч: 4-7 м перед тобою чи позаду. Світло повертається, " +
                "а він уже стоїть. 0 = як раніше (завжди далеко).");
            AvengerLongDarkChance = Config.Bind("Avenger", "LongBlackoutChance", 0.25f,
                "Імовірність (0..1), що збій ліхтарика обернеться довгою темрявою на 2.6-4.2 " +
                "с (замість 0.8-1.4 с), у якій він біжить на тебе. 0 = вимкнено.");
            AvengerClassicModel = Config.Bind("Avenger", "ClassicModel", false,
                "false = нова модель (з 1.3.0): баранячий череп із закрученими рогами й " +
                "червоними очима, тіло з темно-червоних волокон, ланцюги на грудях і поясі, " +
                "кайдани зі звислими ланцюгами. true = стара чорна фігура з рогами.");
            AvengerModelBrightness = Config.Bind("Avenger", "ModelBrightness", 1f,
                "Яскравість нової моделі (0.2..3). Вона 'освітлюється' твоїм ліхтариком: у " +
                "промені видно череп і тіло, у темряві лише очі. Якщо в тебе вона занадто " +
                "темна чи світиться, зміни це число.");
            AvengerHangingChains = Config.Bind("Avenger", "HangingChains", true,
                "Звислі ланцюги з кайданів і пояса, що гойдаються й волочаться по підлозі (нова модель). false = без них.");
            AvengerChainSounds = Config.Bind("Avenger", "ChainSounds", true,
                "Брязкіт ланцюгів на кожному кроці, коли він тремтить у промені, і при ударі (нова модель). false = без брязкоту.");
            AvengerRaspyVoice = Config.Bind("Avenger", "RaspyVoice", true,
                "Хрипкий голос (з 1.4.0, синтезований): коли він тебе помітив, різкий гарк, як у " +
                "вовка (3 варіанти); поки йде в темряві, довгі й короткі хрипи, глухе бурмотіння, " +
                "булькотіння, шипіння, хрипкий смішок, гарчання й крики (з 1.5.0 по кілька " +
                "варіантів кожного, частину чути ще до того, як він тебе помітив); у світлі " +
                "клацає щелепою; замість гулу хрипке дихання. З 1.6.0 'битий mp3': крик задом " +
                "наперед перед ударом. З 1.7.0 голос звіра/демона (див. PackSounds), при " +
                "PackSounds = true цей параметр діє лише на запасний голос. false = старий голос (гарчання, що переходить у крик).");
            AvengerPackSounds = Config.Bind("Avenger", "PackSounds", true,
                "Голос звіра/демона (з 1.7.0): великі рики з потріскуванням у горлі, " +
                "ричання, глибоке гарчання, клацання горлом у темряві, важкий видих і дихання, " +
                "сміх і бурмотіння, звуки задом наперед, наростання перед ударом. Основа: лише " +
                "звуки монстрів із безкоштовних записів (Pixabay) і синтез мода, перероблені: " +
                "кілька шарів, октава нижче, 'легіон', звук старої касети (висота пливе, " +
                "приглушений верх, шипіння); без луни, кожен звук сам плавно затухає. Два " +
                "стилі (VoiceStyle), у кожному понад 30 довгих звуків. false = голос як у 1.6.0.");
            // Files below revision 14 get style 3 back on migration.
            AvengerVoiceStyle = Config.Bind("Avenger", "VoiceStyle", 3,
                "Стиль голосу звіра/демона (з 1.9.0): 3 = звір (з 2.3.0: живі рики лева, " +
                "дихання ведмедя й \"динозавра\" нижче, на старій касеті; без сміху, бурмотіння " +
                "й клацань); 2 = кошмар (рики з фільтрами й страшилками: перед риком його ж " +
                "початок задом наперед, глибокий бум, шепіт під голосом, повільний проліт, " +
                "кілька голосів); 1 = як Bon Bon (повільний протягнутий хрипкий голос на " +
                "старій касеті, що пливе й западає; низький сміх, нерозбірлива мова, мова " +
                "задом наперед); 0 = щоразу випадковий на полювання. В обох: потріскування в " +
                "горлі, довгі звуки, що плавно затухають, без луни. Якщо в збірці вшито лише " +
                "один стиль, звучить він.");
            AvengerNeckSnap = Config.Bind("Avenger", "NeckSnap", true,
                "Шия ламається (з 2.3.0): коли месник завмирає в червоному промені, тіло стоїть, а " +
                "голова кількома різкими ривками з хрустом кісток повертається до того, хто світить, " +
                "і застигає під неприродним кутом. Лише з новою моделлю. false = голова як в анімації.");
            AvengerNeckTilt = Config.Bind("Avenger", "NeckTiltDegrees", 75f,
                "Наскільки голова в кінці звернута набік (градуси, 0..120). Більше = неприродніше.");
            AvengerFootsteps = Config.Bind("Avenger", "Footsteps", true,
                "Важкі кроки (з 2.3.0) під кожну лапу в анімації ходи й бігу: кроки велетня й " +
                "Тампера з самої гри, нижче й глухіше (файли гри не вшиті в мод). false = без " +
                "кроків.");
            AvengerFootstepVolume = Config.Bind("Avenger", "FootstepVolume", 0.9f,
                "Гучність кроків месника (0..1).");
            AvengerDistantRoars = Config.Bind("Avenger", "DistantRoars", true,
                "Рики десь далеко в коридорах під час полювання (з 1.8.0): на початку й раз на " +
                "20-35 с, а коли він повертається після удару, рик звідти, де він тепер. false = вимкнено.");
            AvengerDistantRoarVolume = Config.Bind("Avenger", "DistantRoarVolume", 0.8f,
                "Гучність далеких риків (0..1), додатково до SoundVolume й загальної Audio.Volume.");

            // Radio
            TestRadioKey = Config.Bind("Tools", "TestRadioKey", Key.Home,
                "Тест: фальшива радіопередача (наступний сценарій по колу). Працює " +
                "завжди, навіть без рації в інвентарі. Повторне натискання під час " +
                "передачі її перериває.");
            RadioEnabled = Config.Bind("Radio", "Enabled", false,
                "З 0.14.1 ВИМКНЕНО за замовчуванням, поки не перевірено в грі. Увімкнути " +
                "фальшиві радіопередачі: клац рації, статика, радіо-бурмотіння, " +
                "що обривається, і субтитри. Лише в тебе на клієнті; голосовий чат гри " +
                "не чіпається, мережею нічого не передається.");
            RadioAuto = Config.Bind("Radio", "AutoTrigger", true,
                "Чи спрацьовують передачі самі (за шкалою параної). Якщо false - лише " +
                "вручну клавішею тесту.");
            RadioStartDelay = Config.Bind("Radio", "StartDelaySeconds", 180f,
                "Скільки секунд після запуску гри передач не буде.");
            RadioMinParanoia = Config.Bind("Radio", "MinParanoia", 30f,
                "Мінімальне значення шкали параної (0..100), з якого передача " +
                "можлива. Окремі сценарії мають вищий поріг.");
            RadioCooldown = Config.Bind("Radio", "CooldownSeconds", 420f,
                "Мінімум секунд між двома передачами.");
            RadioChance = Config.Bind("Radio", "ChancePerSecond", 0.02f,
                "Базовий шанс щосекунди, коли всі умови виконані " +
                "(росте разом зі шкалою).");
            RadioVolume = Config.Bind("Radio", "SoundVolume", 0.8f,
                "Гучність передачі (0..1), додатково до загальної Audio.Volume.");
            RadioSubtitles = Config.Bind("Radio", "Subtitles", true,
                "Показувати текст передачі внизу екрана. Голос синтезований кодом і " +
                "майже нерозбірливий, тож зміст передається субтитрами. Підпис - " +
                "ім'я випадкового живого товариша по команді (або ???).");
            RadioRequireWalkie = Config.Bind("Radio", "RequireWalkie", true,
                "Автоматичні передачі лише якщо в інвентарі є УВІМКНЕНА рація " +
                "(інакше звідки радіо). Тестова клавіша працює завжди.");
            RadioDisabled = Config.Bind("Radio", "DisabledScenarios", "",
                "Сценарії, які треба вимкнути, через |. Доступні: HelpMe, WhereAreYou, " +
                "DontGoThere, Whisper, Static.");

            TestWorldEventKey = Config.Bind("Tools", "TestWorldEventKey", Key.Insert,
                "2.4.0: тест подій по черзі (2.6.0: 11 штук): кліпання світла, серцебиття, стукіт у двері, " +
                "фальшивий HUD, подих, стогін, лампи ланцюжком, чуже світло за рогом, предмет зрушив, ковток, тіло друга (у тесті " +
                "можна й без далекого друга). У хоста глобальні розсилаються " +
                "всім гравцям з модом (жертва = хост), у клієнта граються лише в нього.");
            TestEventKey = Config.Bind("Tools", "TestNextSoundKey", Key.F2,
                "Тест: запустити наступний фантомний звук з каталогу (ігнорує шкалу " +
                "і кулдауни). Повторне натискання зупиняє.");
            AuditionKey = Config.Bind("Tools", "AuditionNextClipKey", Key.F4,
                "Прослухати наступний кліп зі звукового банку (назва і теги показуються підказкою).");
            BanClipKey = Config.Bind("Tools", "BanClipKey", Key.F3,
                "Занести кліп, який щойно прослухав (F4), у чорний список: він більше не " +
                "гратиме автоматично.");

            // Sounds
            SoundsEnabled = Config.Bind("Sounds", "Enabled", true,
                "Увімкнути фантомні звуки.");
            SoundsAuto = Config.Bind("Sounds", "AutoTrigger", true,
                "Чи грають звуки самі (за шкалою параної). Якщо false - лише " +
                "вручну клавішами тесту.");
            SoundsStartDelay = Config.Bind("Sounds", "StartDelaySeconds", 90f,
                "Скільки секунд після запуску гри звуки мовчать.");
            SoundsGlobalCooldown = Config.Bind("Sounds", "GlobalCooldownSeconds", 35f,
                "Мінімум секунд між будь-якими двома фантомними звуками.");
            SoundsVolume = Config.Bind("Sounds", "Volume", 1f,
                "Гучність фантомних звуків (0..1), додатково до загальної Audio.Volume. " +
                "Корисно, якщо кроки й гарчання здаються надто гучними.");
            // A fraction per second, so 0.02 means a 2% chance each second.
            SoundsChanceMin = Config.Bind("Sounds", "ChancePerSecondAtLowParanoia", 0.02f,
                "Шанс запуску звуку щосекунди при низькій шкалі (0.02 = 2%).");
            SoundsChanceMax = Config.Bind("Sounds", "ChancePerSecondAtMaxParanoia", 0.10f,
                "Шанс запуску звуку щосекунди при максимальній шкалі (0.10 = 10%).");
            SoundsDisabledEvents = Config.Bind("Sounds", "DisabledEvents", "",
                "Події, які треба вимкнути, через |. Доступні: OutdoorMonster, FacilityMonster, FootstepsBehind, " +
                "PassingSteps, ScreamIndoor, ScreamOutdoor, AmbientIndoor, AmbientOutdoor. Старі назви DistantGrowl і " +
                "DistantScream вимикають відповідні нові події.");
            SoundsBannedClips = Config.Bind("Sounds", "BannedClips", "",
                "Чорний список кліпів через | (заповнюється клавішею F3, можна редагувати вручну). " +
                "Ключі кліпів видно в логу: \"Bush Wolf/BWCall3Far\", \"Ambient/Creak3\", " +
                "\"Synth/FarHowl\", \"User/мій.wav\"; працює й проста назва кліпа.");
            SoundsNightDanger = Config.Bind("Sounds", "OutdoorNightDanger", 0.5f,
                "Надворі й на кораблі нічні звуки (монстри, крики, кроки) лунають, лише коли " +
                "\"небезпека доби\" не менша за це число (0 = завжди, 1 = лише глибокої ночі). Сама " +
                "небезпека росте від [Paranoia] OutdoorSafeUntil до OutdoorFullAt.");
            SoundsShipChance = Config.Bind("Sounds", "ShipChanceScale", 0.5f,
                "На кораблі нічні звуки монстрів ззовні лунають рідше: шанс за секунду множиться на " +
                "це число (0 = на кораблі їх нема).");
            SoundsAmbient = Config.Bind("Sounds", "AmbientEnabled", true,
                "Тихий фоновий ембієнт (скрип, труби, вітер, птахи), окремо в комплексі " +
                "й надворі. Лунає лише коли ти сам.");
            SoundsAmbientMin = Config.Bind("Sounds", "AmbientMinSeconds", 22f,
                "Найкоротша пауза між ембієнтними звуками (секунди; при високій шкалі " +
                "паузи коротші).");
            SoundsAmbientMax = Config.Bind("Sounds", "AmbientMaxSeconds", 55f,
                "Найдовша пауза між ембієнтними звуками (секунди).");
            SoundsAmbientVolume = Config.Bind("Sounds", "AmbientVolume", 0.5f,
                "Гучність ембієнтних звуків (0..1), додатково до Sounds.Volume.");

            // Sound pool
            PoolGameWeight = Config.Bind("SoundPools", "GameWeight", 3f,
                "Вага звуків самої гри при виборі звуку з пулу (чим більша вага джерела, " +
                "тим частіше воно). Нуль вимикає джерело.");
            PoolSynthWeight = Config.Bind("SoundPools", "SynthWeight", 1.5f,
                "Вага власних синтезованих звуків мода (виття, скрипи, кроки, крики).");
            PoolUserWeight = Config.Bind("SoundPools", "UserWeight", 3f,
                "Вага твоїх файлів з BepInEx/config/ParanoiaMod/sounds/... (лише якщо " +
                "вони там є).");
            PoolUserEnabled = Config.Bind("SoundPools", "UserSounds", true,
                "Брати wav-файли з папки BepInEx/config/ParanoiaMod/sounds/ " +
                "(папки створюються самі, там лежить README).");

            // Default true, so gauge lines go to the BepInEx log every LogIntervalSeconds.
            LogMeter = Config.Bind("Debug", "LogMeter", true,
                "Писати стан шкали параної в лог/консоль BepInEx.");
            LogInterval = Config.Bind("Debug", "LogIntervalSeconds", 5f,
                "Як часто (секунди) писати стан шкали в лог.");

            // Version migration: new defaults take effect once per revision.
            var rev = Config.Bind("Meta", "ConfigRevision", 0,
                "Службове: номер ревізії налаштувань. Не змінюй.");
            // Runs only when the stored revision is below 16; a file at 16 or higher skips all of
            // it. A fresh file is bound with 0, so the first launch runs the full migration,
            // resetting entries already at their defaults and stamping 16.
            if (rev.Value < ConfigRevisionNow)
            {
                // For a stored revision of 10, this block runs but the inner below-9 check does
                // not, so TestKeysEnabled keeps the user's value.
                if (rev.Value < 12)
                {
                    ResetToDefault(RedLightMessages);
                    ResetToDefault(TerminalTurnMessages);
                    ResetToDefault(TerminalOtherMessages);
                    ResetToDefault(AvengerMinSeconds);
                    ResetToDefault(AvengerMaxSeconds);
                    ResetToDefault(AvengerHiddenSpeed);
                    ResetToDefault(AvengerFlickerMin);
                    ResetToDefault(AvengerFlickerMax);
                    ResetToDefault(AvengerFlickerDarkMin);
                    ResetToDefault(AvengerFlickerDarkMax);
                    ResetToDefault(DoorsEnabled);
                    ResetToDefault(AvengerSpawnHidden);
                    ResetToDefault(AvengerVolume);
                    ResetToDefault(AvengerMusicVolume);
                    ResetToDefault(AvengerVoiceVolume);
                    ResetToDefault(AvengerStrikeDamage);
                    ResetToDefault(RisePerSecond);
                    ResetToDefault(FactoryMultiplier);
                    ResetToDefault(RadioEnabled);
                    ResetToDefault(TerminalEnabled);
                    ResetToDefault(FearEnabled);
                    ResetToDefault(AvengerChance);
                    // Reachable only inside the below-12 block, so it fires for revisions 0
                    // through 8.
                    if (rev.Value < 9)
                    {
                        ResetToDefault(TestKeysEnabled);
                    }
                }
                // A file at revision 12 or 13 skips the first block, gets VoiceStyle reset here
                // and BeamBoost reset below, then the unconditional resets.
                if (rev.Value < 14)
                {
                    ResetToDefault(AvengerVoiceStyle);
                }
                // A file at revision 14 gets only this reset plus the unconditional ones.
                if (rev.Value < 15)
                {
                    ResetToDefault(RedLightBeamBoost);
                }
                // 2.8.0 rebalance: applies on every migration.
                ResetToDefault(DirectorFillSeconds);
                // These resets ignore the stored revision. A file at 15 loses user edits to
                // FillSeconds, MarkWaitSeconds, ChancePerRound, StrikeDamage and DoorsEnabled, and
                // that happens again each time ConfigRevisionNow rises.
                ResetToDefault(DirectorMarkWaitSeconds);
                ResetToDefault(RedLightChancePerRound);
                ResetToDefault(AvengerStrikeDamage);
                ResetToDefault(DoorsEnabled);
                // Stamped before saving. Without a stored revision, every launch would rerun the
                // migration and wipe user edits to the reset entries.
                rev.Value = ConfigRevisionNow;
                // Writes the reset values and the new revision to disk now, rather than waiting
                // for a later save.
                Config.Save();
                // A fixed summary string, not built from the entries' actual values.
                Log.LogInfo("Config migrated to revision " + ConfigRevisionNow +
                    " (new defaults: test keys OFF, red light planned once per day, " +
                    "Avenger in every red light event, strike damage 30 = three strikes " +
                    "leave 10 HP; Radio, Terminal and Fear stay OFF, Doors ON; Avenger " +
                    "voice style 3; red beam boost 2; heavy event after ~7.5 min inside)."
                    );
            }

            // HideAndDontSave keeps the plugin's own GameObject out of the hierarchy, out of scene
            // saves and out of unused-asset unloading.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // A fresh GameObject created with no parent is a root object, which DontDestroyOnLoad
            // requires.
            var dir = new GameObject("ParanoiaDirector");
            dir.hideFlags = HideFlags.HideAndDontSave;
            // Keeps the director alive across scene loads. Without it, the next scene change would
            // destroy it along with the director's state.
            DontDestroyOnLoad(dir);
            // AddComponent on an active object runs the component's Awake during this call. That
            // is why it comes after all binding and migration.
            dir.AddComponent<ParanoiaDirector>();

            // Reads each key's Value at load, so the message shows user-edited bindings. The
            // version text repeats the literal in BepInPlugin rather than reading it.
            Log.LogInfo("Paranoia v2.8.1 loaded. " +
                        $"Keys: {TestRadioKey.Value} = test radio, {TestDoorKey.Value} = test door, {TestTerminalKey.Value} = test terminal," +
                        $"{TestRedLightKey.Value} = test red light,{TestFootstepsKey.Value} = test footsteps, {TestBeepKey.Value} = test beep, " +
                        $"{KillSwitchKey.Value} = kill switch, {DumpClipsKey.Value} = dump audio clips, " +
                        $"{ShowMeterKey.Value} = show meter.");
        }
    }
}
