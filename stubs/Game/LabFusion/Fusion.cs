// Stand-in for the LabFusion multiplayer mod: a lobby of host processes on loopback TCP (one
// hosts, others join; ids 0, 1, ...). Module messages are really serialised through
// INetSerializer, sent to the other processes and handled on the receiver's main thread by the
// handler that LoadHandlers registered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using LabFusion.Network.Serialization;
using LabFusion.Player;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref int value);
        void SerializeValue(ref byte value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref byte[] value);
    }

    /// <summary>Writes or reads the values in the order Serialize gives them.</summary>
    public sealed class StreamSerializer : INetSerializer
    {
        readonly BinaryWriter _w; readonly BinaryReader _r;
        public StreamSerializer(BinaryWriter w) { _w = w; }
        public StreamSerializer(BinaryReader r) { _r = r; }
        public bool IsReader => _r != null;
        public void SerializeValue(ref int v) { if (IsReader) v = _r.ReadInt32(); else _w.Write(v); }
        public void SerializeValue(ref byte v) { if (IsReader) v = _r.ReadByte(); else _w.Write(v); }
        public void SerializeValue(ref float v) { if (IsReader) v = _r.ReadSingle(); else _w.Write(v); }
        public void SerializeValue(ref string v) { if (IsReader) v = _r.ReadString(); else _w.Write(v ?? ""); }
        public void SerializeValue(ref byte[] v)
        {
            if (IsReader) v = _r.ReadBytes(_r.ReadInt32());
            else { v ??= new byte[0]; _w.Write(v.Length); _w.Write(v); }
        }
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(byte id) { SmallID = id; }
        public byte SmallID { get; }
    }

    public static class PlayerIDManager
    {
        public static byte LocalSmallID => Network.Lobby.LocalId;
    }
}

namespace LabFusion.Utilities
{
    public delegate void PlayerUpdate(PlayerID playerId);

    public static class MultiplayerHooking
    {
        public static event PlayerUpdate OnPlayerJoined, OnPlayerLeft;
        internal static void Joined(byte id) => OnPlayerJoined?.Invoke(new PlayerID(id));
        internal static void Left(byte id) => OnPlayerLeft?.Invoke(new PlayerID(id));
    }
}

namespace LabFusion.MonoBehaviours
{
    public class AntiHasher : UnityEngine.MonoBehaviour { }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(Network.ReceivedMessage received);
        internal void Handle(Network.ReceivedMessage m) => OnHandleMessage(m);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();

        public static void LoadHandlers(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(ModuleMessageHandler).IsAssignableFrom(t)))
                Handlers[t.FullName] = (ModuleMessageHandler)Activator.CreateInstance(t);
        }
    }
}

namespace LabFusion
{
    /// <summary>The melon the loader lists when the host runs with the lobby option.</summary>
    public class FusionMelon : MelonLoader.MelonMod { }
}

namespace LabFusion.Network
{
    public enum NetworkChannel { Reliable, Unreliable }

    public class MessageRoute
    {
        public const byte Everyone = 255;
        public MessageRoute(byte target, NetworkChannel channel) { Target = target; Channel = channel; }
        public byte Target { get; }
        public NetworkChannel Channel { get; }
    }

    public static class CommonMessageRoutes
    {
        public static MessageRoute ReliableToOtherClients => new(MessageRoute.Everyone, NetworkChannel.Reliable);
        public static MessageRoute UnreliableToOtherClients => new(MessageRoute.Everyone, NetworkChannel.Unreliable);
    }

    public static class NetworkInfo
    {
        public static bool HasServer => Lobby.Connected;
    }

