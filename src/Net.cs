/*
 * Routes every gameplay action of the mod's items over Unity Netcode named messages. A client
 * calls a Request method, the host checks that the sender really holds the item, runs the matching
 * Host method and sends the result out, and each client's On handler applies it. When the local
 * machine is the host, Request methods skip the network and call the Host method directly with
 * sender 0UL, the server's client id. Tick must run every frame: it registers handlers for the
 * current NetworkManager and repeats the client's hello until config arrives. TickReloads finishes
 * the timed reload steps kept in HostReloads, and Reset clears all per-session state when the
 * session ends or changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay;

// ═════════════ networking ═══════════════════════════════════════════════════
//
// Gameplay decisions run on the host; clients send requests and apply
// the results the host sends back.

internal static class Net
{
    /// <summary>
    /// Every message name shares this prefix, which keeps these named messages apart from any
    /// others registered on the same CustomMessagingManager.
    /// </summary>
    const string P = "zenlebex.hazardpay.";
    const string MsgHello = P + "hello";
    const string MsgConfig = P + "config";
    const string MsgState = P + "state";
    const string MsgFire = P + "fire";
    const string MsgShot = P + "shot";
    const string MsgSwing = P + "swing";
    const string MsgSwung = P + "swung";
    const string MsgSafety = P + "safety";
    const string MsgReload = P + "reload";
    const string MsgReloading = P + "reloading";
    const string MsgHurt = P + "hurt";
    const string MsgStun = P + "stun";
    const string MsgConsume = P + "consume";
    const string MsgReloadStop = P + "reloadstop";
    const string MsgPose = P + "pose";
    const string MsgPosed = P + "posed";
    const string MsgOverheat = P + "overheat";
    const string MsgOverheated = P + "overheated";
    const string MsgRackPose = P + "rackpose";
    /// <summary>
    /// Lists every name Tick may register; Reset unregisters exactly these, so a new message
    /// constant has to be added here too or Reset will not remove its handler.
    /// </summary>
    static readonly string[] All =
    {
        MsgHello, MsgConfig, MsgState, MsgFire, MsgShot, MsgSwing,
        MsgSwung, MsgSafety, MsgReload, MsgReloading, MsgHurt, MsgStun,
        MsgConsume, MsgReloadStop, MsgPose, MsgPosed, MsgOverheat,
        MsgOverheated, MsgRackPose,
    };

    // Whether we're hosting (owning the NetworkManager) right now.
    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    /// <summary>
    /// Online only needs the NetworkManager to be listening, as host or client; IsHost also needs
    /// the server role.
    /// </summary>
    public static bool Online => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

    /// <summary>
    /// _registered and _nm record which NetworkManager instance owns the handlers; when a different
    /// Singleton instance appears, Tick resets and registers again.
    /// </summary>
    static bool _registered;
    static NetworkManager _nm;
    /// <summary>
    /// _nextAsk is the unscaled time of the next allowed hello; _asks counts attempts and is used
    /// only in the log line.
    /// </summary>
    static float _nextAsk;
    static int _asks;
    static bool _gotHello; // client: host answered
    /// <summary>
    /// The host is ready once handlers are registered; a client also needs the host's config reply,
    /// which sets _gotHello.
    /// </summary>
    internal static bool Ready => _registered && (IsHost || _gotHello);

    // States that arrived before their item spawned: (mag, safety) by object id.
    static readonly Dictionary<ulong, (int mag, int safety)> Pending = new();
    // Host-side reloads in progress, keyed by gun. One at a time per gun.
    internal static readonly Dictionary<GunItem, (ulong client, float done)> HostReloads = new();

    // Call every frame; registers the handlers whenever the session changes.
    public static void Tick()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Without a listening manager or a messaging manager nothing can be registered; if
        // handlers were live, the session has ended, so its state is dropped.
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
        {
            if (_registered) Reset();
            return;
        }
        // Same session already registered: only the hello retry runs.
        if (_registered && nm == _nm) { AskIfNeeded(nm); return; }
        // A new NetworkManager instance means a new session, so the old handlers and state are
        // discarded before registering again.
        if (_registered) Reset();

        CustomMessagingManager mm = nm.CustomMessagingManager;
        // Host handlers take requests and client handlers take host results. A hello makes the
        // host send config and then a full item snapshot to that sender alone.
        if (nm.IsServer)
        {
            mm.RegisterNamedMessageHandler(MsgHello, (s, r) =>
            {
                SendConfig(s);
                SendAllStates(s);
            });
            mm.RegisterNamedMessageHandler(MsgFire, OnFire);
            mm.RegisterNamedMessageHandler(MsgSwing, OnSwing);
            mm.RegisterNamedMessageHandler(MsgSafety, OnSafety);
            mm.RegisterNamedMessageHandler(MsgReload, OnReload);
            mm.RegisterNamedMessageHandler(MsgReloadStop, OnReloadStop);
            mm.RegisterNamedMessageHandler(MsgPose, OnPose);
            mm.RegisterNamedMessageHandler(MsgOverheat, OnOverheat);
        }
        else
        {
            // Any config message counts as the host's answer and stops AskIfNeeded's retries; the
            // values are read and handed to Settings.
            mm.RegisterNamedMessageHandler(MsgConfig, (_, r) =>
            {
                _gotHello = true;
                Settings.FromHost(Settings.Values.Read(r));
            });
            mm.RegisterNamedMessageHandler(MsgShot, OnShot);
            mm.RegisterNamedMessageHandler(MsgSwung, OnSwung);
            mm.RegisterNamedMessageHandler(MsgReloading, OnReloading);
            mm.RegisterNamedMessageHandler(MsgPosed, OnPosed);
            mm.RegisterNamedMessageHandler(MsgOverheated, OnOverheated);
        }
        // Registered on both sides. The state, hurt, stun and consume handlers guard themselves
        // with IsHost or a sender check, and the rack-pose handler holds both the host's reply
        // path and the client's apply path.
        mm.RegisterNamedMessageHandler(MsgState, OnState);
        mm.RegisterNamedMessageHandler(MsgRackPose, OnRackPose);
        mm.RegisterNamedMessageHandler(MsgHurt, OnHurt);
        mm.RegisterNamedMessageHandler(MsgStun, OnStun);
        mm.RegisterNamedMessageHandler(MsgConsume, OnConsume);

        // These fields are set after registration, and _nextAsk of 0 lets the AskIfNeeded call
        // below send a client's first hello at once.
        _registered = true;
        _nm = nm;
        _nextAsk = 0f;
        _asks = 0;
        _gotHello = false;
        // The host applies prices from its local config here; BroadcastConfig does the same
        // whenever settings are pushed again.
        if (nm.IsServer) Registry.ApplyPrices(Settings.FromConfig());
        AskIfNeeded(nm);
    }

    // The client's "hello" can get lost while the session comes up. Keep
    // asking every 3 seconds (unscaled time) until the host answers.
    static void AskIfNeeded(NetworkManager nm)
    {
        // Only a connected client that has had no reply asks; the host and a client still
        // connecting skip.
        if (nm.IsServer || !nm.IsConnectedClient || _gotHello) return;
        if (Time.unscaledTime < _nextAsk) return;
        // Example: a call at unscaled time 10.2 sends try 1 and sets the next ask to 13.2, and
        // calls before that return early. Unscaled time keeps the retries going even while
        // timeScale is 0.
        _nextAsk = Time.unscaledTime + 3f;
        _asks++;
        Plugin.Log.LogInfo($"HazardPay: asking the host for its settings (try {_asks}).");
        // Target 0UL is the server; the null writer sends an empty hello payload.
        Send(MsgHello, 0UL, null);
    }

    static void Reset()
    {
        // The stored _nm, not the current Singleton, owns the handlers to remove, because Reset
        // can run after the Singleton has changed or gone.
        CustomMessagingManager mm = _nm != null ? _nm.CustomMessagingManager : null;
        if (mm != null)
            foreach (string n in All)
            {
                // Errors from unregistering are swallowed so the loop goes on and the state below
                // is still cleared.
                try
                {
                    mm.UnregisterNamedMessageHandler(n);
                }
                catch
                {
                }
            }
        _registered = false;
        _nm = null;
        _gotHello = false;
        Pending.Clear();
        Settings.Reset();
        HostReloads.Clear();
    }

    // ── rack poses: clients ask, the host answers with its placement ──

    internal static void RequestRackPose(ulong id)
    {
        // A client asks for a rack's placement by its network id; the host's reply comes back
        // under the same message name.
        Send(MsgRackPose, 0UL, w => w.WriteValueSafe(id));
    }

    static void OnRackPose(ulong sender, FastBufferReader reader)
    {
        // On a client only messages from the server are accepted; the host accepts requests from
        // any sender.
        if (!IsHost && sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong id);
        GunRackMount m = Find<GunRackMount>(id);
        StartOfRound so = StartOfRound.Instance;
        // Unknown racks and unlockable indexes outside the ship's list are dropped.
        if (m == null || so == null || m.unlockableID < 0 || m.unlockableID >= so.unlockablesList.unlockables.Count)
            return;
        UnlockableItem item = so.unlockablesList.unlockables[m.unlockableID];
        // A rack in storage is not placed, so neither side does anything.
        if (item.inStorage) return;
        AutoParentToShip ap = m.parentObject;

        // One handler serves both roles: the host has read only the id and replies, while a client
        // goes on to read the three fields the host appended.
        if (IsHost)
        {
            // Answer the asking client with the host's offsets and whether
            // the rack was moved from its default spot.
            Send(MsgRackPose, sender, w =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(ap.positionOffset);
                w.WriteValueSafe(ap.rotationOffset);
                w.WriteValueSafe(item.hasBeenMoved);
            });
        }
        else
        {
            reader.ReadValueSafe(out Vector3 pos);
            reader.ReadValueSafe(out Vector3 euler);
            reader.ReadValueSafe(out bool moved);
            ShipBuildModeManager sb = ShipBuildModeManager.Instance;
            if (sb == null) return;
            // A moved rack is placed through the build-mode manager at the host's offsets, turned
            // from elevator-local into world space; an unmoved one is reset to its default spot.
            // The offsets are then written and MoveToOffset called so the auto-parent follows the
            // host's values.
            if (moved)
                sb.PlaceShipObject(so.elevatorTransform.TransformPoint(pos),
                    (so.elevatorTransform.rotation * Quaternion.Euler(euler)).eulerAngles, m, false);
            else
                sb.ResetShipObjectToDefaultPosition(m);
            ap.positionOffset = pos;
            ap.rotationOffset = euler;
            ap.MoveToOffset();
        }
    }

    // ── host → client auth ──────────────────────────────────────────────

    public static void BroadcastConfig()
    {
        // Recomputes prices from the current config and sends the settings to every connected
        // client except the host itself.
        if (!IsHost) return;
        Registry.ApplyPrices(Settings.FromConfig());
        foreach (ulong id in Clients()) SendConfig(id);
    }

    static void SendConfig(ulong client)
    {
        // Every send reads the config again, so a client gets the host's values as they are at
        // that moment.
        Settings.Values v = Settings.FromConfig();
        Send(MsgConfig, client, w => v.Write(w));
    }

    // Full state snapshot for a client that just joined (fixes late join).
    static void SendAllStates(ulong client)
    {
        // Only spawned items whose HasState is true are included; nothing is sent when none
        // qualify.
        List<HazardItem> items = UnityEngine.Object.FindObjectsOfType<HazardItem>()
            .Where(i => i != null && i.NetworkObject != null && i.NetworkObject.IsSpawned && i.HasState).ToList();
        if (items.Count == 0) return;
        SendStates(items, new List<ulong> { client });
        Plugin.Log.LogInfo($"HazardPay: sent {items.Count} item state(s) to client {client}.");
    }

    public static void BroadcastState(HazardItem item)
    {
        // Clients only, and only if any are connected; the host already holds the state.
        if (!IsHost || item == null) return;
        List<ulong> cs = Clients();
        if (cs.Count > 0) SendStates(new List<HazardItem> { item }, cs);
    }

    static void SendStates(List<HazardItem> items, List<ulong> targets)
    {
        NetworkManager nm = NetworkManager.Singleton;
        using FastBufferWriter w = new FastBufferWriter(8 + items.Count * 16, Allocator.Temp, 65536);
        w.WriteValueSafe(items.Count);
        foreach (HazardItem i in items)
        {
            i.GetState(out int mag, out int safety);
            w.WriteValueSafe(i.NetworkObjectId);
            w.WriteValueSafe(mag);
            w.WriteValueSafe(safety);
        }
        nm.CustomMessagingManager.SendNamedMessage(MsgState, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
    }

    // The payload packs mag + safety. Items not spawned yet keep theirs
    // in Pending until they take it.
    static void OnState(ulong sender, FastBufferReader r)
    {
        // The host is the source of item state, so it ignores any snapshot.
        if (IsHost) return;
        r.ReadValueSafe(out int count);
        for (int i = 0; i < count; i++)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int mag);
            r.ReadValueSafe(out int safety);
            HazardItem item = Find<HazardItem>(id);
            // An item not yet spawned on this client keeps its values in Pending by network id; a
            // later record for the same id overwrites the earlier one.
            if (item != null) item.SetState(mag, safety);
            else Pending[id] = (mag, safety);
        }
    }

    /// <summary>
    /// Gives an item its buffered state once and removes the entry; returns false with zeros when
    /// nothing waits or the item has no NetworkObject.
    /// </summary>
    internal static bool TakePending(HazardItem item, out int mag, out int safety)
    {
        mag = safety = 0;
        if (item == null || item.NetworkObject == null) return false;
        if (!Pending.TryGetValue(item.NetworkObjectId, out var v)) return false;
        Pending.Remove(item.NetworkObjectId);
        mag = v.mag;
        safety = v.safety;
        return true;
    }

    // ── client → host: fire + authoritative shots ──────────────────────

    public static void RequestFire(GunItem gun, ushort shotId, Vector3 origin, Vector3 dir, bool aimed)
    {
        // On the host the request runs in place with sender 0UL, so HeldBySender checks the host's
        // own player.
        if (IsHost) { HostFire(gun, shotId, origin, dir, aimed, 0UL); return; }
        Send(MsgFire, 0UL, w =>
        {
            w.WriteValueSafe(gun.NetworkObjectId);
            w.WriteValueSafe(shotId);
            w.WriteValueSafe(origin);
            w.WriteValueSafe(dir);
            w.WriteValueSafe(aimed);
        });
    }

    static void OnFire(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out ushort shotId);
        r.ReadValueSafe(out Vector3 origin);
        r.ReadValueSafe(out Vector3 dir);
        r.ReadValueSafe(out bool aimed);
        // Find returns null for an id that is not spawned, and HostFire's holder check then ends
        // the request.
        HostFire(Find<GunItem>(id), shotId, origin, dir, aimed, sender);
    }

    static void HostFire(GunItem gun, ushort shotId, Vector3 origin, Vector3 dir, bool aimed, ulong sender)
    {
        PlayerControllerB holder = HeldBySender(gun, sender);
        if (holder == null) return;
        // HostCanFire returns a reason when the shot is refused and null when it is allowed.
        string refuse = gun.HostCanFire();
        if (refuse != null)
        {
            Plugin.Log.LogInfo($"HazardPay: shot refused ({gun.Kind}, {refuse}).");
            BroadcastState(gun); // drags the client's prediction back
            return;
        }
        // an origin more than 3 m from the shooter's camera is replaced by it
        Transform cam = holder.gameplayCamera.transform;
        if (Vector3.Distance(origin, cam.position) > Rules.MaxOriginError) origin = cam.position;
        // A near-zero direction, with squared length up to 0.001, is replaced by the camera
        // forward instead of being normalized.
        dir = dir.sqrMagnitude > 0.001f ? dir.normalized : cam.forward;

        // HostShoot returns the hits, then HostAfterShot updates the gun; the mag and safety
        // written below are read after both.
        List<HitInfo> hits = gun.HostShoot(holder, origin, dir, aimed);
        gun.HostAfterShot();

        List<ulong> targets = Clients();
        if (targets.Count > 0)
        {
            using FastBufferWriter w = new FastBufferWriter(64 + hits.Count * 32, Allocator.Temp, 8192);
            w.WriteValueSafe(gun.NetworkObjectId);
            w.WriteValueSafe(sender);
            w.WriteValueSafe(shotId);
            w.WriteValueSafe(origin);
            w.WriteValueSafe(aimed);
            gun.GetState(out int mag, out int safety);
            w.WriteValueSafe(mag);
            w.WriteValueSafe(safety);
            w.WriteValueSafe((byte)hits.Count);
            foreach (HitInfo h in hits) h.Write(w);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                MsgShot, targets, w, NetworkDelivery.ReliableSequenced);
        }
        // The host plays the shot locally after the clients have been sent it.
        gun.OnShot(sender, shotId, origin, aimed, hits);
    }

    /// <summary>
    /// Every client receives this, including the shooter, since Clients excludes only the server
    /// id.
    /// </summary>
    static void OnShot(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong gunId);
        r.ReadValueSafe(out ulong shooterId);
        r.ReadValueSafe(out ushort shotId);
        r.ReadValueSafe(out Vector3 origin);
        r.ReadValueSafe(out bool aimed);
        r.ReadValueSafe(out int mag);
        r.ReadValueSafe(out int safety);
        r.ReadValueSafe(out byte n);
        List<HitInfo> hits = new List<HitInfo>(n);
        for (int i = 0; i < n; i++) hits.Add(HitInfo.Read(r));

        GunItem gun = Find<GunItem>(gunId);
        if (gun == null) return;
        // The host's mag and safety are applied before the shot plays, replacing the client's own
        // values.
        gun.SetState(mag, safety);
        gun.OnShot(shooterId, shotId, origin, aimed, hits);
    }

    // ── client → host: safety toggle ────────────────────────────────────

    public static void RequestSafety(GunItem gun, bool on)
    {
        // The host applies the toggle directly; a client sends the gun id and the wanted value.
        if (IsHost) { HostSafety(gun, on, 0UL); return; }
        Send(MsgSafety, 0UL, w =>
        {
            w.WriteValueSafe(gun.NetworkObjectId);
            w.WriteValueSafe(on);
        });
    }

    static void OnSafety(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out bool on);
        HostSafety(Find<GunItem>(id), on, sender);
    }

    static void HostSafety(GunItem gun, bool on, ulong sender)
    {
        // Any holder may set the safety; the new value reaches every client through a state
        // broadcast.
        if (HeldBySender(gun, sender) == null) return;
        gun.SafetyOn = on;
        BroadcastState(gun);
    }

    // ── client → host: reload ───────────────────────────────────────────

    public static void RequestReload(GunItem gun)
    {
        if (IsHost) { HostReload(gun, 0UL); return; }
        Send(MsgReload, 0UL, w =>
        {
            w.WriteValueSafe(gun.NetworkObjectId);
        });
    }

    static void OnReload(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        HostReload(Find<GunItem>(id), sender);
    }

    static void HostReload(GunItem gun, ulong sender)
    {
        PlayerControllerB holder = HeldBySender(gun, sender);
        // A second request while a step is already running for this gun is ignored.
        if (holder == null || HostReloads.ContainsKey(gun)) return;
        int reserve = Ammo.Count(holder, gun.AmmoType);
        float secs = gun.HostReloadSeconds(reserve);
        // The holder's reserve decides the step length; zero or less means nothing to reload, and
        // the state is sent again so the client's view is reset to the host's.
        if (secs <= 0f) { BroadcastState(gun); return; }
        StartReloadStep(gun, sender, secs);
    }

    /// <summary>
    /// Records the step's end time, tells each client the duration and whether the gun was empty
    /// when the step began, then runs the same callback on the host. Example: 2.5 seconds at
    /// Time.time 40 sets done to 42.5.
    /// </summary>
    static void StartReloadStep(GunItem gun, ulong sender, float seconds)
    {
        bool empty = gun.Rounds == 0;
        HostReloads[gun] = (sender, Time.time + seconds);
        List<ulong> targets = Clients();
        if (targets.Count > 0)
        {
            using FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp);
            w.WriteValueSafe(gun.NetworkObjectId);
            w.WriteValueSafe(seconds);
            w.WriteValueSafe(empty);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                MsgReloading, targets, w, NetworkDelivery.ReliableSequenced);
        }
        gun.OnReloading(seconds, empty);
    }

    // Called every frame while online: finish reloads whose time is up.
    internal static void TickReloads()
    {
        if (HostReloads.Count == 0) return;
        // Loops over a copy because entries are removed, and added again through StartReloadStep,
        // inside the loop.
        foreach (var kv in HostReloads.ToList())
        {
            GunItem gun = kv.Key;
            if (gun == null) { HostReloads.Remove(gun); continue; }
            PlayerControllerB holder = gun.playerHeldBy;
            // The reload is cancelled when the gun is dropped, pocketed, or now held by a client
            // other than the one that started it.
            if (holder == null || holder.actualClientId != kv.Value.client || gun.isPocketed)
            {
                HostReloads.Remove(gun);
                gun.OnReloadCancelled();
                BroadcastState(gun);
                continue;
            }
            // Steps whose end time has not come yet are kept for a later frame.
            if (Time.time < kv.Value.done) continue;
            HostReloads.Remove(gun);
            gun.HostFinishReload(holder);
            BroadcastState(gun);
            // Reloads can chain: after a step finishes, the reserve is counted again, and if
            // HostNextReloadSeconds returns more than zero a new step starts for the same client.
            float more = gun.HostNextReloadSeconds(Ammo.Count(holder, gun.AmmoType));
            if (more > 0f) StartReloadStep(gun, kv.Value.client, more);
        }
    }

    public static void RequestReloadStop(GunItem gun)
    {
        if (IsHost) { HostReloadStop(gun, 0UL); return; }
        // A client sends only the gun id; the host matches it against its running step.
        Send(MsgReloadStop, 0UL, w =>
        {
            w.WriteValueSafe(gun.NetworkObjectId);
        });
    }

    static void OnReloadStop(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        HostReloadStop(Find<GunItem>(id), sender);
    }

    // The holder gave up (canceled the reload, swapped weapons): drop the
    // step before it finishes.
    static void HostReloadStop(GunItem gun, ulong sender)
    {
        // Only the client that started the reload can stop it; unknown guns, or guns with no step
        // running, are ignored.
        if (gun == null || !HostReloads.TryGetValue(gun, out var e) || e.client != sender) return;
        HostReloads.Remove(gun);
        gun.OnReloadCancelled();
        BroadcastState(gun);
    }

    // ── symmetric poses ──────────────────────────────────────────────────

    public static void SendPose(HazardItem item, byte flags)
    {
        // Nothing is sent while offline or for items without a NetworkObject.
        if (item == null || item.NetworkObject == null || !Online) return;
        if (IsHost) { HostPose(item, flags, 0UL); return; }
        Send(MsgPose, 0UL, w =>
        {
            w.WriteValueSafe(item.NetworkObjectId);
            w.WriteValueSafe(flags);
        });
    }

    static void OnPose(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out byte flags);
        HostPose(Find<HazardItem>(id), flags, sender);
    }

    // Validate against the sender's held weapon, apply on the host, and
    // fan out to everyone but the sender.
    static void HostPose(HazardItem item, byte flags, ulong sender)
    {
        if (item == null) return;
        // Flags of 0 skip the holding check; any other flags require the sender to hold the item.
        if (flags != 0 && HeldBySender(item, sender) == null) return;
        // When the sender is the host itself, OnPose is not called here; poses from other senders
        // are applied on the host.
        if (sender != NetworkManager.ServerClientId) item.OnPose(flags);
        foreach (ulong id in Clients())
        {
            // The sender is skipped, and every other client gets MsgPosed.
            if (id == sender) continue;
            Send(MsgPosed, id, w =>
            {
                w.WriteValueSafe(item.NetworkObjectId);
                w.WriteValueSafe(flags);
            });
        }
    }

    static void OnPosed(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out byte flags);
        HazardItem item = Find<HazardItem>(id);
        // Ids that match no spawned item are ignored.
        if (item != null) item.OnPose(flags);
    }

    // ── client → host: railgun overheat ─────────────────────────────────

    public static void RequestOverheat(RailgunItem gun)
    {
        if (IsHost) { HostOverheat(gun, 0UL); return; }
        // A client sends only the rail gun's id; the host decides whether it overheats.
        Send(MsgOverheat, 0UL, w =>
        {
            w.WriteValueSafe(gun.NetworkObjectId);
        });
    }

    static void OnOverheat(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        HostOverheat(Find<RailgunItem>(id), sender);
    }

    static void HostOverheat(RailgunItem gun, ulong sender)
    {
        PlayerControllerB holder = HeldBySender(gun, sender);
        // The gun's HostOverheat decides whether an overheat happens; when it returns false
        // nothing is hurt or sent.
        if (holder == null || !gun.HostOverheat()) return;
        // The holder takes blast damage aimed backward along -forward, and no shove is added.
        HurtPlayer(holder, Rules.RailOverheatDamage, -holder.transform.forward, CauseOfDeath.Blast, Vector3.zero);
        BroadcastState(gun);
        // Clients get the new state and then the overheat event; the host plays its own copy last.
        foreach (ulong id in Clients())
            Send(MsgOverheated, id, w => w.WriteValueSafe(gun.NetworkObjectId));
        gun.OnOverheated();
    }

    static void OnOverheated(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        // Ids that match no spawned rail gun are ignored.
        Find<RailgunItem>(id)?.OnOverheated();
    }

    static void OnReloading(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out float seconds);
        r.ReadValueSafe(out bool empty);
        // Clients play the reload step with the host's duration and empty flag.
        Find<GunItem>(id)?.OnReloading(seconds, empty);
    }

    // ── client → host: swing (melee sweep runs on the host) ─────────────

    public static void RequestSwing(BatItem bat, bool full,
        Vector3 eye, Vector3 forward, Vector3 right)
    {
        // The host sweeps directly; a client sends its eye position and view basis for the host to
        // check.
        if (IsHost) { HostSwing(bat, full, eye, forward, right, 0UL); return; }
        Send(MsgSwing, 0UL, w =>
        {
            w.WriteValueSafe(bat.NetworkObjectId);
            w.WriteValueSafe(full);
            w.WriteValueSafe(eye);
            w.WriteValueSafe(forward);
            w.WriteValueSafe(right);
        });
    }

    static void OnSwing(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out bool full);
        r.ReadValueSafe(out Vector3 eye);
        r.ReadValueSafe(out Vector3 forward);
        r.ReadValueSafe(out Vector3 right);
        // A null bat from an unknown id fails the holder check in HostSwing.
        HostSwing(Find<BatItem>(id), full, eye, forward, right, sender);
    }

    static void HostSwing(BatItem bat, bool full, Vector3 eye,
        Vector3 fwd, Vector3 right, ulong sender)
    {
        PlayerControllerB holder = HeldBySender(bat, sender);
        if (holder == null) return;
        // A swing that comes too soon is only logged; unlike a refused shot, no state is sent
        // back.
        if (!bat.HostCanSwing()) { Plugin.Log.LogInfo("HazardPay: swing refused (too soon)."); return; }

        Transform cam = holder.gameplayCamera.transform;
        // When the eye is more than MaxOriginError from the camera, all three vectors are taken
        // from the camera together, so position and basis always come from one source.
        if (Vector3.Distance(eye, cam.position) > Rules.MaxOriginError) { eye = cam.position; fwd = cam.forward; right = cam.right; }

        // The sweep runs on the host with the forward and right vectors normalized.
        List<HitInfo> hits = Hits.BatSweep(bat, holder, full, eye, fwd.normalized, right.normalized);

        List<ulong> targets = Clients();
        if (targets.Count > 0)
        {
            using FastBufferWriter w = new FastBufferWriter(32 + hits.Count * 32, Allocator.Temp, 8192);
            w.WriteValueSafe(bat.NetworkObjectId);
            w.WriteValueSafe(sender);
            w.WriteValueSafe(full);
            w.WriteValueSafe((byte)hits.Count);
            foreach (HitInfo h in hits) h.Write(w);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                MsgSwung, targets, w, NetworkDelivery.ReliableSequenced);
        }
        bat.OnSwung(sender, full, hits);
    }

    static void OnSwung(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out ulong swingerId);
        r.ReadValueSafe(out bool full);
        r.ReadValueSafe(out byte n);
        List<HitInfo> hits = new List<HitInfo>(n);
        for (int i = 0; i < n; i++) hits.Add(HitInfo.Read(r));
        // Ids that match no spawned bat are ignored after the payload is read.
        Find<BatItem>(id)?.OnSwung(swingerId, full, hits);
    }

    // ── host → victim: damage / stun / equipment loss ──────────────────

    public static void HurtPlayer(PlayerControllerB victim, int damage, Vector3 dir,
        CauseOfDeath cause, Vector3 shove)
    {
        // Only the host deals damage, and damage of zero or less is dropped. The host's own player
        // is hurt directly; any other victim gets MsgHurt sent to its client alone.
        if (!IsHost || victim == null || damage <= 0) return;
        PlayerControllerB host = GameNetworkManager.Instance.localPlayerController;
        if (victim == host) { ApplyHurt(damage, dir, cause, shove); return; }
        Send(MsgHurt, victim.actualClientId, w =>
        {
            w.WriteValueSafe(damage);
            w.WriteValueSafe(dir);
            w.WriteValueSafe((int)cause);
            w.WriteValueSafe(shove);
        });
    }

    static void OnHurt(ulong sender, FastBufferReader r)
    {
        // Damage orders are accepted only from the server.
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out int damage);
        r.ReadValueSafe(out Vector3 dir);
        r.ReadValueSafe(out int cause);
        r.ReadValueSafe(out Vector3 shove);
        ApplyHurt(damage, dir, (CauseOfDeath)cause, shove);
    }

    static void ApplyHurt(int damage, Vector3 dir, CauseOfDeath cause, Vector3 shove)
    {
        PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p == null || p.isPlayerDead || !p.isPlayerControlled) return;
        // The direction is scaled by 10 before DamagePlayer gets it; for example, a unit direction
        // becomes a vector of length 10.
        p.DamagePlayer(damage, true, true, cause, 0, false, dir * 10f);
        // A shove with squared length over 0.01, so length over 0.1, is added to the external
        // force, and only if the hit did not kill.
        if (shove.sqrMagnitude > 0.01f && !p.isPlayerDead)
            p.externalForceAutoFade += shove;
    }

    public static void StunEnemy(EnemyAI enemy, float seconds, PlayerControllerB by)
    {
        // The host stuns its own copy first, then sends each client the enemy id, duration and
        // stunning player's client id, with ulong.MaxValue when no player is given.
        if (!IsHost || enemy == null || enemy.NetworkObject == null) return;
        enemy.SetEnemyStunned(true, seconds, by);
        ulong byId = by != null ? by.actualClientId : ulong.MaxValue;
        foreach (ulong c in Clients())
            Send(MsgStun, c, w =>
            {
                w.WriteValueSafe(enemy.NetworkObjectId);
                w.WriteValueSafe(seconds);
                w.WriteValueSafe(byId);
            });
    }

    static void OnStun(ulong sender, FastBufferReader r)
    {
        // The host already stunned the enemy in StunEnemy.
        if (IsHost) return;
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out float seconds);
        r.ReadValueSafe(out ulong byId);
        EnemyAI e = Find<EnemyAI>(id);
        // PlayerByClient returns null when byId matches no controlled or dead player, which
        // includes the ulong.MaxValue marker.
        if (e != null) e.SetEnemyStunned(true, seconds, PlayerByClient(byId));
    }

    // Host tells the holding client to drop a slot's item (no respawn).
    public static void Consume(PlayerControllerB holder, int slot)
    {
        // The host empties its own slot directly; any other holder's client is told the slot
        // index.
        if (!IsHost || holder == null) return;
        PlayerControllerB host = GameNetworkManager.Instance.localPlayerController;
        if (holder == host) { ApplyConsume(slot); return; }
        Send(MsgConsume, holder.actualClientId, w => w.WriteValueSafe(slot));
    }

    static void OnConsume(ulong sender, FastBufferReader r)
    {
        // Consume orders are accepted only from the server.
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out int slot);
        ApplyConsume(slot);
    }

    static void ApplyConsume(int slot)
    {
        PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Negative, out-of-range and empty slots are ignored.
        if (p == null || slot < 0 || slot >= p.ItemSlots.Length || p.ItemSlots[slot] == null) return;
        p.DestroyItemInSlotAndSync(slot);
    }

    // ── helpers ─────────────────────────────────────────────────────────

    // Host-side check: the weapon is actually held by its requester.
    static PlayerControllerB HeldBySender(GrabbableObject item, ulong sender)
    {
        // A null item, no holder or a pocketed item are refused without logging; only a holder
        // mismatch is logged.
        if (item == null || item.playerHeldBy == null || item.isPocketed) return null;
        if (item.playerHeldBy.actualClientId != sender)
        {
            Plugin.Log.LogInfo("HazardPay: refused (sender isn't holding it).");
            return null;
        }
        return item.playerHeldBy;
    }

    internal static PlayerControllerB PlayerByClient(ulong client)
    {
        PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (all == null) return null;
        // Slots that are neither controlled nor dead are skipped even when their actualClientId
        // matches.
        return all.FirstOrDefault(p => p != null && p.actualClientId == client && (p.isPlayerControlled || p.isPlayerDead));
    }

    // Find our component under a spawned object by its network id.
    internal static T Find<T>(ulong id) where T : Component
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null) return null;
        // Looks up the spawned NetworkObject by id and searches it and its children for T; null
        // when the id is not spawned or has no such component.
        return nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no != null
            ? no.GetComponentInChildren<T>()
            : null;
    }

    static List<ulong> Clients()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // The server id is left out, so on the host this lists remote clients only; the host's own
        // effects come through direct calls.
        return nm != null
            ? nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList()
            : new List<ulong>();
    }

    static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        using FastBufferWriter w = new FastBufferWriter(128, Allocator.Temp, 4096);
        write?.Invoke(w);
        nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }
}
