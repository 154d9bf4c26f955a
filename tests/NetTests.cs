using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using LabFusion.Network.Serialization;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class NetTests
    {
        /// <summary>A player in the lobby ("host:0" hosts on a free port) on a wide ground, on the NPC page.</summary>
        static HostSession Player(string data, string lobby)
        {
            var h = new HostSession(data, "--lobby", lobby);
            h.Run("ground Sidewalk -30 -30 30 30", "open NPC");
            return h;
        }

        /// <summary>
        /// Both players' frames interleaved, with a millisecond between for the sockets (fast game time
        /// runs far ahead of real time), so each handles what the other sent; what each printed.
        /// </summary>
        static (string, string) Both(HostSession a, HostSession b, float seconds)
        {
            string sa = "", sb = "";
            for (int i = 0; i < seconds * 10; i++) { sa += a.Run("wait 0.1"); System.Threading.Thread.Sleep(1); sb += b.Run("wait 0.1"); System.Threading.Thread.Sleep(1); }
            return (sa, sb);
        }

        [Fact]
        public void NpcsAreSharedWithTheOtherPlayer()
        {
            // Player 0 spawns a walking Ford and steps away before it greets; then player 1 joins.
            using var h0 = Player(Lines.Give("Ford", "Greeting", "Pain"), "host:0");
            h0.Run("press Spawn NPC", "wait 0.3", "move 0 -25", "wait 1");
            using var h1 = Player(Speech.Installed(Lines.Give("Ford", "Greeting"), SpeechRules.Program), "join:" + Regex.Match(h0.Output0, @"127\.0\.0\.1:(\d+)").Groups[1].Value);
            Assert.Contains("player 0 spawned 'Ford' – creating copy", Both(h0, h1, 2).Item2);
            float walked = 0;
            var last = NpcRig.List(h0).Single();
            for (int i = 0; i < 5; i++)
            {
                Both(h0, h1, 1);
                NpcRig own = NpcRig.List(h0).Single(), copy = NpcRig.List(h1).Single();
                Assert.Equal("Ford", copy.Avatar);
                Assert.True(Math.Abs(own.X - copy.X) + Math.Abs(own.Z - copy.Z) < 1f, own.Line + "\n" + copy.Line);
                walked += Math.Abs(own.X - last.X) + Math.Abs(own.Z - last.Z);
                last = own;
            }
            Assert.True(walked > 2, "walked " + walked);

            // A touch: the owner's Ford listens and greets; player 1 plays its own copy of the line.
            h1.Run("grab 0");
            var (s0, s1) = Both(h0, h1, 2);
            Assert.Contains("Ford is listening to you", s0);
            Assert.Contains("Greeting 'Greeting' (touched)", s0);
            Assert.Contains("plays 'Greeting'", s1);
            Assert.DoesNotContain("downloading", s1);

            // Player 1 talks to the copy: the owner's Ford answers.
            File.WriteAllText(Path.Combine(h1.UserData, "NPCVoiceLines", "_Whisper", "bin", "heard.txt"), "Hello\n");
            var near = NpcRig.List(h1).Single();
            s0 = h1.Run(FormattableString.Invariant($"move {near.X} {near.Z - 1.5f}"), "mic " + Wavs.Tone(0.3f, 0.6f));
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); !s0.Contains("(you said: Hello)") && clock.Elapsed.TotalSeconds < 15;)
            { s0 += Both(h0, h1, 0.1f).Item1; System.Threading.Thread.Sleep(50); }
            Assert.Contains("Ford: no Answer_Hello lines (you said: Hello)", s0);

            // Hits: the owner's Ford is hurt; player 1 downloads the Pain line once, then plays it from _Received.
            h1.Run("hit 0 25");
            (s0, s1) = Both(h0, h1, 2);
            Assert.Contains("health 75%", s0);
            Assert.Contains("downloading voice line 'Pain/Pain.wav'", s1);
            var received = Directory.GetFiles(Path.Combine(h1.UserData, "NPCVoiceLines", "_Received")).Single();
            Assert.Contains($"plays '{Path.GetFileNameWithoutExtension(received)}'", s1);
            h1.Run("hit 0 25");
            (s0, s1) = Both(h0, h1, 2);
            Assert.Contains("health 50%", s0);
            Assert.Contains($"plays '{Path.GetFileNameWithoutExtension(received)}'", s1);
            Assert.DoesNotContain("downloading", s1);
            Assert.Contains("downloads 1/1", h1.Run("press Network Status"));

            // Kill, remove, spawn again, quit: player 1's copies follow.
            h0.Run("open Manage NPCs", "press Kill All NPCs");
            Both(h0, h1, 1);
            Assert.True(NpcRig.List(h1).Single().Ragdoll);
            h0.Run("press Remove All NPCs");
            Both(h0, h1, 1);
            Assert.Empty(NpcRig.List(h1));
            h0.Run("back", "press Spawn NPC");
            Both(h0, h1, 2);
            Assert.Single(NpcRig.List(h1));
            h0.Run("quit");
            System.Threading.Thread.Sleep(20);
            h1.Run("wait 0.5");
            Assert.Empty(NpcRig.List(h1));
        }

        static byte[] Bytes(INetSerializable d)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) d.Serialize(new StreamSerializer(w));
            return ms.ToArray();
        }

        /// <summary>The data is written as exactly these fields in this order, and reads back to the same.</summary>
        static void Wire<T>(T d, params object[] fields) where T : INetSerializable, new()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
                foreach (var f in fields)
                    switch (f)
                    {
                        case int v: w.Write(v); break;
                        case byte v: w.Write(v); break;
                        case float v: w.Write(v); break;
                        case string v: w.Write(v); break;
                        case byte[] v: w.Write(v.Length); w.Write(v); break;
                    }
            var bytes = Bytes(d);
            Assert.Equal(ms.ToArray(), bytes);
            var back = new T();
            back.Serialize(new StreamSerializer(new BinaryReader(new MemoryStream(bytes))));
            Assert.Equal(bytes, Bytes(back));
        }

        [Fact]
        public void WireDataKeepTheirFieldOrder()
        {
            Wire(new NpcSpawnData { Id = 7, Barcode = "b", Title = "t", Preset = 1, X = 1, Y = 2, Z = 3, Yaw = 90, Owner = 2 }, 7, "b", "t", (byte)1, 1f, 2f, 3f, 90f, (byte)2);
            Wire(new NpcIdData { Id = 7 }, 7);
            Wire(new NpcSayData { Id = 7, Category = 3, File = "Pain/a.wav", Size = 99, SrcBarcode = "b", SrcTitle = "t" }, 7, (byte)3, "Pain/a.wav", 99, "b", "t");
            Wire(new NpcEventData { Id = 7, Kind = 3, Topic = "Hello", Text = "hi", A = 1, B = 2, C = 3, D = 25, Extra = 1 }, 7, (byte)3, "Hello", "hi", 1f, 2f, 3f, 25f, (byte)1);
            Wire(new NpcAudioRequestData { Id = 7, File = "Pain/a.wav", Requester = 1, SrcBarcode = "b", SrcTitle = "t" }, 7, "Pain/a.wav", (byte)1, "b", "t");
            Wire(new NpcAudioChunkData { Id = 7, File = "b|Pain/a.wav", Index = 2, Total = 5, Bytes = new byte[] { 1, 2, 3 } }, 7, "b|Pain/a.wav", 2, 5, new byte[] { 1, 2, 3 });
        }

        [Fact]
        public void APoseIsAlways28Floats()
        {
            var f = Enumerable.Range(0, 28).Select(i => (float)i).ToArray();
            var pose = new NpcPoseData { Id = 7, F = f, Flags = 1 };
            Wire(pose, new object[] { 7 }.Concat(f.Cast<object>()).Append((byte)1).ToArray());
            Assert.Equal(pose.GetSize(), Bytes(pose).Length);
            // A pose of the wrong length goes out as 28 zeros.
            Wire(new NpcPoseData { Id = 7, F = new float[] { 5, 5 } }, new object[] { 7 }.Concat(Enumerable.Repeat((object)0f, 28)).Append((byte)0).ToArray());
        }

        /// <summary>Calls a static method of the session's own copy of a type (the mod's or the stand-in's).</summary>
        static object Call(HostSession h, string type, string method, params object[] args)
            => Type(h, type).GetMethod(method).Invoke(null, args);

        static Type Type(HostSession h, string name)
        {
            var host = typeof(HostSession).GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h);
            return AssemblyLoadContext.GetLoadContext(host.GetType().Assembly).Assemblies.Select(a => a.GetType(name)).First(t => t != null);
        }

        /// <summary>A spawn message from another player: Ford, a Pedestrian, 3 m ahead.</summary>
        static void RemoteSpawn(HostSession h, int id, byte owner)
            => Call(h, "NpcVoiceMod.Net", "OnRemoteSpawn", id, owner, "StandIn.Avatars.Avatar.Ford", "Ford",
                    Enum.ToObject(Type(h, "NpcVoiceMod.NpcPreset"), 1), Activator.CreateInstance(Type(h, "UnityEngine.Vector3"), 0f, 0f, 3f), 180f);

        [Fact]
        public void QueuedSpawnsOfOthersAreMadeUnlessStaleOrTheirOwnerLeft()
        {
            using var h = new HostSession();
            h.Run("wait 1");
            RemoteSpawn(h, 1, 0);      // this player's own id: ignored
            RemoteSpawn(h, 2, 1);
            RemoteSpawn(h, 3, 2);
            RemoteSpawn(h, 3, 2);      // known id: ignored
            Call(h, "NpcVoiceMod.Net", "OnPlayerLeft", (byte)1);
            var said = h.Run("wait 1");
            Assert.Single(Regex.Matches(said, "spawned 'Ford' – creating copy"));
            Assert.Contains("player 2 spawned", said);

            // One still queued after more than 60 s (a long load) is dropped.
            RemoteSpawn(h, 4, 2);
            Call(h, "StandIn.World", "AdvanceTime", 61f, 0f);
            Assert.DoesNotContain("creating copy", h.Run("wait 1"));
            Assert.Single(NpcRig.List(h));
        }

        [Fact]
        public void AudioChunksAreCheckedAndJoinedInAnyOrder()
        {
            using var h = new HostSession();
            h.Run("wait 1");
            RemoteSpawn(h, 9, 1);
            h.Run("wait 1");
            var wav = File.ReadAllBytes(Wavs.Tone(0.1f, 0.2f));   // 35 KB: 5 chunks of at most 8 KB
            Call(h, "NpcVoiceMod.Net", "OnRemoteSay", 9, Enum.Parse(Type(h, "NpcVoiceMod.VoiceCategory"), "Pain"), "Pain/Pain.wav", wav.Length, "StandIn.Avatars.Avatar.Ford", "Ford");
            void Chunk(int i, int total, byte[] part) => Call(h, "NpcVoiceMod.Net", "OnAudioChunk", 9, "StandIn.Avatars.Avatar.Ford|Pain/Pain.wav", i, total, part);
            byte[] Part(int i) => wav.Skip(i * 8192).Take(8192).ToArray();
            foreach (var i in new[] { 4, 2, 0, 3 }) Chunk(i, 5, Part(i));
            // Out of bounds, too many parts or too big: none is taken.
            Chunk(5, 5, Part(1)); Chunk(-1, 5, Part(1)); Chunk(0, 0, Part(1)); Chunk(1, 1025, Part(1)); Chunk(1, 5, new byte[8193]);
            var folder = Path.Combine(h.UserData, "NPCVoiceLines", "_Received");
            Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);
            Chunk(1, 5, Part(1));
            Assert.Equal(wav, File.ReadAllBytes(Directory.GetFiles(folder).Single()));
            Assert.Contains("voice 'Ford_" + wav.Length + "_Pain_Pain'", NpcRig.List(h).Single().Line);
        }
    }
}