    public class ReceivedMessage
    {
        readonly byte[] _data;
        internal ReceivedMessage(byte[] data, byte sender) { _data = data; Sender = sender; }
        public byte Sender { get; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var t = new T();
            using var r = new BinaryReader(new MemoryStream(_data));
            t.Serialize(new StreamSerializer(r));
            return t;
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : SDK.Modules.ModuleMessageHandler where TData : INetSerializable
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) data.Serialize(new StreamSerializer(w));
            Lobby.Send(new Packet { Kind = Packet.Message, From = Lobby.LocalId, To = route.Target, Handler = typeof(TMessage).FullName, Data = ms.ToArray() });
        }
    }

    /// <summary>One framed packet on the loopback connection.</summary>
    internal class Packet
    {
        public const byte Message = 0, Welcome = 1, Joined = 2, Left = 3;
        public byte Kind, From, To;
        public string Handler = "";
        public byte[] Data = new byte[0];

        /// <summary>Sends the packet in one write (no delay waiting for more small pieces).</summary>
        public void Write(BinaryWriter w)
        {
            var ms = new MemoryStream();
            using (var b = new BinaryWriter(ms)) { b.Write(Kind); b.Write(From); b.Write(To); b.Write(Handler); b.Write(Data.Length); b.Write(Data); }
            w.Write(ms.ToArray()); w.Flush();
        }
        public static Packet Read(BinaryReader r)
            => new Packet { Kind = r.ReadByte(), From = r.ReadByte(), To = r.ReadByte(), Handler = r.ReadString(), Data = r.ReadBytes(r.ReadInt32()) };
    }

    /// <summary>
    /// The lobby: the hosting process listens on 127.0.0.1 and relays between the players that
    /// join; every packet is handled on the main thread in Pump.
    /// </summary>
    public static class Lobby
    {
        public static byte LocalId { get; private set; }
        public static bool Connected { get; private set; }
        static TcpListener _listener;
        static readonly Dictionary<byte, BinaryWriter> _peers = new();   // id -> connection (the host's clients, or a client's host)
        static readonly ConcurrentQueue<Packet> _inbox = new();

        /// <summary>Hosts the lobby as player 0 on the loopback port (0 picks a free one).</summary>
        public static void Host(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            LocalId = 0; Connected = true;
            new Thread(() =>
            {
                byte next = 1;
                while (true)
                {
                    TcpClient c;
                    try { c = _listener.AcceptTcpClient(); } catch { return; }
                    c.NoDelay = true;
                    byte id = next++;
                    var w = new BinaryWriter(c.GetStream());
                    // The welcome goes first: once listed, the peer also gets what the main thread sends.
                    new Packet { Kind = Packet.Welcome, To = id }.Write(w);
                    lock (_peers) _peers[id] = w;
                    _inbox.Enqueue(new Packet { Kind = Packet.Joined, From = id });
                    Listen(c, id);
                }
            }) { IsBackground = true, Name = "Lobby-Accept" }.Start();
            StandIn.World.Print($"[Fusion] hosting a lobby on 127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port} as player 0");
        }

        /// <summary>Joins the lobby hosted on the loopback port; the id arrives with the welcome.</summary>
        public static void Join(int port)
        {
            var c = new TcpClient { NoDelay = true };
            c.Connect(IPAddress.Loopback, port);
            var r = new BinaryReader(c.GetStream());
            var welcome = Packet.Read(r);
            LocalId = welcome.To; Connected = true;
            lock (_peers) _peers[0] = new BinaryWriter(c.GetStream());
            _inbox.Enqueue(new Packet { Kind = Packet.Joined, From = 0 });
            Listen(c, 0, r);
            StandIn.World.Print($"[Fusion] joined the lobby on 127.0.0.1:{port} as player {LocalId}");
        }

        static void Listen(TcpClient c, byte peer, BinaryReader r = null)
        {
            r ??= new BinaryReader(c.GetStream());
            new Thread(() =>
            {
                try { while (true) _inbox.Enqueue(Packet.Read(r)); }
                catch { _inbox.Enqueue(new Packet { Kind = Packet.Left, From = peer }); }
            }) { IsBackground = true, Name = "Lobby-Read" }.Start();
        }

        internal static void Send(Packet p)
        {
            if (Connected) Forward(p, -1);
        }

        /// <summary>Writes the packet to the peers it is for, except one. A client sends everything to the host, which relays it on.</summary>
        static void Forward(Packet p, int except)
        {
            lock (_peers)
                foreach (var kv in _peers)
                    if (kv.Key != except && (LocalId != 0 || p.To == MessageRoute.Everyone || p.To == kv.Key))
                        lock (kv.Value) p.Write(kv.Value);
        }

        /// <summary>Handles what arrived, on the main thread, once a frame (the host program calls it).</summary>
        public static void Pump()
        {
            while (_inbox.TryDequeue(out var p))
            {
                switch (p.Kind)
                {
                    case Packet.Joined: Utilities.MultiplayerHooking.Joined(p.From); break;
                    case Packet.Left:
                        lock (_peers) _peers.Remove(p.From);
                        if (LocalId != 0 && p.From == 0) Connected = false;
                        Utilities.MultiplayerHooking.Left(p.From);
                        break;
                    case Packet.Message:
                        // The host relays what is meant for others.
                        if (LocalId == 0 && p.To != 0) Forward(p, p.From);
                        if (p.To != MessageRoute.Everyone && p.To != LocalId) break;
                        if (SDK.Modules.ModuleMessageManager.Handlers.TryGetValue(p.Handler, out var h))
                            h.Handle(new ReceivedMessage(p.Data, p.From));
                        break;
                }
            }
        }

        /// <summary>Leaves the lobby (the others see this player leave).</summary>
        public static void Close()
        {
            Connected = false;
            try { _listener?.Stop(); } catch { }
            lock (_peers) { foreach (var w in _peers.Values) try { w.BaseStream.Close(); } catch { } _peers.Clear(); }
        }
    }
}
