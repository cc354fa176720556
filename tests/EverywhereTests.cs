using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ForgeCore;
using UnityEngine;
using Xunit;

namespace ForgeAudio.Tests;

public class EverywhereTests
{
    private const string Channel = "EvtaNix.ForgeAudio";
    private static readonly int PluginPort = FreePort();
    private static readonly System.Random Random = new();

    private const string Cues = """
        { "buses": { "fx": { "category": "device" }, "amb": { "category": "ambience" } },
          "cues": {
            "clicks": { "bus": "fx", "pitch": [0.8, 1.25], "gain": [0.5, 1], "space": { "near": 2, "far": 30 },
                        "layers": [ { "clips": ["click-a.ogg", "click-b.ogg"] } ] },
            "beep": { "bus": "fx" },
            "gate": { "bus": "fx", "minInterval": 5, "layers": [ { "clips": ["beep.ogg"] } ] },
            "hum": { "bus": "amb", "loop": true } } }
        """;

    [Fact]
    public void PlayEverywhereSoundsHereAndSendsTheSamePlayAtAPointLossyAndIn2DReliable()
    {
        Game.Level();
        string folder = Folder(Cues);
        AudioLibrary library = null;
        try
        {
            library = Game.Load(Identity("Send"), folder);
            using Link link = new();
            Vector3 point = new(3, 0, 4);
            PlayResult played = Game.Get(() => library.Cue("clicks").PlayEverywhere(point, new PlayOptions { Gain = 0.5f, StartSeconds = 0.05f }));
            Assert.Equal(PlayStatus.Started, played.Status);
            (string name, ulong sender, SyncRequest sent) = link.Next();
            Assert.Equal(("play", (ulong)PluginPort), (name, sender));
            Assert.Equal((Key(library.Identity), Key("clicks"), SyncPlace.World), (sent.Library, sent.Cue, sent.Place));
            Assert.Equal((point.x, point.y, point.z, 0.5f, 0.05f), (sent.X, sent.Y, sent.Z, sent.Gain, sent.StartSeconds));
            Assert.True(Game.Get(() =>
            {
                Playback here = played.Handle.Playback;
                return here.Clip == library.Cues["clicks"].Clips[0][sent.Variant].Clip && here.Pitch == sent.Pitch
                    && here.CueGain == sent.CueGain && here.Emitter.Dimension == sent.Dimension
                    && sent.Dimension == GameContext.DimensionAt(point);
            }));

            Assert.Equal(PlayStatus.Started, Game.Get(() => library.Cue("beep").PlayEverywhere(reliable: true)).Status);
            (name, _, sent) = link.Next();
            Assert.Equal(("play-reliable", Key("beep"), SyncPlace.Local, -1), (name, sent.Cue, sent.Place, sent.Dimension));
        }
        finally { Dispose(library, folder); }
    }

    [Fact]
    public void APlayFromAnotherPlayerSoundsHereWithItsVariantAndPitch()
    {
        Game.Level();
        string folder = Folder(Cues);
        AudioLibrary library = null;
        bool watched = Game.Get(() => Recording.Watched);
        try
        {
            library = Game.Load(Identity("Receive"), folder);
            using Link link = new();
            Game.Do(() => { Recording.Watched = true; Recording.Clear(); });
            int seen = Game.Get(() => library.Cues["clicks"].RecordingName);
            link.Send(Play(Key(library.Identity), Key("clicks"), SyncPlace.World, variant: 1, pitch: 1.2f, x: 2, z: 3), "play-reliable");

            Assert.True(Game.Until(() => Recording.Shown.Any(s => s.Name == seen)));
            ShownSound shown = Game.Get(() => Recording.Shown.Single(s => s.Name == seen));
            Assert.Equal((1, 1.2f, ShownPlace.World, new Vector3(2, 0, 3), false), (shown.Variant, shown.Pitch, shown.Place, shown.Position, shown.IsSelf));
        }
        finally
        {
            Game.Do(() => { Recording.Watched = watched; Recording.Clear(); });
            Dispose(library, folder);
        }
    }

