/*
 * Carries NPC state between players over LabFusion. FusionBridge registers the message handlers
 * and join/leave hooks, then offers Send helpers that relay one of the data classes either to all
 * other clients or to a single player picked by small ID. Each data class writes and reads its
 * fields in one fixed order through the same Serialize method. On receipt, the matching handler
 * class reads its data and passes the fields to the corresponding Net.On* method. Init has to run
 * before any of this, because it is what registers the handlers.
 */
using System;
using System.Runtime.CompilerServices;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Utilities;
using LabFusion.MonoBehaviours;
using MelonLoader;
using UnityEngine;

namespace NpcVoiceMod
{
    // Fusion/net-only.
    internal static class FusionBridge
    {
        /// <summary>
        /// NoInlining keeps each of these methods a separate call, so a caller does not compile
        /// their Fusion-typed bodies into its own code unless it actually calls them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            // Registers every ModuleMessageHandler subclass in this assembly, which covers the
            // handler classes at the end of this file.
            ModuleMessageManager.LoadHandlers(typeof(FusionBridge).Assembly);
            // The hooks are added with +=, so calling Init twice would pass each join and leave to
            // Net twice.
            MultiplayerHooking.OnPlayerJoined += OnPlayerJoined;
            MultiplayerHooking.OnPlayerLeft  += OnPlayerLeft;
            MelonLogger.Msg("[Net] Fusion found – NPCs are shared with players who have this mod");
        }
        /// <summary>
        /// An exception thrown by Net is caught and logged as a warning with only its message, so
        /// it never reaches Fusion's event invocation. Net receives just the byte SmallID.
        /// </summary>
        private static void OnPlayerJoined(PlayerID id) { try { Net.OnPlayerJoined(id.SmallID); } catch (Exception e) { MelonLogger.Warning("[Net] join: " + e.Message); } }
        private static void OnPlayerLeft(PlayerID id)   { try { Net.OnPlayerLeft(id.SmallID);   } catch (Exception e) { MelonLogger.Warning("[Net] leave: " + e.Message); } }

        [MethodImpl(MethodImplOptions.NoInlining)] public static bool HasServer() => NetworkInfo.HasServer;
        [MethodImpl(MethodImplOptions.NoInlining)] public static byte LocalId() => PlayerIDManager.LocalSmallID;
        /// <summary>
        /// Any exception is swallowed without a log, which leaves the object without the component.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void AddAntiHasher(UnityEngine.GameObject go) { try { go.AddComponent<AntiHasher>(); } catch { } }

        /// <summary>
        /// Both routes go to every client except the sender; the flag only chooses between the
        /// reliable and unreliable channel.
        /// </summary>
        private static MessageRoute All(bool reliable)
            => reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients;
        /// <summary>
        /// A message to a single player always uses the reliable channel.
        /// </summary>
        private static MessageRoute To(byte id) => new MessageRoute(id, NetworkChannel.Reliable);

