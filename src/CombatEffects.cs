/*
 * Applies short combat effects to the local player, runs a host-authoritative grab minigame, and
 * spawns sellable corpses through another loaded plugin. CombatEffects.Apply starts or refreshes a
 * timed effect: helmet slime, muffled hearing or a slowdown. Its LateUpdate expires each effect
 * and resets all of them when the player is ineligible or the ship has not landed. In
 * HeartbeatGrab, the host opens a session with Begin and advances its stage from the victim's
 * packets and its timeouts; other peers receive the state through Apply and extrapolate its
 * elapsed time. The victim's Present plays the rhythm game and reports the result.
 * SellBodiesBridge reads the other plugin's tables through reflection and network-spawns a corpse
 * prefab on the host.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OddCompany {
public sealed class CombatEffects : MonoBehaviour {
    PlayerControllerB slowed;
    /// <summary>
    /// All the "until" fields are Time.time deadlines in seconds. appliedSpeed records the speed
    /// this component wrote, so a later release can tell whether something else has changed the
    /// speed since.
    /// </summary>
    float slowUntil, originalSpeed, appliedSpeed, spitUntil, lastAlpha;
    /// <summary>
    /// True only while this component drives the shared helmet slime; LateUpdate drops it when
    /// another writer lowers the alpha.
    /// </summary>
    bool ownsSpit;
    /// <summary>
    /// Holds a filter only when this component created it; a filter already on the listener is
    /// never adopted.
    /// </summary>
    AudioLowPassFilter muffler;
    float muffleUntil;

    /// <summary>
    /// kind 0 is slime, 1 is muffling and 2 is slowing; any other value does nothing. Repeat calls
    /// refresh the deadline instead of stacking the effect.
    /// </summary>
    public void Apply(int kind) {
        var player = Plugin.LocalPlayer;
        if (!Plugin.Eligible(player)) return;
        if (kind == 0 && HUDManager.Instance != null) {
            var hud = HUDManager.Instance;
            if (hud.helmetGoop != null && hud.spitOnCameraMat != null) {
                if (!ownsSpit && hud.helmetGoop.activeSelf) {
                    // Another mod is managing the one shared helmet effect.
                    // Never clear its active slime or fight its alpha writes.
                } else {
                    hud.DisplaySpitOnHelmet();
                    // The starting alpha is recorded in lastAlpha so LateUpdate can detect a lower
                    // value written by another mod.
                    hud.spitOnCameraAlpha = 0.03f;
                    lastAlpha = 0.03f;
                    ownsSpit = true;
                    spitUntil = Time.time + 3.5f;
                }
            }
        }
        if (kind == 1 && player.activeAudioListener != null) {
            var target = player.activeAudioListener.gameObject;
            // If the listener already has a low-pass filter, none is added, muffler stays null and
            // the guard below skips muffling entirely.
            if (muffler == null && target.GetComponent<AudioLowPassFilter>() == null)
                muffler = target.AddComponent<AudioLowPassFilter>();
            if (muffler != null) {
                muffler.cutoffFrequency = 650f;
                muffler.lowpassResonanceQ = 1f;
                muffleUntil = Time.time + 2.5f;
            }
        }
        if (kind == 2) {
            // The first slow on a player captures the base speed. A repeat slow keeps the old base
            // unless the speed differs from the value written here. Example: base 4.6 gives 2.07;
            // a second hit at 2.07 keeps 4.6 as the base, so the slow does not compound to 0.93.
            if (slowed != player) {
                ReleaseSlow(); slowed = player; originalSpeed = player.movementSpeed;
            } else if (Mathf.Abs(player.movementSpeed - appliedSpeed) > .001f)
                originalSpeed = player.movementSpeed;
            appliedSpeed = originalSpeed * .45f;
            player.movementSpeed = appliedSpeed;
            slowUntil = Time.time + 2f;
        }
    }

    void LateUpdate() {
        var player = Plugin.LocalPlayer;
        if (!Plugin.Eligible(player) || StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded) {
            Reset(); return;
        }
        // The slow is released on expiry, or when the local player differs from the slowed one.
        if (slowed != null && (Time.time >= slowUntil || slowed != player)) ReleaseSlow();
        if (muffler != null && Time.time >= muffleUntil) { Destroy(muffler); muffler = null; }
        var hud = HUDManager.Instance;
        if (!ownsSpit || hud == null) return;
        // An alpha more than 0.01 below the value last written means another writer has taken
        // over. Ownership is given up without touching the HUD.
        if (hud.spitOnCameraAlpha < lastAlpha - .01f) { ownsSpit = false; return; }
        // The alpha ramps from 0.03 to 0.50 over 3.5 s. With 1.75 s left the fraction is 0.5, so
        // the alpha is 0.265; at the deadline it reaches 0.50.
        hud.spitOnCameraAlpha = Mathf.Lerp(.03f, .50f, Mathf.Clamp01(1f - (spitUntil - Time.time) / 3.5f));
        lastAlpha = hud.spitOnCameraAlpha;
        if (Time.time >= spitUntil) ReleaseSpit();
    }

    void ReleaseSlow() {
        // The original speed is restored only if the speed still equals the slowed value; a change
        // made meanwhile by other code is kept.
        if (slowed != null && Mathf.Abs(slowed.movementSpeed - appliedSpeed) < .001f)
            slowed.movementSpeed = originalSpeed;
        slowed = null;
    }

    void ReleaseSpit() {
        if (ownsSpit && HUDManager.Instance != null) {
            HUDManager.Instance.spitOnCameraAlpha = .5f;
            HUDManager.Instance.helmetGoop.SetActive(false);
        }
        ownsSpit = false;
    }

    /// <summary>
    /// Called from LateUpdate whenever the player is ineligible or the ship has not landed, so no
    /// effect outlives a round.
    /// </summary>
    public void Reset() {
        ReleaseSlow(); ReleaseSpit();
        if (muffler != null) Destroy(muffler);
        muffler = null;
    }

    void OnDestroy() { Reset(); }
}

/// <summary>
/// Grab state shared between host and clients. The stage values are 0 idle (the default), 1
/// awaiting the victim's acknowledgement, 2 rhythm in progress, 3 released and 4 failed.
/// </summary>
[System.Serializable]
public sealed class GrabState {
    public int session, monster, stage;
    public ulong victim;
    public Vector3 anchor;
    public float elapsed;
    public bool gentle, rhythmWon;
}
public sealed class HeartbeatGrab : MonoBehaviour {
    GrabState state = new GrabState();
    /// <summary>
    /// localStage starts at -1 so the first Present treats the current stage as a change. An
    /// abortedSession of -1 matches no real session.
    /// </summary>
    int serial, localSession, localStage = -1, rescueHits, abortedSession = -1;
    /// <summary>
    /// A lastBeat of -10 makes the first computed beat always count as new.
    /// </summary>
    float started, received, localStarted, lastBeat = -10f, feedbackUntil;
    bool previousMove, held, sentResult, killed, feedbackGood;
    PlayerControllerB heldPlayer;
    HeartbeatRules rules;
    InputAction tap;
    AudioSource pulse;
    AudioClip heartbeat, victoryClip;
    AudioSource victoryVoice;
    GUIStyle title, caption;

    /// <summary>
    /// Only stages 1 and 2 hold a victim; stages 0, 3 and 4 are inactive.
    /// </summary>
    public bool Active => state.stage == 1 || state.stage == 2;
    public bool Holds(int monster) => Active && state.monster == monster;
    public bool IsVictim(ulong id) => Active && state.victim == id;
    void Awake() {
        tap = new InputAction("Steady heartbeat", InputActionType.Button);
        tap.AddBinding("<Keyboard>/space");
        tap.AddBinding("<Gamepad>/buttonSouth");
        var samples = HorrorAudio.RenderHeartbeat();
        heartbeat = AudioClip.Create("Blackout heartbeat", samples.Length, 1, HorrorAudio.Rate, false);
        heartbeat.SetData(samples, 0);
        pulse = gameObject.AddComponent<AudioSource>();
        pulse.playOnAwake = false; pulse.spatialBlend = 0f;
        var victory = new GameObject("Blackout victory voice");
        victory.transform.SetParent(transform, false);
        victoryVoice = victory.AddComponent<AudioSource>();
        victoryVoice.playOnAwake = false;
        victoryVoice.spatialBlend = 1f;
        victoryVoice.rolloffMode = AudioRolloffMode.Linear;
        victoryVoice.minDistance = 3f; victoryVoice.maxDistance = 24f;
        victoryVoice.dopplerLevel = 0f;
        StartCoroutine(LoadVictoryVoice());
    }
    /// <summary>
    /// Loads the MP3 that sits beside the plugin assembly through a file URI. If the file is
    /// missing or fails to load, victoryClip stays null and the victory line is skipped later.
    /// </summary>
    System.Collections.IEnumerator LoadVictoryVoice() {
        var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
            System.Reflection.Assembly.GetExecutingAssembly().Location), "BlackoutVictory.mp3");
        if (!System.IO.File.Exists(path)) {
            Debug.LogWarning("[OddCompany] Missing BlackoutVictory.mp3; victory voice disabled.");
            yield break;
        }
        using var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
            new System.Uri(path).AbsoluteUri, AudioType.MPEG);
        yield return request.SendWebRequest();
        if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success) {
            Debug.LogWarning("[OddCompany] Victory voice could not load: " + request.error);
        } else {
            victoryClip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
            Debug.Log("[OddCompany] Victory voice loaded.");
        }
    }
    PlayerControllerB Victim() {
        if (StartOfRound.Instance == null) return null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.actualClientId == state.victim && !player.disconnectedMidGame)
                return player;
        return null;
    }
    /// <summary>
    /// Host only, and refused while a grab is active. The incremented serial gives each grab a new
    /// session id, which Message uses to drop packets from older grabs.
    /// </summary>
    public bool Begin(int monster, PlayerControllerB player) {
        if (!Plugin.Instance.Host || Active || !Plugin.Eligible(player)) return false;
        state = new GrabState { session = ++serial, monster = monster,
            victim = player.actualClientId, anchor = player.transform.position, stage = 1,
            gentle = Plugin.Instance.Gentle };
        started = Time.time; rescueHits = 0;
        return true;
    }
    /// <summary>
    /// The host's elapsed time is stamped in, so receivers can extrapolate from the moment Apply
    /// stores the state.
    /// </summary>
    public GrabState Snapshot() { state.elapsed = Time.time - started; return state; }
    public void Apply(GrabState incoming) {
        // Only the stage range is checked here; session changes are detected later, in Present.
        if (incoming == null || incoming.stage < 0 || incoming.stage > 4) return;
        state = incoming; received = Time.time;
    }
    public void HostTick(bool enabled) {
        if (!Plugin.Instance.Host || !Active) return;
        var victim = Victim();
        // Stage 1 allows 5 s for the victim's acknowledgement and stage 2 allows 18 s; started is
        // reset when stage 2 begins. Every one of these exits calls End(false), which gives stage
        // 3 without a rhythm win.
        if (!enabled || !Plugin.Eligible(victim) || StartOfRound.Instance.shipIsLeaving ||
            Time.time - started > (state.stage == 1 ? 5 : 18))
            End(false);
    }
    public void Message(ulong sender, Packet packet) {
        // Only the victim's packets carrying the current session id count. grabAction 0
        // acknowledges, 1 reports a result and 2 aborts.
        if (!Plugin.Instance.Host || !Active || sender != state.victim || packet.id != state.session) return;
        if (packet.grabAction == 2) { End(false); return; }
        if (packet.grabAction == 0 && state.stage == 1) {
            state.stage = 2; started = Time.time; return;
        }
        // The result must pass HeartbeatRules.ValidResult against the host's own elapsed time for
        // stage 2; otherwise it is ignored and the grab continues.
        if (packet.grabAction != 1 || state.stage != 2 ||
            !HeartbeatRules.ValidResult(packet.beats, packet.mistakes, Time.time - started)) return;
        // Three or more mistakes give stage 4. Otherwise the grab ends at stage 3, and it counts
        // as a rhythm win only when exactly six beats are reported.
        End(packet.mistakes >= 3, packet.beats == 6);
    }
    public void Rescue(int monster, ulong attacker) {
        if (!Holds(monster) || attacker == state.victim) return;
        // Two hits from anyone other than the victim free the victim.
        if (++rescueHits >= 2) End(false);
    }
    public void Removed(int monster) {
        if (Holds(monster)) End(false);
    }
    void End(bool failed, bool won = false) {
        state.rhythmWon = won && !failed;
        state.stage = failed ? 4 : 3;
        // started is reset so that stage 3 and 4 timers, such as the 2 s execution window, count
        // from the end of the grab.
        started = Time.time;
        foreach (var creature in Plugin.Instance.Creatures)
            if (creature != null && creature.Id == state.monster) creature.ReleasedGrab();
    }
    void Update() {
        // On any presentation error, the session is marked as aborted and the controls are
        // released. If the grab is still active, the host is told with action 2.
        try { Present(); }
        catch (System.Exception error) {
            Debug.LogError("[OddCompany] Heartbeat presentation cancelled: " + error.Message);
            abortedSession = state.session; Release();
            if (Plugin.Instance != null && Active)
                Plugin.Instance.GrabMessage(state.session, 2);
        }
    }
    void Present() {
        var plugin = Plugin.Instance; if (plugin == null) return;
        var player = Plugin.LocalPlayer;
        bool victim = player != null && player.actualClientId == state.victim;
        // The host uses its own clock. Clients add the time since receipt to the snapshot's
        // elapsed value, so a snapshot showing 1.2 s that arrived 0.3 s ago gives 1.5 s.
        float elapsed = plugin.Host ? Time.time - started : state.elapsed + Time.time - received;
        // A new session id clears every per-grab local flag before the stage logic runs.
        if (localSession != state.session) {
            Release(); localSession = state.session; localStage = -1;
            killed = false; sentResult = false; rules = null;
        }
        if (localStage != state.stage) {
            localStage = state.stage;
            // The victim's acknowledgement moves the host from stage 1 to stage 2.
            if (victim && state.stage == 1) plugin.GrabMessage(state.session, 0);
            if (victim && state.stage == 2) {
                rules = new HeartbeatRules(); localStarted = Time.time; lastBeat = -10f; tap.Enable();
            }
            if (state.stage >= 3) { Release();
                if (victim && state.stage == 3 && HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("PULSE STABILIZED", "You broke free. Run!", false, false, "Heartbeat");
                // HeartbeatRules.PlayVictory decides from the end stage, the win flag and the
                // elapsed time. The line is skipped for aborted sessions, for a dead local player
                // and when no clip has loaded.
                if (HeartbeatRules.PlayVictory(state.stage, state.rhythmWon, elapsed) &&
                    abortedSession != state.session && player != null &&
                    !player.isPlayerDead && victoryClip != null) {
                    victoryVoice.transform.position = state.anchor;
                    victoryVoice.volume = plugin.WarningVolume;
                    if (player.movementAudio != null)
                        victoryVoice.outputAudioMixerGroup = player.movementAudio.outputAudioMixerGroup;
                    victoryVoice.clip = victoryClip; victoryVoice.Play();
                }
            }
        }
        // On clients, state counts as stale after 2 s without an update. Staleness, death, a
        // leaving ship or more than 18 s elapsed ends the local presentation, and the victim sends
        // an abort once per session.
        bool fresh = plugin.Host || Time.time - received < 2f;
        if (!fresh || player == null || player.isPlayerDead || StartOfRound.Instance == null ||
            StartOfRound.Instance.shipIsLeaving || elapsed > 18f) {
            if (victim && Active && abortedSession != state.session) {
                abortedSession = state.session;
                plugin.GrabMessage(state.session, 2);
            }
            Release(); return;
        }
        if (abortedSession == state.session) { Release(); return; }
        // Resolve the authored execution strictly on the victim's simulation.
        if (victim && state.stage == 4 && !killed && elapsed < 2f) {
            killed = true;
            if (state.gentle) {
                int damage = Balance.Damage(player.health, 100, true);
                if (damage > 0) player.DamagePlayer(damage, true, true, CauseOfDeath.Mauling);
            } else {
                player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            }
            return;
        }
        if (!victim || !Active) return;
        // The prior disableMoveInput value is captured only on the first held frame, so Release
        // restores the original rather than the forced true.
        if (!held) { held = true; heldPlayer = player; previousMove = player.disableMoveInput; }
        player.disableMoveInput = true;
        if (state.stage != 2 || rules == null || sentResult) return;
        float now = Time.time - localStarted;
        // This is the latest scheduled beat time at or before now. With now at Lead plus 2.5
        // intervals, beat equals Lead plus 2 intervals. The pulse therefore plays once per
        // interval.
        float beat = HeartbeatRules.Lead + Mathf.Floor((now - HeartbeatRules.Lead) / HeartbeatRules.Interval) * HeartbeatRules.Interval;
        if (now >= HeartbeatRules.Lead && beat > lastBeat) {
            lastBeat = beat; pulse.volume = plugin.WarningVolume * .65f;
            if (player.movementAudio != null)
                pulse.outputAudioMixerGroup = player.movementAudio.outputAudioMixerGroup;
            pulse.PlayOneShot(heartbeat); }
        int beforeMistakes = rules.Mistakes;
        rules.Advance(now);
        // A rise in Mistakes during Advance is treated as a missed beat and shows miss feedback
        // for 0.4 s.
        if (rules.Mistakes != beforeMistakes) { feedbackGood = false; feedbackUntil = Time.time + .4f; }
        if (tap.WasPressedThisFrame() && !rules.Done) { feedbackGood = rules.Tap(now);
            feedbackUntil = Time.time + .4f; }
        // The result is sent once; sentResult stops further input and beat handling for this
        // session.
        if (rules.Done) { sentResult = true; tap.Disable();
            plugin.GrabMessage(state.session, 1, rules.Hits, rules.Mistakes); }
    }
    void LateUpdate() {
        // Runs after movement each frame and pins the held victim to the grab anchor.
        if (held && heldPlayer != null && !heldPlayer.isPlayerDead)
            heldPlayer.transform.position = state.anchor;
    }
    void OnGUI() {
        // Only the held victim sees the panel, and only during the rhythm stage.
        if (!held || state.stage != 2 || rules == null) return;
        if (title == null) {
            title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            caption = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
        }
        float width = Mathf.Min(560, Screen.width - 32), x = (Screen.width - width) / 2;
        float y = Screen.height * .62f;
        var previous = GUI.color;
        GUI.color = new Color(.025f, .03f, .035f, .95f);
        GUI.DrawTexture(new Rect(x, y, width, 160), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(x, y + 8, width, 30), "CONTROL YOUR HEARTBEAT", title);
        GUI.Label(new Rect(x, y + 40, width, 24), "Tap SPACE / controller A as the marker enters the centre", caption);
        float now = Time.time - localStarted;
        float barX = x + width * .5f, barW = width - 48;
        GUI.color = new Color(.2f, .23f, .25f);
        GUI.DrawTexture(new Rect(x + 24, y + 78, barW, 12), Texture2D.whiteTexture);
        GUI.color = new Color(.25f, .8f, .6f);
        GUI.DrawTexture(new Rect(barX - barW * HeartbeatRules.Window, y + 74, barW * HeartbeatRules.Window * 2, 20), Texture2D.whiteTexture);
        // The marker's offset is the time relative to the next beat, clamped to ±0.5 s and scaled
        // by the bar width. At 0.25 s before the beat, it sits a quarter bar-width left of centre.
        float marker = barX + Mathf.Clamp(now - rules.NextBeat, -.5f, .5f) * barW;
        GUI.color = Color.white;
        GUI.DrawTexture(new Rect(marker - 3, y + 69, 6, 30), Texture2D.whiteTexture);
        string message = sentResult ? rules.Won ? "STEADY — RELEASING" : "PULSE LOST"
            : Time.time < feedbackUntil ? feedbackGood ? "STEADY" : "MISSED — BREATHE"
            : "Six steady beats to escape. Three mistakes lose.";
        GUI.Label(new Rect(x, y + 104, width, 24), message, caption);
        GUI.Label(new Rect(x, y + 130, width, 24),
            "Steady: " + rules.Hits + " / 6       Mistakes: " + rules.Mistakes + " / 3", caption);
        GUI.color = previous;
    }
    /// <summary>
    /// Restores input and stops local audio and controls; the shared state is left untouched.
    /// </summary>
    void Release() {
        if (held && heldPlayer != null) heldPlayer.disableMoveInput = previousMove;
        held = false; heldPlayer = null;
        if (tap != null) tap.Disable();
        if (pulse != null) pulse.Stop();
    }
    /// <summary>
    /// Returns to an idle stage-0 state and forgets any aborted session.
    /// </summary>
    public void Reset() {
        Release();
        if (victoryVoice != null) victoryVoice.Stop();
        state = new GrabState(); localSession = 0; localStage = -1; rules = null; abortedSession = -1;
    }
    void OnDestroy() {
        Release(); StopAllCoroutines();
        if (tap != null) tap.Dispose();
        // The clips were created at runtime, so they are destroyed explicitly along with the
        // voice's child object.
        if (heartbeat != null) Destroy(heartbeat);
        if (victoryClip != null) Destroy(victoryClip);
        if (victoryVoice != null) Destroy(victoryVoice.gameObject);
    }
}

/// <summary>
/// Finds the other plugin by its full type name and reads its fields through reflection, so there
/// is no compile-time dependency on it.
/// </summary>
static class SellBodiesBridge {
    static BepInEx.BaseUnityPlugin FindPlugin() {
        foreach (var info in Chainloader.PluginInfos.Values)
            if (info.Instance != null && info.Instance.GetType().FullName == "SellBodies.Plugin")
                return info.Instance;
        return null;
    }
    internal static bool Available {
        // The plugin list is searched on every access; nothing is cached.
        get { return FindPlugin() != null; }
    }
    /// <summary>
    /// Host only. Returns true when a corpse has been network-spawned, and false when it is
    /// blacklisted or unavailable.
    /// </summary>
    internal static bool Drop(Creature creature) {
        if (!Plugin.Instance.Host) return false;
        var plugin = FindPlugin(); if (plugin == null) return false;
        GameObject clone = null;
        try {
            var type = plugin.GetType();
            // A missing field, or a value of an unexpected type, gives null and is treated as
            // unavailable rather than as an error.
            var tableField = type.GetField("BodySpawns", System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var table = tableField == null ? null :
                tableField.GetValue(plugin) as System.Collections.Generic.Dictionary<string, Item>;
            var black = type.GetField("BlackListed", System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var list = black == null ? null :
                black.GetValue(plugin) as System.Collections.Generic.List<string>;
            // The blacklist is matched against the creature's display name from Balance.Names.
            if (list != null && list.Contains(Balance.Names[creature.Kind])) return false;
            // The lookup key is built from the corpse tier; for example, tier 2 gives
            // "ModdedEnemyPowerLevel2".
            string corpse = "ModdedEnemyPowerLevel" + Balance.CorpseTier(creature.Kind);
            Item spawn;
            if (table == null || !table.TryGetValue(corpse, out spawn) ||
                spawn == null || spawn.spawnPrefab == null) {
                Debug.LogWarning("[OddCompany] SellBodiesFixed body unavailable/disabled: " + corpse);
                return false;
            }
            // The clone is spawned over the network and must be grabbable, so a prefab missing
            // either component is rejected.
            if (spawn.spawnPrefab.GetComponent<Unity.Netcode.NetworkObject>() == null ||
                spawn.spawnPrefab.GetComponent<GrabbableObject>() == null) {
                Debug.LogWarning("[OddCompany] Unsupported SellBodiesFixed body prefab.");
                return false;
            }
            // The corpse appears two units above the creature and keeps only its yaw, so it starts
            // upright.
            clone = UnityEngine.Object.Instantiate(spawn.spawnPrefab,
                creature.transform.position + Vector3.up * 2,
                Quaternion.Euler(0, creature.transform.eulerAngles.y, 0));
            clone.GetComponent<Unity.Netcode.NetworkObject>().Spawn(false);
            Debug.Log("[OddCompany] SellBodiesFixed corpse spawned for " +
                Balance.Names[creature.Kind] + " using " + corpse);
            return true;
        } catch (System.Exception error) {
            Debug.LogWarning("[OddCompany] SellBodiesFixed compatibility failed: " + error.Message);
            // If an error occurs after instantiation, a clone already live on the network still
            // counts as success; an unspawned one is destroyed.
            if (clone != null) {
                var network = clone.GetComponent<Unity.Netcode.NetworkObject>();
                if (network != null && network.IsSpawned) return true; // never destroy a live network object
                UnityEngine.Object.Destroy(clone);
            }
            return false;
        }
    }
}
}