    [Fact]
    public void ALoopAThrottledOrInvalidPlayAndAPlayWithoutSessionAreNotSentWhileACulledOneIs()
    {
        Game.Level();
        string folder = Folder(Cues);
        AudioLibrary library = null;
        try
        {
            library = Game.Load(Identity("Rules"), folder);
            using Link link = new();
            PlayResult loop = default;
            List<string> log = Game.Logged(() => loop = Game.Get(() => library.Cue("hum").PlayEverywhere(Vector3.zero)));
            Assert.Equal((PlayStatus.Failed, AudioError.InvalidOptions), (loop.Status, loop.Error.Code));
            Assert.Single(log, line => line.Contains("a loop is not played for every player"));

            Assert.Equal(PlayStatus.Started, Game.Get(() => library.Cue("gate").PlayEverywhere()).Status);
            Assert.Equal(PlayStatus.Throttled, Game.Get(() => library.Cue("gate").PlayEverywhere()).Status);
            Assert.Equal(PlayStatus.Failed, Game.Get(() => library.Cue("clicks").PlayEverywhere(Vector3.zero, new PlayOptions { Gain = 9 })).Status);
            Assert.Equal(PlayStatus.DistanceCulled, Game.Get(() => library.Cue("clicks").PlayEverywhere(new Vector3(500, 0, 0))).Status);
            string port = Environment.GetEnvironmentVariable(Net.PortVariable);
            Environment.SetEnvironmentVariable(Net.PortVariable, null);
            try { Assert.Equal(PlayStatus.Started, Game.Get(() => library.Cue("beep").PlayEverywhere()).Status); }
            finally { Environment.SetEnvironmentVariable(Net.PortVariable, port); }
            Assert.Equal(PlayStatus.Started, Game.Get(() => library.Cue("beep").PlayEverywhere(new PlayOptions { Gain = 0.25f })).Status);

            Assert.Equal(Key("gate"), link.Next().Play.Cue);
            SyncRequest culled = link.Next().Play, last = link.Next().Play;
            Assert.Equal((Key("clicks"), 500f), (culled.Cue, culled.X));
            Assert.Equal((Key("beep"), 0.25f), (last.Cue, last.Gain));
        }
        finally { Dispose(library, folder); }
    }

    [Fact]
    public void TheReceiverDropsAndReportsOnceWhatItCannotPlayAndSkipsALibraryStillLoading()
    {
        Game.Level();
        string folder = Folder(Cues);
        AudioLibrary library = null, loading = null;
        bool watched = Game.Get(() => Recording.Watched);
        try
        {
            library = Game.Load(Identity("Drops"), folder);
            using Link link = new();
            Game.Do(() => { Recording.Watched = true; Recording.Clear(); });
            ulong lib = Key(library.Identity), sender = Unique(), otherLibrary = Unique(), otherCue = Unique();
            SyncedPlay bad = Play(lib, Key("beep"), SyncPlace.Local);
            bad.Place = 9;
            SyncedPlay[] wrong =
            [
                bad, Play(otherLibrary, Key("beep"), SyncPlace.Local), Play(lib, otherCue, SyncPlace.Local),
                Play(lib, Key("hum"), SyncPlace.Local), Play(lib, Key("clicks"), SyncPlace.Local, variant: 2),
            ];
            int unreadable = Net.Dropped("audio-play-unreadable"), mismatch = Net.Dropped("audio-play-mismatch");
            foreach (SyncedPlay play in wrong.Concat(wrong)) link.Send(play, sender: sender);
            link.Send(Play(lib, Key("beep"), SyncPlace.Local));
            int beep = Game.Get(() => library.Cues["beep"].RecordingName);

            List<string> log = Game.Logged(() => Assert.True(Game.Until(() => Recording.Shown.Any(s => s.Name == beep))));
            Assert.Equal((unreadable + 2, mismatch + 4), (Net.Dropped("audio-play-unreadable"), Net.Dropped("audio-play-mismatch")));
            foreach (string text in new[] { $"player {sender} was dropped", otherLibrary.ToString("x"), otherCue.ToString("x"),
                         library.Identity + "/hum: a play", library.Identity + "/clicks: a play" })
                Assert.Single(log, line => line.Contains(text));
            Assert.Single(Game.Get(() => Shown(library.Identity)));

            string late = Identity("Loading");
            Game.Do(() => loading = AudioKit.Load(late, folder));
            link.Send(Play(Key(late), Key("beep"), SyncPlace.Local));
            ulong marker = Unique();
            link.Send(bad, sender: marker);
            log = Game.Logged(() => Assert.True(Pumped(() => Net.Dropped("audio-play-unreadable") == unreadable + 3)));
            Assert.False(Game.Get(() => loading.IsLoaded));
            Assert.Contains($"player {marker} was dropped", Assert.Single(log, line => line.Contains("A play from") || line.Contains(late)));
            Assert.Single(Game.Get(() => Shown(library.Identity)));
            Assert.Empty(Game.Get(() => Shown(late)));
        }
        finally
        {
            Game.Do(() => { Recording.Watched = watched; Recording.Clear(); });
            Dispose(loading, null);
            Dispose(library, folder);
        }
    }