        /// <summary>
        /// A null target broadcasts the spawn; a target such as 3 sends it only to the player with
        /// small ID 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendSpawn(NpcSpawnData d, byte? target)        { MessageRelay.RelayModule<NpcSpawnMessage, NpcSpawnData>(d, target.HasValue ? To(target.Value) : All(true)); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendDespawn(NpcIdData d)                       { MessageRelay.RelayModule<NpcDespawnMessage, NpcIdData>(d, All(true)); }
        /// <summary>
        /// Pose is the only unreliable send, so a dropped packet loses that update and nothing
        /// resends it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendPose(NpcPoseData d)                        { MessageRelay.RelayModule<NpcPoseMessage, NpcPoseData>(d, All(false)); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendSay(NpcSayData d)                          { MessageRelay.RelayModule<NpcSayMessage, NpcSayData>(d, All(true)); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendToOwner(NpcEventData d, byte owner)        { MessageRelay.RelayModule<NpcEventMessage, NpcEventData>(d, To(owner)); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendAudioRequest(NpcAudioRequestData d, byte owner) { MessageRelay.RelayModule<NpcAudioRequestMessage, NpcAudioRequestData>(d, To(owner)); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SendAudioChunk(NpcAudioChunkData d, byte target)    { MessageRelay.RelayModule<NpcAudioChunkMessage, NpcAudioChunkData>(d, To(target)); }
    }

    // ---------------------------------------------------------------- wire data

    public class NpcSpawnData : INetSerializable
    {
        /// <summary>
        /// Serialize handles these fields in declaration order, and sender and receiver both rely
        /// on that order.
        /// </summary>
        public int Id; public string Barcode = ""; public string Title = ""; public byte Preset;
        public float X, Y, Z, Yaw; public byte Owner;
        /// <summary>
        /// Null means the size is not fixed, since the strings vary in length.
        /// </summary>
        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        { s.SerializeValue(ref Id); s.SerializeValue(ref Barcode); s.SerializeValue(ref Title); s.SerializeValue(ref Preset);
          s.SerializeValue(ref X); s.SerializeValue(ref Y); s.SerializeValue(ref Z); s.SerializeValue(ref Yaw); s.SerializeValue(ref Owner); }
    }

    public class NpcIdData : INetSerializable
    {
        public int Id;
        /// <summary>
        /// The four bytes of the single int.
        /// </summary>
        public int? GetSize() => 4;
        public void Serialize(INetSerializer s) => s.SerializeValue(ref Id);
    }

    public class NpcPoseData : INetSerializable
    {
        public int Id;
        /// <summary>
        /// The array always holds exactly NetPose.FloatCount values.
        /// </summary>
        public float[] F = new float[NetPose.FloatCount];
        public byte Flags;
        /// <summary>
        /// Four bytes for Id, four per float and one for Flags: with N floats that is 4N + 5 bytes.
        /// </summary>
        public int? GetSize() => 4 + NetPose.FloatCount * 4 + 1;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Id);
            // A missing or wrongly sized array is replaced with a zeroed one before the floats are
            // read or written. On the sending side, that zeroes the pose.
            if (F == null || F.Length != NetPose.FloatCount) F = new float[NetPose.FloatCount];
            // The floats go out one by one in index order, with no length prefix, because both
            // ends use the same constant count.
            for (int i = 0; i < F.Length; i++) s.SerializeValue(ref F[i]);
            s.SerializeValue(ref Flags);
        }
    }

    public class NpcSayData : INetSerializable
    {
        public int Id; public byte Category;
        public string File = ""; public int Size;
        public string SrcBarcode = ""; public string SrcTitle = "";
        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        { s.SerializeValue(ref Id); s.SerializeValue(ref Category); s.SerializeValue(ref File); s.SerializeValue(ref Size); s.SerializeValue(ref SrcBarcode); s.SerializeValue(ref SrcTitle); }
    }

    /// <summary>
    /// Kind chooses the event, while Topic, Text, A–D and Extra are a general-purpose payload that
    /// only the owner interprets.
    /// </summary>
    public class NpcEventData : INetSerializable    // control: to the NPC's owner
    {
        public int Id; public byte Kind;
        public string Topic = ""; public string Text = "";
        public float A, B, C, D; public byte Extra;
        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        { s.SerializeValue(ref Id); s.SerializeValue(ref Kind); s.SerializeValue(ref Topic); s.SerializeValue(ref Text); s.SerializeValue(ref A); s.SerializeValue(ref B); s.SerializeValue(ref C); s.SerializeValue(ref D); s.SerializeValue(ref Extra); }
    }

    public class NpcAudioRequestData : INetSerializable
    {
        public int Id; public string File = ""; public byte Requester;
        public string SrcBarcode = ""; public string SrcTitle = "";
        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        { s.SerializeValue(ref Id); s.SerializeValue(ref File); s.SerializeValue(ref Requester); s.SerializeValue(ref SrcBarcode); s.SerializeValue(ref SrcTitle); }
    }

    public class NpcAudioChunkData : INetSerializable
    {
        /// <summary>
        /// Index and Total place this chunk within a file. Bytes defaults to an empty array, not
        /// null, so Serialize always has an array to write.
        /// </summary>
        public int Id; public string File = ""; public int Index; public int Total; public byte[] Bytes = Array.Empty<byte>();
        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        { s.SerializeValue(ref Id); s.SerializeValue(ref File); s.SerializeValue(ref Index); s.SerializeValue(ref Total); s.SerializeValue(ref Bytes); }
    }

    // ---------------------------------------------------------------- handlers

    public class NpcSpawnMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { var d = received.ReadData<NpcSpawnData>(); Net.OnRemoteSpawn(d.Id, d.Owner, d.Barcode, d.Title, (NpcPreset)d.Preset, new Vector3(d.X, d.Y, d.Z), d.Yaw); } }

    /// <summary>
    /// Only the Id is read; it is passed on to be removed.
    /// </summary>
    public class NpcDespawnMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { Net.OnRemoteDespawn(received.ReadData<NpcIdData>().Id); } }

    /// <summary>
    /// The floats and flags are passed on exactly as received; they are not range-checked here.
    /// </summary>
    public class NpcPoseMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { var d = received.ReadData<NpcPoseData>(); Net.OnRemotePose(d.Id, d.F, d.Flags); } }

    /// <summary>
    /// The category byte is cast straight to VoiceCategory before being passed to Net.
    /// </summary>
    public class NpcSayMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { var d = received.ReadData<NpcSayData>(); Net.OnRemoteSay(d.Id, (VoiceCategory)d.Category, d.File, d.Size, d.SrcBarcode, d.SrcTitle); } }

    public class NpcEventMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { Net.OnEvent(received.ReadData<NpcEventData>()); } }

    /// <summary>
    /// The Requester field names the player who asked for the file. It is passed on so the reply
    /// can be addressed to that player.
    /// </summary>
    public class NpcAudioRequestMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { var d = received.ReadData<NpcAudioRequestData>(); Net.OnAudioRequest(d.Id, d.File, d.Requester, d.SrcBarcode, d.SrcTitle); } }

    /// <summary>
    /// Each chunk is passed on as it arrives, together with its Index and Total.
    /// </summary>
    public class NpcAudioChunkMessage : ModuleMessageHandler
    { protected override void OnHandleMessage(ReceivedMessage received)
        { var d = received.ReadData<NpcAudioChunkData>(); Net.OnAudioChunk(d.Id, d.File, d.Index, d.Total, d.Bytes); } }
}
