using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;

namespace NpcVoiceMod;

/// <summary>
/// The network layer. The lines come from the files in UserData, so only small
/// notes about what the NPC is doing go over the wire and the audio is played
/// from each player's own files where possible.
///
/// What goes over is;
///  - spawn / despawn
///  - a quick pose a few times a second while anybody is around
///  - the line that is playing, just the file name, everybody plays it from their own copy
///  - the audio of a line that another player does not have, in chunks
///  - what a player said to, did to or how they hurt an NPC, sent to the machine that simulates it
///
/// Everything is wrapped so the mod still works with no server and without Fusion.
/// </summary>
public static class Net
{
    public static bool Available { get; private set; }
    public static bool Online
    {
        get
        {
            if (!Available) return false;
            try { return FusionBridge.HasServer(); }
            catch { return false; }
        }
    }

    public static byte LocalId
    {
        get
        {
            // 0 when Fusion is not there or the call throws.
            try { return Available ? FusionBridge.LocalId() : (byte)0; }
            catch { return 0; }
        }
    }

    public static void Init()
    {
        try
        {
            // Fusion is detected by any loaded mod whose name contains "Fusion".
            Available = MelonBase.RegisteredMelons.Any(m => m.Info != null
                        && m.Info.Name != null && m.Info.Name.Contains("Fusion"));
            if (Available) InitFusion();
        }
        catch (Exception e)
        {
            Available = false;
            MelonLogger.Warning("[Net] Fusion support disabled: " + e.Message);
        }
    }

    /// <summary>
    /// Every Fusion call sits in its own method that is never inlined, so the Fusion types are only
    /// loaded when that method is compiled, and that happens inside the caller's try. With no
    /// Fusion installed the mod still loads.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void InitFusion() => FusionBridge.Init();

    static int _counter;

    public static int NewId() => UnityEngine.Random.Range(1, int.MaxValue) ^ ++_counter;

    // this machines NPCs