    [Fact]
    public void TwoLibrariesOrTwoCuesUnderOneNetworkNameAreReportedAndTheFirstKeepsIt()
    {
        Game.Level();
        string folder = Folder(Cues), twins = Folder("""
            { "buses": { "fx": { "category": "device" } },
              "cues": { "key": { "bus": "fx", "layers": [ { "clips": ["beep.ogg"] } ] },
                        "\u212Aey": { "bus": "fx", "layers": [ { "clips": ["beep.ogg"] } ] } } }
            """);
        AudioLibrary library = null, kelvin = null;
        bool watched = Game.Get(() => Recording.Watched);
        try
        {
            library = Game.Load(Identity("First"), folder);
            using Link link = new();
            Game.Do(() => { Recording.Watched = true; Recording.Clear(); });
            AudioLibrary twin = Game.Get(() => new AudioLibrary(library.Identity.ToUpperInvariant(), folder));
            List<string> log = Game.Logged(() => Game.Do(() => { SyncPlays.Register(twin); SyncPlays.Forget(twin); }));
            Assert.Single(log, line => line.StartsWith("DuplicateLibrary") && line.Contains(twin.Identity + " and " + library.Identity + " have the same network name"));
            int beep = Game.Get(() => library.Cues["beep"].RecordingName);
            link.Send(Play(Key(library.Identity), Key("beep"), SyncPlace.Local));
            Assert.True(Game.Until(() => Recording.Shown.Any(s => s.Name == beep)));

            log = Game.Logged(() => kelvin = Game.Load(Identity("Twins"), twins));
            Assert.True(Game.Get(() => kelvin.Has("key") && kelvin.Has("\u212Aey") && kelvin.CueKeys.Count == 1));
            Assert.Single(log, line => line.Contains(kelvin.Identity + ": cues '") && line.Contains("have the same network name"));
        }
        finally
        {
            Game.Do(() => { Recording.Watched = watched; Recording.Clear(); });
            Dispose(kelvin, twins);
            Dispose(library, folder);
        }
    }

    [Fact]
    public void SyncCodecRefusesBadFieldsClampsTheVariantAndGivesLocalNoDimension()
    {
        Game.Do(() =>
        {
            SyncedPlay world = SyncCodec.Encode(5, 6, SyncPlace.World, 1, 2, 3, 0.5f, 2f, 1.5f, 0.2f, 4, 300);
            Assert.True(SyncCodec.TryDecode(world, out SyncRequest request, out _));
            Assert.Equal(new SyncRequest(5, 6, SyncPlace.World, 1, 2, 3, 0.5f, 2f, 1.5f, 0.2f, 4, SyncCodec.MaxVariant), request);
            Assert.Equal(0, SyncCodec.Encode(5, 6, SyncPlace.World, 0, 0, 0, 1, 1, 1, 0, 0, -3).Variant);

            SyncedPlay local = SyncCodec.Encode(5, 6, SyncPlace.Local, float.NaN, 0, 0, 4, 0, 0.1f, 3600, 7, 0);
            Assert.Equal(-1, local.Dimension);
            local.Dimension = 7;
            Assert.True(SyncCodec.TryDecode(local, out request, out _));
            Assert.Equal(-1, request.Dimension);

            foreach (Func<SyncedPlay, SyncedPlay> spoil in new Func<SyncedPlay, SyncedPlay>[]
                     {
                         m => { m.Place = 2; return m; }, m => { m.Library = 0; return m; }, m => { m.Cue = 0; return m; },
                         m => { m.Gain = 4.01f; return m; }, m => { m.Gain = -0.01f; return m; }, m => { m.CueGain = float.NaN; return m; },
                         m => { m.Pitch = 0.09f; return m; }, m => { m.Pitch = 3.01f; return m; },
                         m => { m.StartSeconds = -1; return m; }, m => { m.StartSeconds = 3601; return m; },
                         m => { m.X = float.NaN; return m; }, m => { m.Z = float.PositiveInfinity; return m; },
                         m => { m.Dimension = -1; return m; }, m => { m.Variant = 255; return m; },
                     })
            {
                Assert.False(SyncCodec.TryDecode(spoil(world), out request, out string reason));
                Assert.Equal(default, request);
                Assert.NotEmpty(reason);
            }
        });
    }

