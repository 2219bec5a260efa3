/*
 * Keeps one record per remote victim, keyed by client id. OnMessage creates a record with a red
 * FlashlightRig on the first news and stores the wanted presence, flicker and darkness. Update
 * then eases the rig toward those values each frame. A record ends on an end message, a dead or
 * uncontrolled player, Timeout seconds of silence or the mod being disabled. Darkness is asked for
 * while any live record wants it, the local player is inside the factory and no local
 * RedLightEvent is running; SetDark gathers the facility lights going dark and hands them back
 * coming out.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Another player's Red Light, as seen from here.
    ///
    /// The victim sends whether they're off and how bad it's been. This turns that
    /// into a red flashlight on their player and, while the local player is inside
    /// the facility, switches the facility's powered lights off. The movement itself
    /// needs no networking at all: the game syncs position to everyone on its own.
    /// </summary>
    internal sealed class RedLightRemote : MonoBehaviour
    {
        static readonly Color Red = new Color(1f, 0.05f, 0.03f);

        /// <summary>
        /// The Want fields hold the last received targets, clamped to 0..1. Presence and Flicker
        /// are the values actually fed to the rig, and they chase those targets in Update. Seen is
        /// the unscaled time of the last message.
        /// </summary>
        sealed class Remote
        {
            public PlayerControllerB Player;
            public FlashlightRig     Rig;
            public float             Presence;
            public float             Flicker;
            public float             WantPresence;
            public float             WantFlicker;
            public bool              Dark;
            public float             Seen;
        }

        /// <summary>
        /// Seconds without a message after which a record is dropped; it is measured in unscaled
        /// time, so timeScale does not stretch it.
        /// </summary>
        const float Timeout = 3f;

        readonly Dictionary<ulong, Remote> _remotes = new Dictionary<ulong, Remote>();
        readonly List<Animator> _anims  = new List<Animator>();
        /// <summary>
        /// Each darkened animator's "on" value from before darkening, so lifting the darkness puts
        /// it back as it was rather than forcing it on.
        /// </summary>
        readonly Dictionary<Animator, bool> _animWas = new Dictionary<Animator, bool>();
        readonly List<Light>    _lights = new List<Light>();
        bool _dark;

        public bool IsRunning => _remotes.Count > 0;

        public void OnMessage(ulong victim, byte kind, float presence, float flicker, bool dark)
        {
            Remote r;
            _remotes.TryGetValue(victim, out r);

            // Kind 0 ends the record; any other kind creates or refreshes it. An end for a victim
            // with no record is ignored.
            if (kind == 0)
            {
                if (r != null) End(victim, r, "the victim's event ended");
                return;
            }

            if (r == null)
            {
                PlayerControllerB pl = FindPlayer(victim);
                // No matching controlled player, so the message is dropped; the next message tries
                // again.
                if (pl == null) return;
                r = new Remote { Player = pl, Rig = new FlashlightRig(pl, Red) };
                r.Rig.Begin();
                _remotes[victim] = r;
                Plugin.Log.LogInfo("Red light: " + pl.playerUsername + " has the red flashlight now (you see it red, the avenger only they see).");
            }

            // Only targets are stored here, so a jump from 0 to 1 reaches the rig gradually
            // through Update.
            r.WantPresence = Mathf.Clamp01(presence);
            r.WantFlicker  = Mathf.Clamp01(flicker);
            r.Dark         = dark;
            r.Seen         = Time.unscaledTime;
        }

        static PlayerControllerB FindPlayer(ulong clientId)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return null;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;

            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                // The local player is skipped, so a message carrying this machine's own client id
                // never builds a rig.
                if (p == null || p == local) continue;
                if (!p.isPlayerControlled) continue;
                if (p.actualClientId != clientId) continue;
                return p;
            }
            return null;
        }

        void Update()
        {
            if (_remotes.Count == 0) { if (_dark) SetDark(false); return; }

            bool wantDark = false;
            List<ulong> gone = new List<ulong>();

            foreach (KeyValuePair<ulong, Remote> kv in _remotes)
            {
                Remote r = kv.Value;
                bool dead = r.Player == null || r.Player.isPlayerDead || !r.Player.isPlayerControlled;
                // A record is removed when its player is gone, dead or no longer controlled, when
                // more than Timeout seconds passed since its last message, or when the mod is
                // switched off.
                if (dead || Time.unscaledTime - r.Seen > Timeout || !Plugin.Enabled.Value) { gone.Add(kv.Key); continue; }

                // Presence moves linearly at 1.5 per second, so 0 to 1 takes about 0.67 s. Flicker
                // eases exponentially, covering about 26% of the remaining gap per frame at 60 fps
                // (1 - e^-0.3).
                r.Presence = Mathf.MoveTowards(r.Presence, r.WantPresence, Time.deltaTime * 1.5f);
                r.Flicker  = Mathf.Lerp(r.Flicker, r.WantFlicker, 1f - Mathf.Exp(-Time.deltaTime * 18f));
                r.Rig.Tick(r.Presence, r.Flicker);
                if (r.Dark) wantDark = true;
            }

            // Removal happens after the loop because changing a dictionary while a foreach runs
            // over it throws.
            for (int i = 0; i < gone.Count; i++) End(gone[i], _remotes[gone[i]], "no news from the victim");

            GameNetworkManager gnm = GameNetworkManager.Instance;
            PlayerControllerB local = gnm != null ? gnm.localPlayerController : null;
            RedLightEvent own = GetComponent<RedLightEvent>();
            // Even a darkness request is cancelled outside the factory, and whenever this object's
            // own RedLightEvent is running.
            if (local == null || !local.isInsideFactory || (own != null && own.IsRunning)) wantDark = false;

            if (wantDark != _dark) SetDark(wantDark);
        }

        /// <summary>
        /// When the last record ends, the darkness is lifted at once rather than on the next
        /// Update.
        /// </summary>
        void End(ulong victim, Remote r, string why)
        {
            if (r.Rig != null) r.Rig.Dispose();
            _remotes.Remove(victim);
            Plugin.Log.LogInfo("Red light of another player is over (" + why + ").");
            if (_remotes.Count == 0 && _dark) SetDark(false);
        }

        public void Abort()
        {
            foreach (Remote r in _remotes.Values) if (r.Rig != null) r.Rig.Dispose();
            _remotes.Clear();
            if (_dark) SetDark(false);
        }

        void OnDestroy() { Abort(); }

        // ------------------------------------------------------------------ facility lights

        void SetDark(bool dark)
        {
            if (dark)
            {
                // Collect fills only empty lists, so the set gathered here is exactly the set
                // restored later.
                Collect();
                for (int i = 0; i < _anims.Count; i++)
                    if (_anims[i] != null && _anims[i].isActiveAndEnabled) _anims[i].SetBool("on", false);
                for (int i = 0; i < _lights.Count; i++)
                    if (_lights[i] != null) _lights[i].enabled = false;
            }
            else
            {
                for (int i = 0; i < _anims.Count; i++)
                {
                    Animator a = _anims[i];
                    bool was;
                    // Animators with no recorded value, or ones now inactive, are left alone.
                    if (a == null || !a.isActiveAndEnabled || !_animWas.TryGetValue(a, out was)) continue;
                    a.SetBool("on", was);
                }
                for (int i = 0; i < _lights.Count; i++) if (_lights[i] != null) _lights[i].enabled = true;
                // Clearing makes the next darkening gather everything again from scratch.
                _anims.Clear(); _animWas.Clear(); _lights.Clear();
            }
            _dark = dark;
        }

        void Collect()
        {
            // The lists are already gathered, so they are kept and nothing is recorded twice.
            if (_anims.Count > 0 || _lights.Count > 0) return;

            RoundManager rm = RoundManager.Instance;
            System.Collections.IEnumerable list = GameReflection.Get(rm, "allPoweredLightsAnimators") as System.Collections.IEnumerable;
            if (list != null)
            {
                foreach (object o in list)
                {
                    Animator a = o as Animator;
                    // Only active animators with a Bool "on" parameter are used; the dictionary
                    // check skips duplicates in the list.
                    if (a == null || !a.isActiveAndEnabled || _animWas.ContainsKey(a)) continue;
                    bool ok = false;
                    foreach (AnimatorControllerParameter prm in a.parameters)
                        if (prm.name == "on" && prm.type == AnimatorControllerParameterType.Bool) { ok = true; break; }
                    if (!ok) continue;
                    _anims.Add(a);
                    _animWas[a] = a.GetBool("on");
                }
            }
            // Five or more usable animators count as enough. With fewer, say three, the enabled,
            // non-directional lights brighter than 0.01 under the dungeon root are also switched
            // off directly.
            if (_anims.Count >= 5) return;

            GameObject level = GameReflection.Get(GameReflection.Get(GameReflection.Get(rm, "dungeonGenerator"), "Generator"), "Root") as GameObject;
            if (level == null) return;
            Light[] all = level.GetComponentsInChildren<Light>(false);
            for (int i = 0; i < all.Length; i++)
            {
                Light l = all[i];
                if (l == null || !l.enabled || l.type == LightType.Directional || l.intensity <= 0.01f) continue;
                _lights.Add(l);
            }
        }
    }
}