    public static void OnLocalSpawned(BotNpc b)
    {
        if (!Online) return;
        try { SendSpawnTo(b, null); } catch (Exception e) { MelonLogger.Warning("[Net] spawn: " + e.Message); }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendSpawnTo(BotNpc b, byte? target)
    {
        FusionBridge.SendSpawn(new NpcSpawnData
        {
            Id = b.NetId, Owner = LocalId, Barcode = b.AvatarBarcode ?? "",
            Title = b.AvatarTitle ?? "", Preset = (byte)b.Preset,
            X = b.Home.x, Y = b.Home.y, Z = b.Home.z, Yaw = b.Yaw
        }, target);
    }

    public static void OnLocalDespawned(BotNpc b)
    {
        if (!Online || b.IsRemote) return;
        try { SendDespawn(b.NetId); } catch { }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendDespawn(int id) => FusionBridge.SendDespawn(new NpcIdData { Id = id });

    /// <summary>Called when a bot's voice source is created, so the Fusion gun and hellfire systems can not pick it up.</summary>
    public static void MakeFusionSafe(GameObject rigRoot)
    {
        if (!Available) return;
        try { AddAntiHasher(rigRoot); } catch { }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void AddAntiHasher(GameObject go) => FusionBridge.AddAntiHasher(go);

    // pose

    const float PoseRate = 1f/15f;
    static float _nextPoseSend;

    public static void Update(List<BotNpc> bots)
    {
        if (!Online || Time.time < _nextPoseSend) return;
        // Counted from now rather than from the last send time, so a long frame does not cause a
        // burst of sends. 1/15 s is 15 sends a second.
        _nextPoseSend = Time.time + PoseRate;
        foreach (var b in bots)
        {
            if (b.IsRemote || !b.Ready || b.Rig == null) continue;
            try { SendPose(b); } catch { }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendPose(BotNpc b)
    {
        var p = new NpcPoseData { Id = b.NetId };
        b.WriteNetPose(p.F);
        // Bit 0 is the dead flag. OnRemotePose reads it back with flags & 1.
        p.Flags = (byte)(b.Dead ? 1 : 0);
        FusionBridge.SendPose(p);
    }

    // lines coming out of my own bot

    public static void OnLocalSay(BotNpc b, VoiceCategory cat, VoiceLine line)
    {
        if (!Online || b.IsRemote || line == null) return;
        try { SendSay(b, cat, line); } catch (Exception e) { MelonLogger.Warning("[Net] say: " + e.Message); }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendSay(BotNpc b, VoiceCategory cat, VoiceLine line)
    {
        FusionBridge.SendSay(new NpcSayData
        {
            Id = b.NetId, Category = (byte)cat,
            // the relative path and size, the receiver looks in its own library
            // for the same file and only downloads it if it is not there.
            File = line.RelPath ?? "", Size = line.FileSize,
            SrcBarcode = line.SrcBarcode ?? b.AvatarBarcode, SrcTitle = line.SrcTitle ?? b.AvatarTitle
        });
        Stats.SaySent++;
    }

    // a line this NPC heard, sent to the machine that simulates it

    public static void SendHeard(BotNpc b, string topic, string text, Vector3 speakerHead)
        => SendEvent(b, EvHeard, topic, text, speakerHead, 0, 0);

    public static void SendTouched(BotNpc b, Vector3 toucherHead)
        => SendEvent(b, EvTouched, "", "", toucherHead, 0, 0);

    public static void SendDamage(BotNpc b, float damage, byte type, Vector3 origin)
        => SendEvent(b, EvDamage, "", "", origin, damage, type);

    public const byte EvHeard = 1, EvTouched = 2, EvDamage = 3;

    static void SendEvent(BotNpc b, byte kind, string topic, string text,
                          Vector3 v, float d, byte extra)
    {
        // Events only go out for NPCs another machine simulates. The owner of a local NPC handles
        // them directly.
        if (!Online || !b.IsRemote) return;
        try { SendEventRaw(b, kind, topic, text, v, d, extra); } catch (Exception e) { MelonLogger.Warning("[Net] event: " + e.Message); }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendEventRaw(BotNpc b, byte kind, string topic, string text, Vector3 v, float d, byte extra)
    {
        FusionBridge.SendToOwner(new NpcEventData
        {
            Id = b.NetId, Kind = kind, Topic = topic ?? "", Text = text ?? "",
            A = v.x, B = v.y, C = v.z, D = d, Extra = extra
        }, b.Owner);
    }

    // players coming and going

    public static void OnPlayerJoined(byte id)
    {
        // Every local NPC is sent to the new player only, so it sees NPCs spawned before it
        // joined.
        foreach (var b in Main.Bots)
            if (!b.IsRemote && b.Rig != null)
                try { SendSpawnTo(b, id); } catch { }
    }

    public static void OnPlayerLeft(byte id)
    {
        // Iterates over a copy because bots are removed from the list inside the loop.
        foreach (var b in Main.Bots.ToList())
            if (b.IsRemote && b.Owner == id) { b.Destroy(); Main.Bots.Remove(b); }
        // Spawns from the player who left are dropped, or they would appear with no owner to drive
        // them.
        _pendingSpawns.RemoveAll(p => p.Owner == id);
    }

    // remote NPCs

    public static BotNpc Find(int id)
        => Main.Bots.FirstOrDefault(b => b.NetId == id && b.Rig != null);

    public static void OnRemoteSpawn(int id, byte owner, string barcode, string title,
                                     NpcPreset preset, Vector3 pos, float yaw)
    {
        // Ignores our own spawn coming back, and spawns for ids that are already known or queued.
        if (owner == LocalId) return;
        if (Main.Bots.Any(b => b.NetId == id)) return;
        if (_pendingSpawns.Any(p => p.Id == id)) return;

        // Queued rather than spawned at once, because the level or rig may not be ready yet. The
        // entry expires after 60 s.
        _pendingSpawns.Add(new PendingSpawn
        {
            Id = id, Owner = owner, Barcode = barcode, Title = title,
            Preset = preset, Pos = pos, Yaw = yaw, Until = Time.time + 60
        });
    }

    static readonly List<PendingSpawn> _pendingSpawns = new List<PendingSpawn>();

    class PendingSpawn
    {
        public int Id;
        public byte Owner;
        public string Barcode, Title;
        public NpcPreset Preset;
        public Vector3 Pos;
        public float Yaw;
        public float Until;
    }

    public static void ProcessPending()
    {
        if (_pendingSpawns.Count == 0) return;
        // Waits while there is no player rig or the level is still loading. The queue is kept
        // until then.
        if (BoneLib.Player.RigManager == null || !Main.LevelReady) return;

        foreach (var p in _pendingSpawns.ToList())
        {
            // Each entry is removed before the attempt, so a spawn is tried at most once.
            _pendingSpawns.Remove(p);
            if (Time.time > p.Until) continue;
            if (Main.Bots.Any(b => b.NetId == p.Id)) continue;
            Main.Instance?.SpawnRemote(p.Id, p.Owner, p.Barcode, p.Title, p.Preset, p.Pos, p.Yaw);
        }
    }

    public static void OnRemoteDespawn(int id)
    {
        var b = Main.Bots.FirstOrDefault(x => x.NetId == id && x.IsRemote);
        if (b == null) return;
        b.Destroy();
        Main.Bots.Remove(b);
    }

    public static void OnRemotePose(int id, float[] f, byte flags)
    {
        var b = Find(id);
        if (b != null && b.IsRemote) b.ApplyNetPose(f, (flags & 1) != 0);
    }

    public static void OnEvent(NpcEventData d)
        => HandleEvent(d.Id, d.Kind, d.Topic, d.Text, new Vector3(d.A, d.B, d.C), d.D, d.Extra);

    static void HandleEvent(int id, byte kind, string topic, string text, Vector3 v, float dmg, byte extra)
    {
        var b = Find(id);
        // Only the machine that simulates the NPC acts on it. Others ignore the event.
        if (b == null || b.IsRemote) return; // for the machine that simulates this NPC

        switch (kind)
        {
            case EvHeard:
                MelonLogger.Msg($"[Net] another player said '{text}' ({topic}) to {b.AvatarTitle}");
                // a hands up call is for everyone in the area, not just the NPC that was looked at
                if (topic == "HandsUp")
                {
                    // Reaches every live local NPC within 10 m of the speaker's head.
                    foreach (var o in Main.Bots)
                        if (!o.IsRemote && o.Rig != null && !o.Dead && Vector3.Distance(o.HeadPos, v) < 10)
                            o.React(topic, text, v);
                }
                else b.React(topic, text, v);
                break;

            case EvTouched:
                b.OnTouched(v);
                break;

            case EvDamage:
                b.ApplyDamage(dmg, extra, v);
                break;
        }
    }

    // the voice lines an NPC used

    static string ReceivedFolder => System.IO.Path.Combine(
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "NPCVoiceLines", "_Received");

    static string CachePath(string srcTitle, string rel, int size)
        => System.IO.Path.Combine(ReceivedFolder,
            VoiceLibrary.SafeName(srcTitle) + "_" + size + "_" + VoiceLibrary.SafeName(rel.Replace('/', '_').Replace('\\', '_'))
            );

    static readonly Dictionary<string, Pending> _waitingFor = new Dictionary<string, Pending>();
    static readonly Dictionary<string, byte[][]> _chunks = new Dictionary<string, byte[][]>();
    static readonly Dictionary<string, VoiceLine> _receivedLines = new Dictionary<string, VoiceLine>();

    /// <summary>Counters of the voice line traffic, for the console.</summary>
    public static class Stats
    {
        public static int SaySent, SayReceived, PlayedLocal, Requested, RequestsServed;
        public static int ChunksSent, ChunksReceived, Downloaded, Failed;

        public static string Summary()
            => $"sent {SaySent} / received {SayReceived} lines, played {PlayedLocal}, " +
               $"downloads {Downloaded}/{Requested}, served {RequestsServed}, " +
               $"chunks {ChunksSent} out {ChunksReceived} in, failed {Failed}";
    }

    sealed class Pending
    {
        public float Time;
        public VoiceCategory Cat;
        public string Cache;
    }

    public static void OnRemoteSay(int id, VoiceCategory cat, string rel, int size,
                                   string srcBarcode, string srcTitle)
    {
        Stats.SayReceived++;
        var b = Find(id);
        if (b == null || !b.IsRemote || string.IsNullOrEmpty(rel))
        {
            MelonLogger.Msg($"[Net] say for unknown NPC {id}");
            return;
        }
        // older message without the source in it, it was from the same avatar as the bot on the sender
        if (string.IsNullOrEmpty(srcBarcode)) { srcBarcode = b.AvatarBarcode; srcTitle = b.AvatarTitle; }

        // the exact file by walking the library
        var local = VoiceLibrary.FindByRelPath(srcBarcode, srcTitle, rel, size);

        // The size is part of the name, so two different files with the same relative path do not
        // overwrite each other. E.g. title "Bob", "lines/hi.wav" and 1234 bytes are built from
        // "Bob", "_1234_" and "lines_hi.wav", each passed through SafeName.
        var cache = CachePath(srcTitle, rel, size);
        // The in-memory table is checked before the disk, so a file is loaded from the cache at
        // most once.
        if (local == null && !_receivedLines.TryGetValue(cache, out local) && System.IO.File.Exists(cache))
        {
            // cached already (seen that filename before) but the library has not been
            // rescanned since, so read it directly or we would re-download a file we have
            local = VoiceLibrary.LoadFile(cache);
            if (local != null) _receivedLines[cache] = local;
        }
        if (local != null)
        {
            b.PlayLine(local, cat);
            Stats.PlayedLocal++;
            return;
        }

        // This key must equal the one OnAudioChunk builds: the owner sends srcBarcode|rel as the
        // file key and the receiver puts the NPC id in front, so both sides must use the same
        // srcBarcode after the fallback above.
        var key = id + "|" + srcBarcode + "|" + rel;
        // Overwritten on every say, so the latest category and time are the ones used when the
        // download finishes.
        _waitingFor[key] = new Pending { Time = Time.time, Cat = cat, Cache = cache };

        // A new say for the same line within 15 s does not send another request, but it still
        // refreshes the pending entry above.
        if (_requestedAt.TryGetValue(key, out float t) && Time.time - t < 15f) return; // already asked for
        _requestedAt[key] = Time.time;

        Stats.Requested++;
        try { RequestAudio(b, rel, srcBarcode, srcTitle); } catch (Exception e) { MelonLogger.Warning("[Net] request failed: " + e.Message); Stats.Failed++; }
        MelonLogger.Msg($"[Net] downloading voice line '{rel}' ({srcTitle}) from player {b.Owner}");
        Main.Notify("Downloading voice line of " + b.AvatarTitle + "...", BoneLib.Notifications.NotificationType.Information);
    }

    readonly static Dictionary<string, float> _requestedAt = new Dictionary<string, float>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void RequestAudio(BotNpc b, string rel, string srcBarcode, string srcTitle)
        => FusionBridge.SendAudioRequest(new NpcAudioRequestData
        {
            Id = b.NetId, File = rel, Requester = LocalId,
            SrcBarcode = srcBarcode ?? "", SrcTitle = srcTitle ?? ""
        }, b.Owner);

    public static void OnAudioRequest(int id, string rel, byte requester, string srcBarcode, string srcTitle)
    {
        var b = Find(id);
        if (b == null || b.IsRemote) { MelonLogger.Msg($"[Net] audio request for unknown NPC {id}"); return; }
        if (string.IsNullOrEmpty(srcBarcode)) { srcBarcode = b.AvatarBarcode; srcTitle = b.AvatarTitle; }

        // the exact file (by its path relative to the library)
        var source = VoiceLibrary.FindByRelPath(srcBarcode, srcTitle, rel, -1);
        if (source == null || !System.IO.File.Exists(source.FilePath))
        {
            MelonLogger.Warning($"[Net] player {requester} asked for '{rel}' but I don't have it");
            Stats.Failed++;
            return;
        }

        byte[] bytes;
        try
        {
            // The line goes out in the compact form from Wav, not as the raw file bytes.
            if (!Wav.Read(source.FilePath, out var pcm, out int ch, out int freq)) return;
            bytes = Wav.ToCompactBytes(pcm, ch, freq);
        }
        catch (Exception e) { MelonLogger.Warning("[Net] read: " + e.Message); return; }
        // 4 * 1048576 is 4194304 bytes, which is 512 chunks and stays under the 1024 chunk limit
        // the receiver accepts.
        if (bytes.Length > 4 * 1048576) return; // a voice line is not a 4MB file
        Stats.RequestsServed++;

        MelonLogger.Msg($"[Net] sending '{rel}' ({bytes.Length / 1024} KB) to player {requester}");
        MelonCoroutines.Start(SendChunks(id, srcBarcode + "|" + rel, bytes, requester));
    }

    static System.Collections.IEnumerator SendChunks(int id, string key, byte[] bytes, byte target)
    {
        // Rounds up, e.g. 20000 bytes gives (20000 + 8191) / 8192 = 3 chunks of 8192, 8192 and
        // 3616 bytes.
        int total = (bytes.Length + 0x2000 - 1) / 0x2000; // 8192 bytes per
        for (int i = 0; i < total; i++)
        {
            int n = Math.Min(0x2000, bytes.Length - i * 0x2000);
            var part = new byte[n];
            Buffer.BlockCopy(bytes, i * 0x2000, part, 0, n);
            try { SendChunk(id, key, i, total, part, target); Stats.ChunksSent++; }
            catch (Exception e) { MelonLogger.Warning("[Net] chunk send failed: " + e.Message); Stats.Failed++; yield break; }
            yield return null;
            yield return null; // one chunk per two frames
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendChunk(int id, string key, int i, int total, byte[] part, byte target)
        => FusionBridge.SendAudioChunk(new NpcAudioChunkData
        {
            Id = id, File = key, Index = i, Total = total, Bytes = part
        }, target);

    public static void OnAudioChunk(int id, string fileKey, int index, int total, byte[] data)
    {
        Stats.ChunksReceived++;
        // Index and total come from another machine, so they are checked before they are used as
        // array bounds.
        if (total <= 0 || total > 1024 || index < 0 || index >= total || data == null) return;
        if (data.Length > 0x2000) return; // the sender never puts more than 8192 bytes in a chunk

        var key = id + "|" + fileKey;
        // Chunks are only taken for lines this machine asked for, so other players cannot fill the
        // disk.
        if (!_waitingFor.ContainsKey(key)) return; // only lines this machine asked for
        // A total that differs from the buffer already here starts a new buffer, so the parts of
        // two different sends never get mixed.
        if (!_chunks.TryGetValue(key, out var arr) || arr == null || arr.Length != total)
        {
            arr = new byte[total][];
            _chunks[key] = arr;
        }
        arr[index] = data;
        if (arr.Any(p => p == null)) return; // still waiting for more

        _chunks.Remove(key);
        var b = Find(id);
        if (b == null) return;

        try
        {
            var all = arr.SelectMany(p => p).ToArray();
            if (!_waitingFor.TryGetValue(key, out var pending))
                pending = new Pending { Time = -100f, Cat = VoiceCategory.SmallTalk, Cache = null };

            // the file is named after where it came from
            string wantedFile = fileKey.Substring(fileKey.IndexOf('|') + 1);
            // The cache name uses the size from the say message rather than the downloaded length,
            // so the next say for the same line finds this file by CachePath.
            string cache = pending.Cache ?? CachePath(b.AvatarTitle, wantedFile, all.Length);

            System.IO.Directory.CreateDirectory(ReceivedFolder);
            System.IO.File.WriteAllBytes(cache, all);

            var line = VoiceLibrary.LoadFile(cache);
            if (line == null) { Stats.Failed++; return; }
            _receivedLines[cache] = line;
            Stats.Downloaded++;
            MelonLogger.Msg($"[Net] received voice line '{wantedFile}' ({all.Length / 1024} KB)");

            // Only plays it if the say that asked for it was under 10 s ago, otherwise it is just
            // kept for next time.
            if (Time.time - pending.Time < 10f)
            {
                b.PlayLine(line, pending.Cat);
                Stats.PlayedLocal++;
            }
            // Only removed on success, so a failed write or load still lets chunks for this key
            // in.
            _waitingFor.Remove(key);
        }
        catch (Exception e) { MelonLogger.Warning("[Net] audio: " + e.Message); Stats.Failed++; }
    }

    public static void ClearLevel()
    {
        // Queued spawns get a fresh 60 s, since the new level may take a while to load.
        foreach (var p in _pendingSpawns)
            p.Until = Time.time + 60;
        _waitingFor.Clear();
        _chunks.Clear();
        _requestedAt.Clear();
    }
}

// Lets the bot drive its own tracking instead of the player's controllers.
[HarmonyPatch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnRealHeptaEarlyUpdate))]
public static class BotTrackingPatch
{
    public static void Prefix(OpenControllerRig __instance)
    {
        try { Main.FindBot(__instance.manager)?.OverrideTracking(); } catch { }
    }
}

/// <summary>
/// The pose is set in OnUpdate and that normally runs more than once a frame, so
/// whatever was last written there is what the camera stays on. This runs after
/// every one of those updates and applies the pose again at the last moment.
/// </summary>
[HarmonyPatch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnUpdate))]
public static class BotPoseUpdatePatch
{
    public static void Postfix(OpenControllerRig __instance)
    {
        try { Main.FindBot(__instance.manager)?.ReapplyPose(); } catch { }
    }
}

// Apply the bot's pose again right before the art rig copies it.
[HarmonyPatch(typeof(ArtRig), nameof(ArtRig.ArtOutputUpdate))]
public static class BotPoseArtPatch
{
    public static void Prefix(PhysicsRig inRig)
    {
        try { Main.FindBot(inRig.manager)?.ReapplyPose(); } catch { }
    }
}

[HarmonyPatch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnEarlyUpdate))]
public static class BotEarlyUpdatePatch
{
    /// <summary>
    /// The static pause callback is taken off while a bot's rig runs its early update, so the bot
    /// does not fire the pause handlers meant for the player. It is put back in the postfix from
    /// __state.
    /// </summary>
    public static void Prefix(OpenControllerRig __instance, ref Il2CppSystem.Action<bool> __state)
    {
        __state = OpenControllerRig.OnPauseStateChange;
        if (Main.FindBot(__instance.manager) != null) OpenControllerRig.OnPauseStateChange = null;
    }
    public static void Postfix(Il2CppSystem.Action<bool> __state)
        => OpenControllerRig.OnPauseStateChange = __state;
}

[HarmonyPatch(typeof(OpenControllerRig), nameof(OpenControllerRig.OnBeginCameraRendering))]
public static class BotCameraPatch
{
    /// <summary>
    /// Returning false skips the original, so bot rigs never do the camera work meant for the
    /// player's view.
    /// </summary>
    public static bool Prefix(OpenControllerRig __instance)
        => Main.FindBot(__instance.manager) == null;
}

[HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
public static class BotDamagePatch
{
    /// <summary>
    /// A bot's damage goes to OnAttacked and the game's own handling is skipped. Players with no
    /// bot, or any exception here, fall through to the normal damage.
    /// </summary>
    public static bool Prefix(PlayerDamageReceiver __instance, Attack attack)
    {
        try
        {
            var health = __instance.health;
            if (health == null) return true;
            var bot = Main.FindBot(health._rigManager);
            if (bot == null) return true;
            bot.OnAttacked(attack);
            return false;
        }
        catch { return true; }
    }
}

// Open the mouth of a bot while it is talking.
[HarmonyPatch(typeof(ArtRig), nameof(ArtRig.ArtOutputLateUpdate))]
public static class BotJawPatch
{
    public static void Postfix(PhysicsRig inRig)
    {
        try
        {
            var bot = Main.FindBot(inRig.manager);
            if (bot == null) return;
            bot.ApplyJaw(bot.MouthOpen());
        }
        catch { }
    }
}

/// <summary>
/// Records from the microphone for the "make a new line" mode, trims the silence
/// off both ends and brings quiet takes up to a usable level.
/// </summary>
public static class Recorder
{
    public const int SampleRate = 44100;
    public static int MaxSeconds = 20;

    static UnityEngine.AudioClip _clip;
    static string _device;
    static float _startTime;
    public static string SelectedDevice = "";

    public static bool IsRecording { get; private set; }
    public static float Elapsed => IsRecording ? UnityEngine.Time.realtimeSinceStartup - _startTime : 0f;

    public static string[] Devices
    {
        get
        {
            try
            {
                var devs = UnityEngine.Microphone.devices;
                var list = new string[devs.Length];
                for (int i = 0; i < devs.Length; i++) list[i] = devs[i];
                return list;
            }
            catch { return Array.Empty<string>(); }
        }
    }

    public static bool Start()
    {
        if (IsRecording) return true;
        if (Devices.Length == 0) { MelonLoader.MelonLogger.Warning("No microphone found."); return false; }
        _device = string.IsNullOrEmpty(SelectedDevice) ? null : SelectedDevice;
        try
        {
            // A fixed length clip, we stop on time anyway.
            _clip = UnityEngine.Microphone.Start(_device, false, UnityEngine.Mathf.Clamp(MaxSeconds, 1, 60), SampleRate);
        }
        catch (Exception e) { MelonLoader.MelonLogger.Error("Microphone.Start failed: " + e.Message); return false; }
        if (_clip == null) return false;
        _startTime = UnityEngine.Time.realtimeSinceStartup;
        IsRecording = true;
        return true;
    }

    /// <returns>the recorded, trimmed audio, or null if nothing usable was captured</returns>
    public static float[] Stop(out int channels, out int frequency)
    {
        channels = 1; frequency = SampleRate;
        if (!IsRecording) return null;
        IsRecording = false;

        // The position is read before End, because the recorded length has to be known before the
        // device is stopped.
        int pos = UnityEngine.Microphone.GetPosition(_device);
        UnityEngine.Microphone.End(_device);
        if (_clip == null) return null;

        channels = _clip.channels;
        frequency = _clip.frequency;
        // A position of 0 means the fixed length clip is full, so the whole clip is taken.
        if (pos <= 0) pos = _clip.samples;

        // Counts interleaved samples, e.g. 3 s of mono at 44100 Hz is 132300 floats.
        int count = pos * channels;
        var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(count);
        _clip.GetData(arr, 0);
        var data = new float[count];
        for (int i = 0; i < count; i++) data[i] = arr[i];
        UnityEngine.Object.Destroy(_clip);
        _clip = null;

        return Trim(data, channels, frequency);
    }

    public static void Cancel()
    {
        if (!IsRecording) return;
        IsRecording = false;
        try { UnityEngine.Microphone.End(_device); } catch { }
        if (_clip != null) UnityEngine.Object.Destroy(_clip);
        _clip = null;
    }

    /// <summary>
    /// Stops 50 ms short of MaxSeconds, so it ends before the fixed length clip runs out.
    /// </summary>
    public static bool ReachedLimit() => IsRecording && Elapsed >= MaxSeconds - 0.05f;

    /// <summary>Cut the silence off both ends and raise a quiet take.</summary>
    static float[] Trim(float[] s, int channels, int freq)
    {
        const float thresh = 0.02f; // ~ -34 dBFS, above room noise, below anyone talking
        int first = -1, last = -1;
        float peak = 0f;
        for (int i = 0; i < s.Length; i++)
        {
            float a = Math.Abs(s[i]);
            if (a > peak) peak = a;
            if (a > thresh) { if (first < 0) first = i; last = i; }
        }
        // A take where nothing passes the threshold counts as no recording.
        if (first < 0 || peak < thresh) return null; // nothing but silence

        // keep a little either side so the start and end do not clip
        int pad = (int)(freq * 0.08f) * channels;
        first = Math.Max(0, first - pad);
        last = Math.Min(s.Length - 1, last + pad);

        // stop on a whole frame
        first -= first % channels;
        int len = (last - first + 1);
        len -= len % channels;
        // At 44100 Hz mono the shortest take kept is 6615 samples.
        if (len < freq * channels * 0.15f) return null; // under 150 ms is a click

        // bring the peak up towards 0.9, never quieter and at most four times louder
        float gain = UnityEngine.Mathf.Clamp(0.9f / peak, 1f, 4f);

        var o = new float[len];
        for (int i = 0; i < len; i++) o[i] = UnityEngine.Mathf.Clamp(s[first + i] * gain, -1f, 1f);

        // fade both ends so there is no click where the cut was
        int fade = Math.Min(len / 4, (int)(freq * 0.01f) * channels);
        for (int i = 0; i < fade; i++)
        {
            // k starts at 0, so the first and last samples end up silent.
            float k = (float)i / fade;
            o[i] *= k;
            o[len - 1 - i] *= k;
        }
        return o;
    }
}