    /// <summary>The plug-in's channel reopened on a port of this process, its only peer a socket of the test's own.</summary>
    private sealed class Link : IDisposable
    {
        private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly string[] _saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
        private static readonly string[] Variables = [Net.PortVariable, Net.PeersVariable, Net.PlayerVariable];

        internal Link()
        {
            Environment.SetEnvironmentVariable(Net.PortVariable, PluginPort.ToString());
            Environment.SetEnvironmentVariable(Net.PeersVariable, ((IPEndPoint)_socket.Client.LocalEndPoint!).Port.ToString());
            Environment.SetEnvironmentVariable(Net.PlayerVariable, null);
            Game.Do(SyncPlays.Open);
        }

        internal void Send(SyncedPlay play, string name = "play", ulong sender = 7)
        {
            byte[] datagram = Game.Get(() => Net.Encode(Channel, name, sender, MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref play, 1))));
            _socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, PluginPort));
        }

        /// <summary>The next datagram sent to this socket, decoded; fails after 5 s without one.</summary>
        internal (string Name, ulong Sender, SyncRequest Play) Next()
        {
            Assert.True(_socket.Client.Poll(5_000_000, SelectMode.SelectRead), "nothing was sent");
            IPEndPoint from = null;
            byte[] datagram = _socket.Receive(ref from);
            return Game.Get(() =>
            {
                Assert.True(Net.TryDecode(datagram, out string channel, out string name, out ulong sender, out byte[] payload));
                Assert.Equal(Channel, channel);
                Assert.True(SyncCodec.TryDecode(MemoryMarshal.Read<SyncedPlay>(payload), out SyncRequest play, out string reason), reason);
                return (name, sender, play);
            });
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
            Game.Do(SyncPlays.Open);
            _socket.Dispose();
        }
    }

    private static SyncedPlay Play(ulong library, ulong cue, SyncPlace place, int variant = 0, float pitch = 1, float x = 0, float z = 0)
        => Game.Get(() => SyncCodec.Encode(library, cue, place, x, 0, z, 1, 1, pitch, 0, 0, variant));

    /// <summary>Pumps the channel on the main thread without stepping frames (so no library loads meanwhile).</summary>
    private static bool Pumped(Func<bool> done)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(10))
            if (Game.Get(() => { SyncPlays.Pump(); return done(); })) return true;
        return false;
    }

    private static ShownSound[] Shown(string identity)
        => Recording.Shown.Where(s => RecordingNames.Name(s.Name).StartsWith(identity + "/", StringComparison.Ordinal)).ToArray();

    private static ulong Key(string name) => Game.Get(() => SyncKey.Of(name));

    private static ulong Unique() => (ulong)Random.NextInt64(1, long.MaxValue);

    private static string Identity(string what) => "Everywhere." + what + "." + Guid.NewGuid().ToString("N");

    private static int FreePort()
    {
        using Socket probe = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    private static string Folder(string cues)
    {
        string folder = Directory.CreateTempSubdirectory("forge-everywhere").FullName;
        foreach (string clip in new[] { "beep", "click-a", "click-b", "hum" })
            File.Copy(Path.Combine(Game.Library, clip + ".ogg"), Path.Combine(folder, clip + ".ogg"));
        File.WriteAllText(Path.Combine(folder, "cues.forge"), cues);
        return folder;
    }

    private static void Dispose(AudioLibrary library, string folder)
    {
        if (library != null) Game.Do(library.Dispose);
        try { if (folder != null) Directory.Delete(folder, true); }
        catch (IOException) { }
    }
}
