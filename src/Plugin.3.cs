/*
 * Registers the mod with BepInEx, binds every setting to the config file, upgrades older files and
 * then starts the hidden runtime object. Awake runs once when BepInEx loads the plugin. It
 * publishes the logger first. It then binds each entry into a static field that other classes in
 * the assembly read through Value. Next it compares the stored ConfigRevision with
 * ConfigRevisionNow and resets a fixed set of entries if the file is older, and only after that
 * creates the ParanoiaDirector object. Every static field stays null until Awake has run, and
 * nothing here clamps values: the ranges in the descriptions are advice to the user only.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ParanoiaMod
{
    /// <summary>
    /// BepInEx identifies the plugin by the GUID string and by default names its config file after
    /// it. Changing that string therefore starts a new file with all defaults and leaves the old
    /// file's values unused. The version string here and the one written in the load message at the
    /// end of Awake are separate literals.
    /// </summary>
    [BepInPlugin("local.paranoiamod", "Paranoia", "1.0.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared logger for the assembly. It is assigned as the very first step of Awake so the
        /// migration message and anything created afterwards can write to it; before Awake it is
        /// null.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Master switch in section General. Each entry below is a live ConfigEntry object, so
        /// reading Value returns the current setting at that moment; a copy of Value taken once
        /// does not follow later changes.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Stored as a UnityEngine.InputSystem.Key enum, which BepInEx writes to the file by its
        /// name. Per the TestKeysEnabled description, this key stays active even when the test keys
        /// are off.
        /// </summary>
        internal static ConfigEntry<Key> KillSwitchKey;
        /// <summary>
        /// Distance in metres, 35 by default. The Terminal descriptions refer back to this same
        /// entry, so one value serves as the "alone" threshold for the meter and for terminal
        /// tension.
        /// </summary>
        internal static ConfigEntry<float> AloneDistance;
        /// <summary>
        /// Worked example with the defaults on the described 0..100 scale: outdoors at full night
        /// danger the meter needs 100 / 0.35 ≈ 286 s, a little under five minutes. Inside, with
        /// FactoryMultiplier, it needs 100 / (0.35 × 1.6 = 0.56) ≈ 179 s, about three minutes. This
        /// entry is reset on every revision bump, so a user's own tuning is lost when
        /// ConfigRevisionNow rises.
        /// </summary>
        internal static ConfigEntry<float> RisePerSecond;
        /// <summary>
        /// A multiplier on RisePerSecond rather than a separate rate, so changing RisePerSecond
        /// also changes the factory rate. Like RisePerSecond, it is on the migration reset list.
        /// </summary>
        internal static ConfigEntry<float> FactoryMultiplier;
        /// <summary>
        /// At the default of 4 per second, a full meter of 100 drains to 0 in 25 s on the ship or
        /// near others. Bound after the outdoor entries in Awake, but the file groups entries by
        /// section, not by bind order.
        /// </summary>
        internal static ConfigEntry<float> FallPerSecond;
        /// <summary>
        /// Default 20 s. The description sets 0 as "no pause"; the value is stored as typed, and
        /// nothing here rejects a negative number.
        /// </summary>
        internal static ConfigEntry<float> EventGapSeconds;
        /// <summary>
        /// A fraction of the day, 0 at day start and 1 at midnight according to its description.
        /// Nothing here checks that it stays below OutdoorFullAt; if a user inverts the two, the
        /// ramp between them is left to whatever the reading code does.
        /// </summary>
        internal static ConfigEntry<float> OutdoorSafeUntil;
        /// <summary>
        /// Upper end of the outdoor danger ramp; with the defaults the ramp spans 0.55 to 0.8, a
        /// quarter of the day fraction. SoundsNightDanger is described as a threshold on this same
        /// danger value.
        /// </summary>
        internal static ConfigEntry<float> OutdoorFullAt;
        /// <summary>
        /// A multiplier on FallPerSecond: with the defaults, 4 × 0.5 = 2 per second, so a full
        /// meter needs 50 s outdoors in daytime instead of 25 s on the ship.
        /// </summary>
        internal static ConfigEntry<float> OutdoorDayFall;
        /// <summary>
        /// A multiplier applied to the outdoor rise while on the ship with the door open. At the
        /// default of 1 the ship behaves like outdoors; 0 is described as switching the ship's rise
        /// off.
        /// </summary>
        internal static ConfigEntry<float> ShipOpenDoorRise;
        /// <summary>
        /// Defaults to false and is on the migration reset list. Every revision bump therefore
        /// turns fear back off, even for a user who enabled it after an earlier migration.
        /// </summary>
        internal static ConfigEntry<bool> FearEnabled;
        /// <summary>
        /// Radius in metres for monster fear. The exclusions named in the description, harmless
        /// creatures and monsters in the other environment, are not settings here.
        /// </summary>
        internal static ConfigEntry<float> FearMonsterRange;
        /// <summary>
        /// Peak rate per second at point-blank range in clear view. The description says it weakens
        /// with distance and is three times weaker out of sight; those factors are not configurable
        /// here.
        /// </summary>
        internal static ConfigEntry<float> FearMonsterRise;
        /// <summary>
        /// Added on top of the proximity rise while a monster is chasing the player, so a close
        /// chasing monster gives up to 3 + 5 = 8 per second with the defaults.
        /// </summary>
        internal static ConfigEntry<float> FearChaseRise;
        /// <summary>
        /// Length of the lingering-fear window after a chase or close encounter, 60 s by default.
        /// The description limits it to times when the player is alone.
        /// </summary>
        internal static ConfigEntry<float> FearAfterChaseSeconds;
        /// <summary>
        /// With the defaults, 0.6 per second for 60 s adds up to 36 points over the whole window if
        /// the player stays alone throughout.
        /// </summary>
        internal static ConfigEntry<float> FearAfterChaseRise;
        /// <summary>
        /// A boolean gate described as holding back the mod's automatic events during real danger;
        /// manual test keys are not mentioned as affected.
        /// </summary>
        internal static ConfigEntry<bool> FearBlocksEvents;
        /// <summary>
        /// A one-off jump per body per round, 12 points by default; 0 is described as disabling it.
        /// With the default, about eight new bodies seen would fill an empty meter.
        /// </summary>
        internal static ConfigEntry<float> FearCorpseJump;
        /// <summary>
        /// The sight radius for noticing a body, 18 m. The separate 8 m limit in the CorpseRise
        /// description is a fixed figure, not a setting here.
        /// </summary>
        internal static ConfigEntry<float> FearCorpseRange;
        /// <summary>
        /// The continuous rate while the player stands close and looks at a body. It adds to the
        /// one-off CorpseJump rather than replacing it.
        /// </summary>
        internal static ConfigEntry<float> FearCorpseRise;
        /// <summary>
        /// A global gate for the test keys, false by default. The migration resets it only for
        /// files below revision 9, so the off default was pushed once and a later opt-in survives
        /// further bumps.
        /// </summary>
        internal static ConfigEntry<bool> TestKeysEnabled;
        /// <summary>
        /// Bound in section Tools, like every test key. Test-key entries are bound at several
        /// places in Awake, but they all land in one Tools section of the file.
        /// </summary>
        internal static ConfigEntry<Key> ShowMeterKey;
        /// <summary>
        /// The config key is "DumpAudioClipsKey", not the field name. The key string is what is
        /// saved, so renaming it would orphan users' stored values.
        /// </summary>
        internal static ConfigEntry<Key> DumpClipsKey;
        /// <summary>
        /// Default F6. Every default test key is distinct: F2 to F7 and F9 to F12 plus Home, with
        /// F8 reserved for the kill switch.
        /// </summary>
        internal static ConfigEntry<Key> TestFootstepsKey;
        /// <summary>
        /// Default F7. It is described as a plain audibility check for the mod's own sound output.
        /// </summary>
        internal static ConfigEntry<Key> TestBeepKey;
        /// <summary>
        /// Section "Audio", key "Volume". A second entry with key "Volume" lives in section
        /// "Sounds"; BepInEx keys entries by section and key together, so the two do not collide.
        /// The per-event volumes are described as multiplying on top of this one.
        /// </summary>
        internal static ConfigEntry<float> Volume;

        /// <summary>
        /// A red-light test key declared with the RedLight fields but bound into Tools. The
        /// description says holding Shift adds the Avenger.
        /// </summary>
        internal static ConfigEntry<Key> TestRedLightKey;
        /// <summary>
        /// The feature switch, as opposed to RedLightAuto. The descriptions treat Enabled = true
        /// with AutoTrigger = false as manual-only use through the test key.
        /// </summary>
        internal static ConfigEntry<bool> RedLightEnabled;
        /// <summary>
        /// When false, the description limits the event to the test key.
        /// </summary>
        internal static ConfigEntry<bool> RedLightAuto;
        /// <summary>
        /// Field name "MinMeter", config key "MinParanoia". The threshold is on the 0..100 meter,
        /// 60 by default.
        /// </summary>
        internal static ConfigEntry<float> RedLightMinMeter;
        /// <summary>
        /// Minimum gap between red-light events, 300 s, which the description also applies from
        /// game start to the first event.
        /// </summary>
        internal static ConfigEntry<float> RedLightCooldown;
        /// <summary>
        /// Field RedLightChance, key "ChancePerSecond". Worked example: at 0.04 per second, the
        /// expected wait once all conditions hold is 1 / 0.04 = 25 s, and the chance of a start
        /// within 10 s is 1 − 0.96^10 ≈ 0.34.
        /// </summary>
        internal static ConfigEntry<float> RedLightChance;
        /// <summary>
        /// Rolled once per day according to its description. At 0.45 that averages one planned day
        /// in 1 / 0.45 ≈ 2.2. It is not on the migration reset list, so a user's value survives
        /// revision bumps.
        /// </summary>
        internal static ConfigEntry<float> RedLightChancePerRound;
        /// <summary>
        /// Lower bound of the event length, 12 s. The Avenger variant has its own bounds in
        /// AvengerMinSeconds and AvengerMaxSeconds.
        /// </summary>
        internal static ConfigEntry<float> RedLightMinDuration;
        /// <summary>
        /// Upper bound, 20 s. Nothing here checks that it is at least RedLightMinDuration.
        /// </summary>
        internal static ConfigEntry<float> RedLightMaxDuration;
        /// <summary>
        /// Field RedLightCone, key "RevealConeDegrees". It is measured from the screen centre, so
        /// the default of 40 spans 80 degrees edge to edge.
        /// </summary>
        internal static ConfigEntry<float> RedLightCone;
        /// <summary>
        /// A pipe-separated list of phrases. The description limits the characters that can be
        /// drawn and wraps lines longer than about 14 letters. This entry is reset on every
        /// revision bump, so user-written phrases are replaced each time ConfigRevisionNow rises.
        /// </summary>
        internal static ConfigEntry<string> RedLightMessages;
        /// <summary>
        /// Switches the event's sound layers as a group; individual layers have no separate
        /// switches here.
        /// </summary>
        internal static ConfigEntry<bool> RedLightSounds;
        /// <summary>
        /// Multiplies with Audio.Volume: at the defaults 0.7 × 0.8 = 0.56 of full level.
        /// </summary>
        internal static ConfigEntry<float> RedLightVolume;
        /// <summary>
        /// Field RedLightDensity, key "BloodDensity". The described range 0.2..3 is not enforced by
        /// this binding.
        /// </summary>
        internal static ConfigEntry<float> RedLightDensity;
        /// <summary>
        /// Declared after RedLightDensity but bound last in the red-light block. It is described as
        /// client-only, affecting only the local player's view.
        /// </summary>
        internal static ConfigEntry<bool> RedLightBlackout;
        /// <summary>
        /// Field RedLightMap, key "BloodMap". The description names a fallback: when false, blood
        /// appears only around the player at the start of the event.
        /// </summary>
        internal static ConfigEntry<bool> RedLightMap;
        /// <summary>
        /// Described range 0.2..3, with 1 as the default. Like the other ranges, this binding does
        /// not clamp it.
        /// </summary>
        internal static ConfigEntry<float> RedLightBrightness;

        /// <summary>
        /// Terminal test key, default F11, bound into Tools. The description requires the terminal
        /// to be open first.
        /// </summary>
        internal static ConfigEntry<Key> TestTerminalKey;
        /// <summary>
        /// Covers the whole terminal family, including sounds, alert, door lock and lights. It
        /// defaults to false and is on the migration reset list, so each bump turns it back off.
        /// </summary>
        internal static ConfigEntry<bool> TerminalEnabled;
        /// <summary>
        /// When false, the description limits the event to the test key.
        /// </summary>
        internal static ConfigEntry<bool> TerminalAuto;
        /// <summary>
        /// A threshold on the separate "duty tension" value, not on the paranoia meter.
        /// </summary>
        internal static ConfigEntry<float> TerminalMinTension;
        /// <summary>
        /// Field TerminalRise, key "TensionPerSecond". At 1 per second the default threshold of 30
        /// takes 30 s alone at the terminal.
        /// </summary>
        internal static ConfigEntry<float> TerminalRise;
        /// <summary>
        /// Minimum gap, 240 s, which the description also applies from game start.
        /// </summary>
        internal static ConfigEntry<float> TerminalCooldown;
        /// <summary>
        /// The base per-second chance, described as growing with tension; the growth curve is not a
        /// setting here.
        /// </summary>
        internal static ConfigEntry<float> TerminalChance;
        /// <summary>
        /// The share of terminal events that use the turn-around trap; the remaining 0.4 by default
        /// fall to the other messages.
        /// </summary>
        internal static ConfigEntry<float> TerminalTurnChance;
        /// <summary>
        /// Multiplies with Audio.Volume: 0.7 × 0.8 = 0.56 at the defaults.
        /// </summary>
        internal static ConfigEntry<float> TerminalVolume;
        /// <summary>
        /// Field TerminalAmbientEnabled, key "SoundsFromTerminal". It covers sounds heard while
        /// alone on the ship but not at the terminal.
        /// </summary>
        internal static ConfigEntry<bool> TerminalAmbientEnabled;
        /// <summary>
        /// Key "SoundsMinTension". The description ties it to a tension that rises while alone on
        /// the ship.
        /// </summary>
        internal static ConfigEntry<float> TerminalAmbientMinTension;
        /// <summary>
        /// At 0.6 per second, the default threshold of 25 is reached after about 42 s alone on the
        /// ship.
        /// </summary>
        internal static ConfigEntry<float> TerminalAmbientRise;
        /// <summary>
        /// Minimum gap between terminal sounds, 120 s.
        /// </summary>
        internal static ConfigEntry<float> TerminalAmbientCooldown;
        /// <summary>
        /// Described as four times lower while looking straight at the terminal: 0.05 becomes
        /// 0.0125 per second.
        /// </summary>
        internal static ConfigEntry<float> TerminalAmbientChance;
        /// <summary>
        /// The share of ambient terminal events that become the emergency alert, 0.7 by default,
        /// leaving 0.3 for key clicks and knocks.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertShare;
        /// <summary>
        /// How long the WARNING waits for the player, 90 s, with the siren described as repeating
        /// during that time.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertSeconds;
        /// <summary>
        /// Field TerminalAlertLights, key "AlertShipLightsChance". It is a probability, rolled when
        /// the player enters the terminal during the alert.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertLights;
        /// <summary>
        /// Key "AlertLightsReturnSeconds". The description scales it by 0.75 to 1.35: the default 8
        /// gives 6 to 10.8 s after leaving the terminal.
        /// </summary>
        internal static ConfigEntry<float> TerminalAlertLightsDelay;
        /// <summary>
        /// Bound after TerminalAlertLockDoors even though it is declared before it; bind order has
        /// no effect on the values.
        /// </summary>
        internal static ConfigEntry<bool> TerminalAlertMessage;
        /// <summary>
        /// Key "AlertLocksShipDoors". It is described as local to the client, so other players'
        /// doors are unaffected.
        /// </summary>
        internal static ConfigEntry<bool> TerminalAlertLockDoors;
        /// <summary>
        /// Pipe-separated and English only, since the description says the terminal font has no
        /// Cyrillic. It is reset on every revision bump.
        /// </summary>
        internal static ConfigEntry<string> TerminalTurnMessages;
        /// <summary>
        /// A pipe-separated list of messages without the turn trap. It is reset on every revision
        /// bump, like the turn-around list.
        /// </summary>
        internal static ConfigEntry<string> TerminalOtherMessages;

        /// <summary>
        /// Door test key, default F12. The description says a second press brings the door back.
        /// </summary>
        internal static ConfigEntry<Key> TestDoorKey;
        /// <summary>
        /// Defaults to false and is on the migration reset list, so each bump turns it back off.
        /// </summary>
        internal static ConfigEntry<bool> DoorsEnabled;
        /// <summary>
        /// When false, the description limits the door event to the test key.
        /// </summary>
        internal static ConfigEntry<bool> DoorsAuto;
        /// <summary>
        /// Quiet period after game start, 120 s.
        /// </summary>
        internal static ConfigEntry<float> DoorsStartDelay;
        /// <summary>
        /// A threshold on the 0..100 paranoia meter, 35 by default.
        /// </summary>
        internal static ConfigEntry<float> DoorsMinParanoia;
        /// <summary>
        /// Minimum gap between two disappearing doors, 150 s.
        /// </summary>
        internal static ConfigEntry<float> DoorsCooldown;
        /// <summary>
        /// A base chance described as growing with the meter. At 0.05 per second the base expected
        /// wait is 20 s once a suitable door is behind the player.
        /// </summary>
        internal static ConfigEntry<float> DoorsChance;
        /// <summary>
        /// The lower bound of the vanish time, 5 s.
        /// </summary>
        internal static ConfigEntry<float> DoorsMinSeconds;
        /// <summary>
        /// The upper bound, 10 s. The description allows a longer time while the player looks at
        /// the doorway or stands in it.
        /// </summary>
        internal static ConfigEntry<float> DoorsMaxSeconds;
        /// <summary>
        /// Key "RemoveCollision". The description makes it apply only when FillWall is false, so
        /// the two settings interact.
        /// </summary>
        internal static ConfigEntry<bool> DoorsNoCollision;
        /// <summary>
        /// Takes precedence over RemoveCollision when true, per the RemoveCollision description.
        /// Where the doorway cannot be measured, an empty opening remains.
        /// </summary>
        internal static ConfigEntry<bool> DoorsFillWall;
        /// <summary>
        /// Key "FrameOnlyDoorways". It extends the wall fill to doorways that have a frame but no
        /// door.
        /// </summary>
        internal static ConfigEntry<bool> DoorsFrames;

        /// <summary>
        /// The Avenger is described as appearing only inside a red-light event, so RedLight
        /// settings gate it as well.
        /// </summary>
        internal static ConfigEntry<bool> AvengerEnabled;
        /// <summary>
        /// Rolled per automatic red-light event. With both chances at 0.45, the Avenger appears on
        /// 0.45 × 0.45 ≈ 0.20 of days, about one day in five. It is reset on every revision bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerChance;
        /// <summary>
        /// Described as never below 20 s, although nothing in this binding enforces that floor. It
        /// is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerMinSeconds;
        /// <summary>
        /// Default 75 s. It is reset on every bump together with AvengerMinSeconds, so the pair
        /// stays consistent after a migration.
        /// </summary>
        internal static ConfigEntry<float> AvengerMaxSeconds;
        /// <summary>
        /// Key "SpawnMinDistance". Default spawn ring: 14 to 22 m from the player.
        /// </summary>
        internal static ConfigEntry<float> AvengerSpawnMin;
        /// <summary>
        /// Nothing here checks that it exceeds AvengerSpawnMin.
        /// </summary>
        internal static ConfigEntry<float> AvengerSpawnMax;
        /// <summary>
        /// Key "SpawnOutOfSight", false by default. It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<bool> AvengerSpawnHidden;
        /// <summary>
        /// Switches the strike finale. When false, the description promises only a flash.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrike;
        /// <summary>
        /// An int. With the default of 34, strikes add up to 34, 68 and 102, so three strikes
        /// exceed 100 health while one or two do not. It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<int> AvengerStrikeDamage;
        /// <summary>
        /// Declared before StrikeCount but bound last in the strike group. The description gives a
        /// fixed spawn offset of about 2.3 m, which is not a setting here.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrikeFollows;
        /// <summary>
        /// An int, described as 1..6 but not clamped here. It is the ceiling that StrikeByDuration
        /// scales down from.
        /// </summary>
        internal static ConfigEntry<int> AvengerStrikeCount;
        /// <summary>
        /// With the defaults, the description maps event length across the 55..75 s range to 1, 2
        /// or 3 strikes, capped by StrikeCount.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrikeByDuration;
        /// <summary>
        /// When false, the description keeps at least 1 health after each strike.
        /// </summary>
        internal static ConfigEntry<bool> AvengerStrikeLethal;
        /// <summary>
        /// Described as used only when FreezeInLight is false.
        /// </summary>
        internal static ConfigEntry<float> AvengerWatchedSpeed;
        /// <summary>
        /// The base speed while unseen, 3.1 m/s. The description adds 30% during a glitch, giving
        /// about 4.0 m/s. It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerHiddenSpeed;
        /// <summary>
        /// Added to the player's walking speed, capped by ChaseMaxSpeed. For example, a walk of
        /// about 4.5 m/s plus 0.8 gives 5.3 m/s, below the 5.8 cap.
        /// </summary>
        internal static ConfigEntry<float> AvengerChaseMargin;
        /// <summary>
        /// The ceiling on chase speed. The description places it between walking speed (about 4.5)
        /// and running speed (about 8 to 10) so that a running player can escape.
        /// </summary>
        internal static ConfigEntry<float> AvengerChaseMaxSpeed;
        /// <summary>
        /// The catch radius in metres. TeleportMinDistance is described as at least this plus 1.5:
        /// 3.2 + 1.5 = 4.7, under the default minimum of 6.
        /// </summary>
        internal static ConfigEntry<float> AvengerCatchDistance;
        /// <summary>
        /// Described range 0.6..1.6, with 1 meaning about 2.6 m tall.
        /// </summary>
        internal static ConfigEntry<float> AvengerScale;
        /// <summary>
        /// A visual smoke trail toggle.
        /// </summary>
        internal static ConfigEntry<bool> AvengerSmoke;
        /// <summary>
        /// Field AvengerVolume, key "SoundVolume" in section Avenger. It sits in a different
        /// section from other "SoundVolume" keys, so there is no clash. It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerVolume;
        /// <summary>
        /// True by default. When false, the description switches the Avenger to WatchedSpeed
        /// behaviour.
        /// </summary>
        internal static ConfigEntry<bool> AvengerFreezeInLight;
        /// <summary>
        /// Field AvengerFlicker, key "FlashlightGlitch". The description ties teleporting to this
        /// glitch darkness.
        /// </summary>
        internal static ConfigEntry<bool> AvengerFlicker;
        /// <summary>
        /// Key "GlitchMinSeconds". The description halves the pauses when the Avenger is close. It
        /// is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerFlickerMin;
        /// <summary>
        /// The upper pause between glitches, 7 s. It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerFlickerMax;
        /// <summary>
        /// Key "GlitchDarkMinSeconds". The description adds 0.5 to 0.8 s of blinking before the
        /// darkness. It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerFlickerDarkMin;
        /// <summary>
        /// With the defaults, the full dark lasts 0.8 to 1.4 s. At the 3.1 m/s hidden speed, that
        /// lets the Avenger close roughly 2.5 to 4.3 m.
        /// </summary>
        internal static ConfigEntry<float> AvengerFlickerDarkMax;
        /// <summary>
        /// A probability per glitch. The description puts at least 9 s between jumps, a figure that
        /// is not a setting here.
        /// </summary>
        internal static ConfigEntry<float> AvengerTeleportChance;
        /// <summary>
        /// Key "TeleportMinDistance". Default jump ring: 6 to 13 m.
        /// </summary>
        internal static ConfigEntry<float> AvengerTeleportMin;
        /// <summary>
        /// Nothing here checks that it exceeds AvengerTeleportMin.
        /// </summary>
        internal static ConfigEntry<float> AvengerTeleportMax;
        /// <summary>
        /// Reset on every bump. At 0 the description disables the music.
        /// </summary>
        internal static ConfigEntry<float> AvengerMusicVolume;
        /// <summary>
        /// Turns the voice on or off. The description keeps the Avenger silent at the moment it
        /// first appears.
        /// </summary>
        internal static ConfigEntry<bool> AvengerVoiceEnabled;
        /// <summary>
        /// Multiplies on top of SoundVolume and Audio.Volume: 0.7 × 1 × 0.7 = 0.49 at the defaults.
        /// It is reset on every bump.
        /// </summary>
        internal static ConfigEntry<float> AvengerVoiceVolume;
        /// <summary>
        /// Described as having effect only in builds that embed a recording.
        /// </summary>
        internal static ConfigEntry<bool> AvengerUseRecording;
        /// <summary>
        /// The lower bound between cries, 9 s.
        /// </summary>
        internal static ConfigEntry<float> AvengerVoiceMin;
        /// <summary>
        /// Between cries the pause spans 9 to 16 s with the defaults.
        /// </summary>
        internal static ConfigEntry<float> AvengerVoiceMax;

        /// <summary>
        /// Radio test key, default Home, bound into Tools. The description says a second press
        /// interrupts the current broadcast.
        /// </summary>
        internal static ConfigEntry<Key> TestRadioKey;
        /// <summary>
        /// Defaults to false and is on the migration reset list, so each bump turns it back off.
        /// </summary>
        internal static ConfigEntry<bool> RadioEnabled;
        /// <summary>
        /// When false, the description limits broadcasts to the test key.
        /// </summary>
        internal static ConfigEntry<bool> RadioAuto;
        /// <summary>
        /// Quiet period after game start, 180 s.
        /// </summary>
        internal static ConfigEntry<float> RadioStartDelay;
        /// <summary>
        /// The floor on the meter. The description says individual scenarios use higher thresholds
        /// that are not settings here.
        /// </summary>
        internal static ConfigEntry<float> RadioMinParanoia;
        /// <summary>
        /// Minimum gap between broadcasts, 420 s.
        /// </summary>
        internal static ConfigEntry<float> RadioCooldown;
        /// <summary>
        /// A base chance described as growing with the meter. The base expected wait is 1 / 0.02 =
        /// 50 s.
        /// </summary>
        internal static ConfigEntry<float> RadioChance;
        /// <summary>
        /// Multiplies with Audio.Volume: 0.7 × 0.8 = 0.56 at the defaults.
        /// </summary>
        internal static ConfigEntry<float> RadioVolume;
        /// <summary>
        /// Turns on the subtitle text, which the description says carries the meaning of the
        /// broadcast.
        /// </summary>
        internal static ConfigEntry<bool> RadioSubtitles;
        /// <summary>
        /// Described as applying only to automatic broadcasts; the test key ignores it.
        /// </summary>
        internal static ConfigEntry<bool> RadioRequireWalkie;
        /// <summary>
        /// Field RadioDisabled, key "DisabledScenarios". It holds a pipe-separated list of scenario
        /// names from the description.
        /// </summary>
        internal static ConfigEntry<string> RadioDisabled;

        /// <summary>
        /// Field TestEventKey, key "TestNextSoundKey", default F2. The description says it ignores
        /// the meter and cooldowns.
        /// </summary>
        internal static ConfigEntry<Key> TestEventKey;
        /// <summary>
        /// Field AuditionKey, key "AuditionNextClipKey", default F4. It pairs with BanClipKey.
        /// </summary>
        internal static ConfigEntry<Key> AuditionKey;
        /// <summary>
        /// Default F3. The description has it act on the clip last played by the F4 audition key.
        /// </summary>
        internal static ConfigEntry<Key> BanClipKey;
        /// <summary>
        /// The switch for phantom sounds. It is separate from SoundsAmbient.
        /// </summary>
        internal static ConfigEntry<bool> SoundsEnabled;
        /// <summary>
        /// When false, the description limits sounds to the test keys.
        /// </summary>
        internal static ConfigEntry<bool> SoundsAuto;
        /// <summary>
        /// Quiet period after game start, 90 s.
        /// </summary>
        internal static ConfigEntry<float> SoundsStartDelay;
        /// <summary>
        /// A gap shared across every phantom sound, 35 s.
        /// </summary>
        internal static ConfigEntry<float> SoundsGlobalCooldown;
        /// <summary>
        /// Multiplies with Audio.Volume: 0.7 × 1 = 0.7 at the defaults.
        /// </summary>
        internal static ConfigEntry<float> SoundsVolume;
        /// <summary>
        /// Key "ChancePerSecondAtLowParanoia". The expected wait at 0.02 per second is 50 s.
        /// </summary>
        internal static ConfigEntry<float> SoundsChanceMin;
        /// <summary>
        /// Key "ChancePerSecondAtMaxParanoia". At 0.1 per second the expected wait drops to 10 s.
        /// </summary>
        internal static ConfigEntry<float> SoundsChanceMax;
        /// <summary>
        /// A pipe-separated list of event names. The description says two older names still map to
        /// their newer events.
        /// </summary>
        internal static ConfigEntry<string> SoundsDisabledEvents;
        /// <summary>
        /// A pipe-separated blacklist. It is not on the migration reset list, so banned clips
        /// survive revision bumps.
        /// </summary>
        internal static ConfigEntry<string> SoundsBannedClips;
        /// <summary>
        /// Key "OutdoorNightDanger". It is a threshold on the same 0..1 day danger that
        /// OutdoorSafeUntil and OutdoorFullAt shape.
        /// </summary>
        internal static ConfigEntry<float> SoundsNightDanger;
        /// <summary>
        /// Key "ShipChanceScale". The default 0.5 halves the per-second chance aboard: 0.1 becomes
        /// 0.05 at full meter.
        /// </summary>
        internal static ConfigEntry<float> SoundsShipChance;
        /// <summary>
        /// Field SoundsAmbient, key "AmbientEnabled". It is described as playing only while the
        /// player is alone.
        /// </summary>
        internal static ConfigEntry<bool> SoundsAmbient;
        /// <summary>
        /// The lower pause between ambient sounds, 22 s, described as shortening at a high meter.
        /// </summary>
        internal static ConfigEntry<float> SoundsAmbientMin;
        /// <summary>
        /// With the defaults, the pause spans 22 to 55 s.
        /// </summary>
        internal static ConfigEntry<float> SoundsAmbientMax;
        /// <summary>
        /// Multiplies with Sounds.Volume and, through it, Audio.Volume: 0.5 × 1 × 0.7 = 0.35 at the
        /// defaults.
        /// </summary>
        internal static ConfigEntry<float> SoundsAmbientVolume;

        /// <summary>
        /// Relative weight for game clips. A weight of 0 is described as removing a source
        /// entirely.
        /// </summary>
        internal static ConfigEntry<float> PoolGameWeight;
        /// <summary>
        /// Half the default game and user weights, so synthesized sounds are picked less often than
        /// either of the other sources.
        /// </summary>
        internal static ConfigEntry<float> PoolSynthWeight;
        /// <summary>
        /// Applies only when user files exist and PoolUserEnabled is true.
        /// </summary>
        internal static ConfigEntry<float> PoolUserWeight;
        /// <summary>
        /// Key "UserSounds". It is a separate on/off switch next to the user weight.
        /// </summary>
        internal static ConfigEntry<bool> PoolUserEnabled;

        /// <summary>
        /// Turns on periodic logging of the meter.
        /// </summary>
        internal static ConfigEntry<bool> LogMeter;
        /// <summary>
        /// Key "LogIntervalSeconds", 5 s by default. The value is stored as typed, including 0.
        /// </summary>
        internal static ConfigEntry<float> LogInterval;

        // Поточна ревізія типових значень. Коли вона збільшується (важливі зміни поведінки),
        // при запуску мод один раз скидає старі налаштування на нові типові значення
        // (1.0.2: один напис на день з шансом AvengerChance 0.45, тестові клавіші вимкнені).
        private const int ConfigRevisionNow = 11;

        /// <summary>
        /// Copies the entry's DefaultValue, the default passed to Config.Bind, into its value
        /// through the untyped BoxedValue. That lets one helper serve string, float, bool, int and
        /// Key entries alike. Awake writes the results to disk with a single Config.Save after all
        /// resets. The null check only skips a field that has not been bound.
        /// </summary>
        private static void ResetToDefault(ConfigEntryBase entry)
        {
            if (entry != null) entry.BoxedValue = entry.DefaultValue;
        }

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component. The order inside
        /// matters: Log first, then every Bind so the migration has entries to reset, then the
        /// save, and the director last. Unity runs a component's Awake inside AddComponent, so
        /// anything the director reads at that moment already sees the migrated values.
        /// </summary>
        private void Awake()
        {
            // Logger is the log source BaseUnityPlugin provides for this plugin. Exposing it
            // statically lets other classes log without a plugin reference.
            Log = Logger;

            // Config.Bind returns the value already stored in the file under this section and key,
            // or writes the default if none is stored. The description becomes the comment above
            // the entry in the file. The key string, not the field name, identifies the setting.
            Enabled = Config.Bind("General", "Enabled", true, "Головний вимикач мода.");
            KillSwitchKey = Config.Bind("General", "KillSwitchKey", Key.F8,
                "Гаряча клавіша: тимчасово вимкнути/увімкнути ефекти (на випадок, якщо стало занадто жорстко).");

            AloneDistance = Config.Bind("Paranoia", "AloneDistance", 35f,
                "Якщо жоден живий гравець не ближче цієї відстані (метри) - вважаємо, що ти сам.");
            RisePerSecond = Config.Bind("Paranoia", "RisePerSecond", 0.35f,
                "Наскільки росте шкала (0..100) за секунду, поки ти сам. 0.35 = приблизно 5 хвилин до максимуму надворі вночі (до 0.13.0 було 0.8). Всередині комплексу множиться на FactoryMultiplier.");
            FactoryMultiplier = Config.Bind("Paranoia", "FactoryMultiplier", 1.6f,
                "Множник росту шкали всередині комплексу: 0.35 x 1.6 = ~0.56 за секунду, приблизно 3 хвилини до максимуму (до 0.13.0 було 0.8 x 1.5 = 1.2, тобто ~1.5 хвилини).");
            OutdoorSafeUntil = Config.Bind("Paranoia", "OutdoorSafeUntil", 0.55f,
                "Частка доби (0 = початок дня, 1 = опівніч), до якої надворі безпечно: шкала не росте, а повільно спадає. 0.55 приблизно відповідає 16-17 годині ігрового часу. Всередині комплексу не діє.");
            OutdoorFullAt = Config.Bind("Paranoia", "OutdoorFullAt", 0.8f,
                "Частка доби, з якої надворі шкала росте на повну швидкість (вечір і ніч). Між OutdoorSafeUntil і цим значенням ріст плавно збільшується. 0.8 приблизно відповідає 20-21 годині.");
            OutdoorDayFall = Config.Bind("Paranoia", "OutdoorDayFall", 0.5f,
                "Удень надворі (коли безпечно) шкала спадає зі швидкістю FallPerSecond x це число. 0 = удень надворі шкала просто не росте й не спадає.");
            ShipOpenDoorRise = Config.Bind("Paranoia", "ShipOpenDoorRise", 1f,
                "На кораблі ввечері й уночі, коли ти сам і двері корабля ВІДЧИНЕНІ, шкала росте як надворі (RisePerSecond x небезпека доби) x це число. Зачинив двері, і шкала спадає. Удень на кораблі завжди безпечно. 0 = на кораблі шкала ніколи не росте.");
            FallPerSecond = Config.Bind("Paranoia", "FallPerSecond", 4f,
                "Наскільки падає шкала за секунду, коли ти на кораблі або поруч з іншими.");
            EventGapSeconds = Config.Bind("Paranoia", "EventGapSeconds", 20f,
                "Мінімальна пауза (секунди) між автоматичними подіями: поки щось триває і ще стільки секунд після цього нові автоматичні події не стартують (захист від серії подій підряд). 0 = без паузи.");

            FearEnabled = Config.Bind("Fear", "Enabled", false,
                "Страх від справжніх монстрів і трупів (з 0.13.0). З 0.14.1 ВИМКНЕНО за замовчуванням, поки не перевірено в грі. false = шкала реагує лише на те, що ти сам і де ти.");
            FearMonsterRange = Config.Bind("Fear", "MonsterRange", 22f,
                "На якій відстані (метри) монстр поруч підіймає шкалу. Нешкідливі (Docile Locust Bees, Manticoil) і монстри в іншому середовищі (він надворі, а ти в комплексі) не враховуються.");
            FearMonsterRise = Config.Bind("Fear", "MonsterRise", 3f,
                "Наскільки росте шкала за секунду, коли монстр зовсім поруч і добре видно (спадає з відстанню; поза видимістю втричі слабше).");
            FearChaseRise = Config.Bind("Fear", "ChaseRise", 5f,
                "Додатковий ріст шкали за секунду, поки монстр переслідує саме тебе.");
            FearAfterChaseSeconds = Config.Bind("Fear", "AfterChaseSeconds", 60f,
                "Скільки секунд після погоні (або близької зустрічі) шкала ще росте: відчуття, що він десь поруч. Діє, лише коли ти сам.");
            FearAfterChaseRise = Config.Bind("Fear", "AfterChaseRise", 0.6f,
                "Наскільки росте шкала за секунду в цей післяпогонний час.");
            FearBlocksEvents = Config.Bind("Fear", "BlocksEvents", true,
                "true = поки монстр переслідує тебе або дивиться на тебе зблизька, автоматичні події мода не стартують: під час справжньої небезпеки мають лунати лише справжні звуки.");
            FearCorpseJump = Config.Bind("Fear", "CorpseJump", 12f,
                "На скільки стрибає шкала, коли ти вперше бачиш тіло загиблого товариша (один раз на тіло за раунд). 0 = не реагує.");
            FearCorpseRange = Config.Bind("Fear", "CorpseRange", 18f,
                "З якої відстані (метри) тіло вважається побаченим (воно має бути в полі зору без перешкод).");
            FearCorpseRise = Config.Bind("Fear", "CorpseRise", 1f,
                "Наскільки росте шкала за секунду, поки ти стоїш ближче 8 м і дивишся на тіло.");

            TestKeysEnabled = Config.Bind("Tools", "TestKeysEnabled", false,
                "Чи працюють тестові клавіші (F2-F7, F9-F12, Insert, Home). false = усі вони вимкнені (для звичайної гри, так за замовчуванням); true = для тестів; клавіша аварійного вимикача (General.KillSwitchKey) працює завжди. Будь-яку клавішу можна вимкнути окремо, виставивши None.");
            ShowMeterKey = Config.Bind("Tools", "ShowMeterKey", Key.F10,
                "Показати поточне значення шкали параної підказкою на екрані (для тестів).");
            DumpClipsKey = Config.Bind("Tools", "DumpAudioClipsKey", Key.F9,
                "Записати список усіх аудіо-кліпів гри у BepInEx/config/ParanoiaMod_AudioClips.txt.");
            TestFootstepsKey = Config.Bind("Tools", "TestFootstepsKey", Key.F6,
                "Тест: кроки за спиною, що наближаються і замовкають, коли обернешся.");
            TestBeepKey = Config.Bind("Tools", "TestBeepKey", Key.F7,
                "Тест: короткий звуковий сигнал (перевірка, що звук мода взагалі чути).");
            Volume = Config.Bind("Audio", "Volume", 0.7f, "Гучність звуків мода (0..1).");

            TestRedLightKey = Config.Bind("Tools", "TestRedLightKey", Key.F5,
                "Тест: запустити/зупинити подію \"червоний ліхтарик\" (ліхтарик має бути увімкнений). З Shift - з Кривавим месником.");
            RedLightEnabled = Config.Bind("RedLight", "Enabled", true,
                "Увімкнути подію \"червоний ліхтарик\".");
            RedLightAuto = Config.Bind("RedLight", "AutoTrigger", true,
                "Чи запускається подія сама (за шкалою параної). Якщо false - лише вручну клавішею тесту.");
            RedLightMinMeter = Config.Bind("RedLight", "MinParanoia", 60f,
                "Мінімальне значення шкали параної (0..100), з якого подія взагалі можлива.");
            RedLightCooldown = Config.Bind("RedLight", "CooldownSeconds", 300f,
                "Мінімум секунд між подіями (і після запуску гри до першої).");
            RedLightChancePerRound = Config.Bind("RedLight", "ChancePerRound", 0.45f,
                "Шанс, що в цей день (раунд) буде автоматичний червоний ліхтарик (0..1). Кидок раз на початку дня. 0.45 = у середньому раз на ~2.2 дня; 0 = ніколи сам. Подія стартує, коли виконані умови нижче (шкала, сам, у комплексі, ліхтарик увімкнений); якщо за день умов не було, вона чекає наступного разу.");
            RedLightChance = Config.Bind("RedLight", "ChancePerSecond", 0.04f,
                "Коли подію на сьогодні заплановано і всі умови виконані: шанс запуску щосекунди (0.04 = 4%).");
            RedLightMinDuration = Config.Bind("RedLight", "MinDurationSeconds", 12f,
                "Мінімальна тривалість події, секунд.");
            RedLightMaxDuration = Config.Bind("RedLight", "MaxDurationSeconds", 20f,
                "Максимальна тривалість події, секунд.");
            RedLightCone = Config.Bind("RedLight", "RevealConeDegrees", 40f,
                "Кут конуса (градуси від центру екрана), в якому проявляються сліди.");
            RedLightMessages = Config.Bind("RedLight", "Messages",
                "TURN AROUND|RUN|HE SEES YOU|YOU ARE NOT ALONE|BEHIND YOU|LEAVE|DONT LOOK BACK|HE IS HERE",
                "Написи кров'ю на стінах через |. За замовчуванням лише англійська. Підтримуються великі літери латиниці та кирилиці, цифри ні, з розділових: ! ? . ' -. Інші символи пропускаються. Один напис = один рядок до ~14 літер, довші переносяться на два рядки.");
            RedLightSounds = Config.Bind("RedLight", "Sounds", true,
                "Звуковий супровід події: гул, серцебиття, тріск ліхтарика, дихання за спиною, далекий грюк у кінці.");
            RedLightVolume = Config.Bind("RedLight", "SoundVolume", 0.8f,
                "Гучність звуків цієї події (0..1), додатково до загальної Audio.Volume.");
            RedLightDensity = Config.Bind("RedLight", "BloodDensity", 1f,
                "Скільки крові в комплексі: 1 = звичайно, 2 = вдвічі більше, 0.5 = вдвічі менше (0.2..3). Впливає на кількість слідів і на те, наскільки густо вони розкидані по карті.");
            RedLightMap = Config.Bind("RedLight", "BloodMap", true,
                "Генерувати невидиму карту слідів по всьому комплексу (раз за раунд, коли заходиш усередину). Під час події промінь проявляє те, що вже лежить на карті. Якщо false, кров з'являється лише навколо тебе на початку події.");
            RedLightBrightness = Config.Bind("RedLight", "Brightness", 1f,
                "Яскравість слідів у промені (0.2..3). 1 = темно-червона кров, яка в центрі променя читається як кров, а не чорна пляма; менше = темніше, більше = яскравіше. Якщо здається, що кров світиться, зменш; якщо чорна, збільш.");
            RedLightBlackout = Config.Bind("RedLight", "Blackout", true,
                "Під час події гасити все світло комплексу (лише в тебе на клієнті): лишається тільки червоний ліхтарик.");

            TestTerminalKey = Config.Bind("Tools", "TestTerminalKey", Key.F11,
                "Тест: запустити/зупинити подію \"одержимий термінал\" (спершу відкрий термінал на кораблі).");
            TerminalEnabled = Config.Bind("Terminal", "Enabled", false,
                "Увімкнути подію \"одержимий термінал\" (разом із звуками від термінала, екстреним повідомленням, замиканням дверей корабля й світлом). З 0.14.1 ВИМКНЕНО за замовчуванням, поки не перевірено в грі.");
            TerminalAuto = Config.Bind("Terminal", "AutoTrigger", true,
                "Чи запускається подія сама. Якщо false - лише вручну клавішею тесту.");
            TerminalMinTension = Config.Bind("Terminal", "MinTension", 30f,
                "Мінімальна \"напруга чергування\" (0..100), з якої подія можлива. Напруга росте, поки ти сам за терміналом на кораблі.");
            TerminalRise = Config.Bind("Terminal", "TensionPerSecond", 1f,
                "Наскільки росте напруга за секунду, поки ти сам за терміналом (інші гравці далі за Paranoia.AloneDistance).");
            TerminalCooldown = Config.Bind("Terminal", "CooldownSeconds", 240f,
                "Мінімум секунд між подіями (і після запуску гри до першої).");
            TerminalChance = Config.Bind("Terminal", "ChancePerSecond", 0.04f,
                "Базовий шанс запуску щосекунди, коли всі умови виконані (росте разом з напругою).");
            TerminalTurnChance = Config.Bind("Terminal", "TurnAroundChance", 0.6f,
                "Яка частка подій - повідомлення \"обернись\" з пасткою: якщо різко розвернешся, за спиною щось пролунає (0..1).");
            TerminalVolume = Config.Bind("Terminal", "SoundVolume", 0.8f,
                "Гучність звуків цієї події (0..1), додатково до загальної Audio.Volume.");
            TerminalAmbientEnabled = Config.Bind("Terminal", "SoundsFromTerminal", true,
                "Страшні звуки з боку термінала, коли ти сам на кораблі, але НЕ за терміналом (наприклад, дивишся камери).");
            TerminalAmbientMinTension = Config.Bind("Terminal", "SoundsMinTension", 25f,
                "Мінімальна напруга (0..100), з якої термінал може подати звук. Росте, поки ти сам на кораблі.");
            TerminalAmbientRise = Config.Bind("Terminal", "SoundsTensionPerSecond", 0.6f,
                "Наскільки росте ця напруга за секунду, поки ти сам на кораблі (екіпаж далі за Paranoia.AloneDistance).");
            TerminalAmbientCooldown = Config.Bind("Terminal", "SoundsCooldownSeconds", 120f,
                "Мінімум секунд між звуками термінала (і після запуску гри до першого).");
            TerminalAmbientChance = Config.Bind("Terminal", "SoundsChancePerSecond", 0.05f,
                "Базовий шанс звуку щосекунди, коли всі умови виконані. Якщо дивишся прямо на термінал, шанс у 4 рази менший.");
            TerminalAlertShare = Config.Bind("Terminal", "AlertShare", 0.7f,
                "Яка частка таких подій - \"екстрене повідомлення\": ворожа сирена, червоний напис WARNING на екрані термінала, лампа термінала пульсує червоним (0..1). Решта - клацання клавіш і стуки.");
            TerminalAlertSeconds = Config.Bind("Terminal", "AlertSeconds", 90f,
                "Скільки секунд напис WARNING чекає, поки ти зайдеш у термінал. Сирена за цей час повторюється.");
            TerminalAlertLights = Config.Bind("Terminal", "AlertShipLightsChance", 0.5f,
                "Шанс, що в момент, коли ти заходиш у термінал, поки висів напис WARNING, гасне світло на кораблі (лише в тебе на клієнті) (0..1). 0 = ніколи. Світло вмикається ПІСЛЯ виходу з термінала, див. AlertLightsReturnSeconds.");
            TerminalAlertLightsDelay = Config.Bind("Terminal", "AlertLightsReturnSeconds", 8f,
                "Через скільки секунд ПІСЛЯ виходу з термінала світло на кораблі знову вмикається (мерехтить і вмикається). Реально від 0.75 до 1.35 від цього значення. 0 = одразу.");
            TerminalAlertLockDoors = Config.Bind("Terminal", "AlertLocksShipDoors", true,
                "Під час екстреного повідомлення двері корабля зачиняються (лише в тебе на клієнті) і не відкриваються кнопкою, тож вийти з корабля не вийде. Відкриваються через кілька секунд після того, як повернулось світло, або коли сигнал затих.");
            TerminalAlertMessage = Config.Bind("Terminal", "AlertShowsMessage", true,
                "Коли заходиш у термінал, поки висів напис WARNING, на екрані друкується повідомлення (можливо, з пасткою \"обернись\").");
            TerminalTurnMessages = Config.Bind("Terminal", "TurnAroundMessages",
                "TURN AROUND|THEY ARE BEHIND YOU|LOOK BEHIND YOU|DON'T LOOK AT THE SCREEN|HE IS STANDING BEHIND YOU",
                "Повідомлення \"обернись\" через |. Шрифт термінала гри не має кирилиці, тож пиши англійською.");
            TerminalOtherMessages = Config.Bind("Terminal", "OtherMessages",
                "RUN|LEAVE THE SHIP|YOU ARE NOT ALONE ON BOARD|SIGNAL LOST|THE CREW IS ALREADY GONE|WHY ARE YOU STILL HERE",
                "Інші повідомлення через | (без пастки з поворотом).");

            TestDoorKey = Config.Bind("Tools", "TestDoorKey", Key.F12,
                "Тест: найближчі двері (до 18 м) зникають на кілька секунд, навіть якщо дивишся на них. Працює в комплексі. Повторне натискання повертає двері.");
            DoorsEnabled = Config.Bind("Doors", "Enabled", false,
                "Увімкнути двері, що зникають за спиною. З версії 0.10.9 вимкнено за замовчуванням: мод ненадійно підбирає текстуру стіни на місці дверей (часто виходить темна плита). Код лишається, можна ввімкнути на власний ризик.");
            DoorsAuto = Config.Bind("Doors", "AutoTrigger", true,
                "Чи зникають двері самі (за шкалою параної). Якщо false - лише вручну клавішею тесту.");
            DoorsStartDelay = Config.Bind("Doors", "StartDelaySeconds", 120f,
                "Скільки секунд після запуску гри двері не зникають.");
            DoorsMinParanoia = Config.Bind("Doors", "MinParanoia", 35f,
                "Мінімальне значення шкали параної (0..100), з якого двері можуть зникнути.");
            DoorsCooldown = Config.Bind("Doors", "CooldownSeconds", 150f,
                "Мінімум секунд між двома зникненнями дверей.");
            DoorsChance = Config.Bind("Doors", "ChancePerSecond", 0.05f,
                "Базовий шанс щосекунди, поки є підходящі двері (ти щойно пройшов повз них і вони за спиною). Росте разом зі шкалою.");
            DoorsMinSeconds = Config.Bind("Doors", "MinSeconds", 5f,
                "Мінімум секунд, на які двері зникають.");
            DoorsMaxSeconds = Config.Bind("Doors", "MaxSeconds", 10f,
                "Максимум секунд, на які двері зникають. Якщо ти в цей час дивишся на пройом або стоїш у ньому, двері повертаються пізніше.");
            DoorsNoCollision = Config.Bind("Doors", "RemoveCollision", true,
                "Поки двері зникли, прибирати в них і колізію (щоб можна було пройти крізь порожній пройом, а не вдаритись об невидиму стіну). Лише в тебе на клієнті. Діє, лише якщо FillWall = false.");
            DoorsFillWall = Config.Bind("Doors", "FillWall", true,
                "Замість зниклих дверей з'являється суцільна стіна (плита з матеріалом сусідньої стіни, з колізією). Якщо мод не зміг визначити пройом, лишається порожній пройом. Лише в тебе на клієнті.");
            DoorsFrames = Config.Bind("Doors", "FrameOnlyDoorways", true,
                "Так само закладати стіною пройоми без дверей, де є лише дверна рама (мод помічає їх, коли ти проходиш крізь них). Лише в тебе на клієнті.");

            AvengerEnabled = Config.Bind("Avenger", "Enabled", true,
                "Увімкнути \"Кривавого месника\": 3D-силует з червоними очима й усмішкою, що переслідує тебе під час червоного ліхтарика. Тест: Shift+F5.");
            AvengerChance = Config.Bind("Avenger", "Chance", 0.45f,
                "Яка частка автоматичних подій \"червоний ліхтарик\" відбувається з месником (0..1). 0.45 при RedLight.ChancePerRound 0.45 = месник у середньому раз на ~5 днів. Клавіша F5 запускає звичайну подію без месника, Shift+F5 завжди з ним.");
            AvengerMinSeconds = Config.Bind("Avenger", "MinSeconds", 55f,
                "Мінімальна тривалість події з месником, секунд (не менше 20).");
            AvengerMaxSeconds = Config.Bind("Avenger", "MaxSeconds", 75f,
                "Максимальна тривалість події з месником, секунд.");
            AvengerSpawnMin = Config.Bind("Avenger", "SpawnMinDistance", 14f,
                "Мінімальна відстань від тебе, на якій він з'являється (метри).");
            AvengerSpawnMax = Config.Bind("Avenger", "SpawnMaxDistance", 22f,
                "Максимальна відстань від тебе, на якій він з'являється (метри).");
            AvengerSpawnHidden = Config.Bind("Avenger", "SpawnOutOfSight", false,
                "true = месник з'являється поза твоїм полем зору, за кутом (де шлях до тебе довший за пряму), і кричить, коли побачить тебе. false = старий режим: з'являється на очах там, куди ти дивишся. Якщо підходящого місця за кутом нема, береться найкраще з тих, що є.");
            AvengerStrike = Config.Bind("Avenger", "Strike", true,
                "Удар у розв'язці: коли месник наздогнав, він робить ривок і б'є рукою (глухий удар і урон), а потім розсипається димом, \"телепортується\" і полює знову, поки не використає всі удари полювання (див. StrikeCount). false = без ударів, лише спалах.");
            AvengerStrikeCount = Config.Bind("Avenger", "StrikeCount", 3,
                "Найбільше ударів за одне полювання (1..6). Удари окремі: вдарив, зник, з'явився деінде, знайшов знову, вдарив. Скільки їх буде насправді, залежить від довжини події (див. StrikeByDuration): від 1 до цього числа.");
            AvengerStrikeByDuration = Config.Bind("Avenger", "StrikeByDuration", true,
                "true = кількість ударів залежить від довжини цієї події (вона випадкова між [Avenger] MinSeconds і MaxSeconds): коротка = 1 удар, середня = 2, найдовша = 3 (до StrikeCount). false = завжди рівно StrikeCount ударів.");
            AvengerStrikeDamage = Config.Bind("Avenger", "StrikeDamage", 34,
                "Скільки здоров'я забирає один удар (0..100). 34 = три удари вбивають гравця зі 100 здоров'я (1 удар = 34, 2 = 68, 3 = 102); коротка подія з 1-2 ударами не вбиває. Для м'якшого варіанту постав 25 (до 75 за полювання). StrikeLethal = false лишає після удару щонайменше 1 здоров'я. 0 = без урону. Урон зараховує сама гра (як від звичайного монстра), тож його бачать і інші гравці.");
            AvengerStrikeLethal = Config.Bind("Avenger", "StrikeLethal", true,
                "true = удари можуть вбити (смертельна подія). false = удар ніколи не вбиває: після нього лишається щонайменше 1 здоров'я.");
            AvengerStrikeFollows = Config.Bind("Avenger", "StrikeFollows", true,
                "true = якщо в темряві розв'язки ти відбіг, у мить спалаху месник з'являється перед тобою (на ~2.3 м) і б'є: від удару не втечеш. false = він б'є з того місця, де зупинився, тож можна відбігти й удар промахнеться.");
            AvengerWatchedSpeed = Config.Bind("Avenger", "WatchedSpeed", 1.2f,
                "Швидкість, м/с, поки ти на нього дивишся (він повзе й іноді завмирає). Діє лише при FreezeInLight = false.");
            AvengerHiddenSpeed = Config.Bind("Avenger", "HiddenSpeed", 3.1f,
                "Базова швидкість, м/с, коли він поза променем ліхтарика або ліхтарик вимкнений, а гравець стоїть. Коли гравець іде, месник швидший за нього на ChaseMargin; коли біжить, швидкість обмежує ChaseMaxSpeed. Під час збою ліхтарика ще на 30% швидше. Якщо інакше він не встигне до розв'язки, швидкість збільшується сама, але не більше ChaseMaxSpeed.");
            AvengerChaseMargin = Config.Bind("Avenger", "ChaseMargin", 0.8f,
                "На скільки м/с месник швидший за гравця, що йде (щоб наздоганяти й обганяти того, хто просто йде). Гравця, що біжить, він не наздожене, бо упирається в ChaseMaxSpeed.");
            AvengerChaseMaxSpeed = Config.Bind("Avenger", "ChaseMaxSpeed", 5.8f,
                "Найбільша швидкість погоні, м/с. Має бути більшою за швидкість ходьби гравця (близько 4.5) і меншою за швидкість бігу (близько 8-10), тоді від месника можна втекти бігом.");
            AvengerCatchDistance = Config.Bind("Avenger", "CatchDistance", 3.2f,
                "Відстань, на якій він \"наздоганяє\": ліхтарик гасне й настає розв'язка (метри).");
            AvengerScale = Config.Bind("Avenger", "Scale", 1f,
                "Розмір фігури (0.6..1.6). 1 = близько 2.6 м заввишки.");
            AvengerSmoke = Config.Bind("Avenger", "Smoke", true,
                "Чорний дим, що йде від фігури й лишається шлейфом позаду.");
            AvengerVolume = Config.Bind("Avenger", "SoundVolume", 1f,
                "Гучність звуків месника (0..1), додатково до загальної Audio.Volume. 0 = без звуку.");
            AvengerFreezeInLight = Config.Bind("Avenger", "FreezeInLight", true,
                "Поки на месника падає червоне світло твого ліхтарика (він у промені), він стоїть на місці. Щойно він поза променем, іде до тебе. false = старий режим: повзе, поки дивишся на нього (див. WatchedSpeed).");
            AvengerFlicker = Config.Bind("Avenger", "FlashlightGlitch", true,
                "Ліхтарик час від часу збоїть: блимає й на мить гасне (частіше, чим ближче месник). У цій темряві він може телепортуватись (див. TeleportChance).");
            AvengerFlickerMin = Config.Bind("Avenger", "GlitchMinSeconds", 3f,
                "Найменша пауза між збоями ліхтарика, секунд (коли месник далеко; близько паузи вдвічі коротші).");
            AvengerFlickerMax = Config.Bind("Avenger", "GlitchMaxSeconds", 7f,
                "Найбільша пауза між збоями ліхтарика, секунд.");
            AvengerFlickerDarkMin = Config.Bind("Avenger", "GlitchDarkMinSeconds", 0.8f,
                "Найкоротша повна темрява під час збою ліхтарика, секунд (перед нею ліхтарик ще 0.5-0.8 с блимає). У цій темряві месник іде до тебе, тож що довша вона, то ближче він підійде.");
            AvengerFlickerDarkMax = Config.Bind("Avenger", "GlitchDarkMaxSeconds", 1.4f,
                "Найдовша повна темрява під час збою ліхтарика, секунд.");
            AvengerTeleportChance = Config.Bind("Avenger", "TeleportChance", 0.5f,
                "Імовірність (0..1), що під час збою ліхтарика месник перестрибне в інше місце. 0 = ніколи. Між стрибками щонайменше 9 секунд.");
            AvengerTeleportMin = Config.Bind("Avenger", "TeleportMinDistance", 6f,
                "Найменша відстань від тебе, на яку він може перестрибнути (метри). Не менша за CatchDistance + 1.5.");
            AvengerTeleportMax = Config.Bind("Avenger", "TeleportMaxDistance", 13f,
                "Найбільша відстань від тебе, на яку він може перестрибнути (метри). Бажані місця: за кутом, поза полем зору.");
            AvengerMusicVolume = Config.Bind("Avenger", "MusicVolume", 1f,
                "Гучність зловісної музики події з месником (0..1), додатково до загальної Audio.Volume. 0 = без музики.");
            AvengerVoiceEnabled = Config.Bind("Avenger", "VoiceEnabled", true,
                "Голос месника (синтезований кодом, без чужих записів). Гарчання, що переходить у крик, лунає, коли месник помітив гравця (ти потрапив у його поле зору), далі гарчання й крики раз на кілька секунд, поки він іде до тебе в темряві, і крик у мить розв'язки. При самій появі він мовчить. false = без голосу.");
            AvengerVoiceVolume = Config.Bind("Avenger", "VoiceVolume", 0.7f,
                "Гучність голосу месника (0..1), додатково до SoundVolume й загальної Audio.Volume.");
            AvengerUseRecording = Config.Bind("Avenger", "UseRecording", false,
                "Лише для особистої збірки (INSTALL.bat), де в мод вшито власний запис Audio/avenger_voice.wav: true = замість синтезованого голосу лунає цей запис. У збірці для Thunderstore запису нема, тому там параметр нічого не міняє.");
            AvengerVoiceMin = Config.Bind("Avenger", "VoiceMinSeconds", 9f,
                "Найменша пауза між криками, поки він іде до тебе, секунд.");
            AvengerVoiceMax = Config.Bind("Avenger", "VoiceMaxSeconds", 16f,
                "Найбільша пауза між криками після того, як він тебе помітив, секунд.");

            TestRadioKey = Config.Bind("Tools", "TestRadioKey", Key.Home,
                "Тест: фальшива радіопередача (наступний сценарій по колу). Працює завжди, навіть без рації в інвентарі. Повторне натискання під час передачі її перериває.");
            RadioEnabled = Config.Bind("Radio", "Enabled", false,
                "З 0.14.1 ВИМКНЕНО за замовчуванням, поки не перевірено в грі. Увімкнути фальшиві радіопередачі: клац рації, статика, радіо-бурмотіння, що обривається, і субтитри. Лише в тебе на клієнті; голосовий чат гри не чіпається, мережею нічого не передається.");
            RadioAuto = Config.Bind("Radio", "AutoTrigger", true,
                "Чи спрацьовують передачі самі (за шкалою параної). Якщо false - лише вручну клавішею тесту.");
            RadioStartDelay = Config.Bind("Radio", "StartDelaySeconds", 180f,
                "Скільки секунд після запуску гри передач не буде.");
            RadioMinParanoia = Config.Bind("Radio", "MinParanoia", 30f,
                "Мінімальне значення шкали параної (0..100), з якого передача можлива. Окремі сценарії мають вищий поріг.");
            RadioCooldown = Config.Bind("Radio", "CooldownSeconds", 420f,
                "Мінімум секунд між двома передачами.");
            RadioChance = Config.Bind("Radio", "ChancePerSecond", 0.02f,
                "Базовий шанс щосекунди, коли всі умови виконані (росте разом зі шкалою).");
            RadioVolume = Config.Bind("Radio", "SoundVolume", 0.8f,
                "Гучність передачі (0..1), додатково до загальної Audio.Volume.");
            RadioSubtitles = Config.Bind("Radio", "Subtitles", true,
                "Показувати текст передачі внизу екрана. Голос синтезований кодом і майже нерозбірливий, тож зміст передається субтитрами. Підпис - ім'я випадкового живого товариша по команді (або ???).");
            RadioRequireWalkie = Config.Bind("Radio", "RequireWalkie", true,
                "Автоматичні передачі лише якщо в інвентарі є УВІМКНЕНА рація (інакше звідки радіо). Тестова клавіша працює завжди.");
            RadioDisabled = Config.Bind("Radio", "DisabledScenarios", "",
                "Сценарії, які треба вимкнути, через |. Доступні: HelpMe, WhereAreYou, DontGoThere, Whisper, Static.");

            TestEventKey = Config.Bind("Tools", "TestNextSoundKey", Key.F2,
                "Тест: запустити наступний фантомний звук з каталогу (ігнорує шкалу і кулдауни). Повторне натискання зупиняє.");
            AuditionKey = Config.Bind("Tools", "AuditionNextClipKey", Key.F4,
                "Прослухати наступний кліп зі звукового банку (назва і теги показуються підказкою).");
            BanClipKey = Config.Bind("Tools", "BanClipKey", Key.F3,
                "Занести кліп, який щойно прослухав (F4), у чорний список: він більше не гратиме автоматично.");
            SoundsEnabled = Config.Bind("Sounds", "Enabled", true,
                "Увімкнути фантомні звуки.");
            SoundsAuto = Config.Bind("Sounds", "AutoTrigger", true,
                "Чи грають звуки самі (за шкалою параної). Якщо false - лише вручну клавішами тесту.");
            SoundsStartDelay = Config.Bind("Sounds", "StartDelaySeconds", 90f,
                "Скільки секунд після запуску гри звуки мовчать.");
            SoundsGlobalCooldown = Config.Bind("Sounds", "GlobalCooldownSeconds", 35f,
                "Мінімум секунд між будь-якими двома фантомними звуками.");
            SoundsVolume = Config.Bind("Sounds", "Volume", 1f,
                "Гучність фантомних звуків (0..1), додатково до загальної Audio.Volume. Корисно, якщо кроки й гарчання здаються надто гучними.");
            SoundsChanceMin = Config.Bind("Sounds", "ChancePerSecondAtLowParanoia", 0.02f,
                "Шанс запуску звуку щосекунди при низькій шкалі (0.02 = 2%).");
            SoundsChanceMax = Config.Bind("Sounds", "ChancePerSecondAtMaxParanoia", 0.1f,
                "Шанс запуску звуку щосекунди при максимальній шкалі (0.10 = 10%).");
            SoundsDisabledEvents = Config.Bind("Sounds", "DisabledEvents", "",
                "Події, які треба вимкнути, через |. Доступні: OutdoorMonster, FacilityMonster, FootstepsBehind, PassingSteps, ScreamIndoor, ScreamOutdoor, AmbientIndoor, AmbientOutdoor. Старі назви DistantGrowl і DistantScream вимикають відповідні нові події.");
            SoundsBannedClips = Config.Bind("Sounds", "BannedClips", "",
                "Чорний список кліпів через | (заповнюється клавішею F3, можна редагувати вручну). Ключі кліпів видно в логу: \"Bush Wolf/BWCall3Far\", \"Ambient/Creak3\", \"Synth/FarHowl\", \"User/мій.wav\"; працює й проста назва кліпа.");
            SoundsNightDanger = Config.Bind("Sounds", "OutdoorNightDanger", 0.5f,
                "Надворі й на кораблі нічні звуки (монстри, крики, кроки) лунають, лише коли \"небезпека доби\" не менша за це число (0 = завжди, 1 = лише глибокої ночі). Сама небезпека росте від [Paranoia] OutdoorSafeUntil до OutdoorFullAt.");
            SoundsShipChance = Config.Bind("Sounds", "ShipChanceScale", 0.5f,
                "На кораблі нічні звуки монстрів ззовні лунають рідше: шанс за секунду множиться на це число (0 = на кораблі їх нема).");
            SoundsAmbient = Config.Bind("Sounds", "AmbientEnabled", true,
                "Тихий фоновий ембієнт (скрип, труби, вітер, птахи), окремо в комплексі й надворі. Лунає лише коли ти сам.");
            SoundsAmbientMin = Config.Bind("Sounds", "AmbientMinSeconds", 22f,
                "Найкоротша пауза між ембієнтними звуками (секунди; при високій шкалі паузи коротші).");
            SoundsAmbientMax = Config.Bind("Sounds", "AmbientMaxSeconds", 55f,
                "Найдовша пауза між ембієнтними звуками (секунди).");
            SoundsAmbientVolume = Config.Bind("Sounds", "AmbientVolume", 0.5f,
                "Гучність ембієнтних звуків (0..1), додатково до Sounds.Volume.");

            PoolGameWeight = Config.Bind("SoundPools", "GameWeight", 3f,
                "Вага звуків самої гри при виборі звуку з пулу (чим більша вага джерела, тим частіше воно). Нуль вимикає джерело.");
            PoolSynthWeight = Config.Bind("SoundPools", "SynthWeight", 1.5f,
                "Вага власних синтезованих звуків мода (виття, скрипи, кроки, крики).");
            PoolUserWeight = Config.Bind("SoundPools", "UserWeight", 3f,
                "Вага твоїх файлів з BepInEx/config/ParanoiaMod/sounds/... (лише якщо вони там є).");
            PoolUserEnabled = Config.Bind("SoundPools", "UserSounds", true,
                "Брати wav-файли з папки BepInEx/config/ParanoiaMod/sounds/ (папки створюються самі, там лежить README).");

            LogMeter = Config.Bind("Debug", "LogMeter", true,
                "Писати стан шкали параної в лог/консоль BepInEx.");
            LogInterval = Config.Bind("Debug", "LogIntervalSeconds", 5f,
                "Як часто (секунди) писати стан шкали в лог.");

            // Якщо ревізія нижча за поточну, перелічені значення скидаються на нові типові.
            var revision = Config.Bind("Meta", "ConfigRevision", 0,
                "Службове: номер ревізії налаштувань. Не змінюй.");
            // ConfigRevision defaults to 0, so a file without it enters this branch. On a fresh
            // install the resets change nothing, because values are already at their defaults, but
            // the revision number is still written. A stored value of 11 or more skips the branch
            // entirely.
            if (revision.Value < ConfigRevisionNow)
            {
                // Each of the 22 listed entries returns to its default whatever older revision the
                // file had: files at revision 1 and at revision 10 lose the same user edits.
                // Unlisted entries, such as BannedClips, KillSwitchKey or RedLightChancePerRound,
                // keep their values.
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
                // DoorsEnabled, RadioEnabled, TerminalEnabled and FearEnabled all default to
                // false, so every bump switches these features off again even for users who opted
                // in.
                ResetToDefault(DoorsEnabled);
                ResetToDefault(AvengerSpawnHidden);
                ResetToDefault(AvengerVolume);
                ResetToDefault(AvengerMusicVolume);
                ResetToDefault(AvengerVoiceVolume);
                // An int entry. Through BoxedValue, the helper resets it the same way as the float
                // entries.
                ResetToDefault(AvengerStrikeDamage);
                ResetToDefault(RisePerSecond);
                ResetToDefault(FactoryMultiplier);
                ResetToDefault(RadioEnabled);
                ResetToDefault(TerminalEnabled);
                ResetToDefault(FearEnabled);
                ResetToDefault(AvengerChance);
                // Worked case: a file at revision 8 gets its test keys switched off. Files at 9 or
                // 10 keep the user's choice, so this default is pushed only once, across the step
                // to 9.
                if (revision.Value < 9) ResetToDefault(TestKeysEnabled);
                // Storing the current revision makes the branch run once per bump. Without it,
                // every launch would wipe the listed entries again.
                revision.Value = ConfigRevisionNow;
                // Writes the resets and the new revision to disk in one save, before any other
                // component starts.
                Config.Save();
                // Uses the shared Log set at the top of Awake. The message text itself changes
                // nothing.
                Log.LogInfo("Config migrated to revision " + ConfigRevisionNow + " (new defaults: test keys OFF, red light planned once per day, Avenger in 45% of events, strike damage 34 = three strikes kill; Radio, Terminal, Fear and Doors stay OFF until tested).");
            }

            // Невидимий хост мода, не видимий у ієрархії Unity.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // The runtime object is separate from the plugin's own object and carries the same
            // hide flags, so it stays out of the hierarchy and is not saved with a scene.
            var go = new GameObject("ParanoiaDirector");
            go.hideFlags = HideFlags.HideAndDontSave;
            // Keeps the director alive across scene loads; without this, a level change could
            // destroy it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Created last so that every static ConfigEntry field and the migration are already in
            // place when the director starts.
            go.AddComponent<ParanoiaDirector>();

            // Prints the keys currently bound, as read from the file, so a user who remapped a key
            // sees the new one. The keys are listed even when TestKeysEnabled is false.
            Log.LogInfo("Paranoia v1.0.2 loaded. " +
                        $"Keys: {TestRadioKey.Value} = test radio, {TestDoorKey.Value} = test door, {TestTerminalKey.Value} = test terminal," +
                        $"{TestRedLightKey.Value} = test red light,{TestFootstepsKey.Value} = test footsteps, {TestBeepKey.Value} = test beep, " +
                        $"{KillSwitchKey.Value} = kill switch, {DumpClipsKey.Value} = dump audio clips, {ShowMeterKey.Value} = show meter.");
        }
    }
}
