/*
 * Tests how audio libraries load from a folder or from settings text plus a map of files, and what
 * they report when a whole library, a single cue or a single file cannot load. Each test prepares
 * a level with Game.Level, starts a load through Game.Load or AudioKit.Load inside Game.Get, and
 * waits with Game.Until until IsLoaded holds. Assertions on libraries and clips run inside Game.Do
 * or Game.Get, and every library is disposed in a finally block. Folder writes throwaway folders
 * of files, Beep reads the test clip, and Reserial rewrites an Ogg stream's serial so a clip's
 * content stays the same but the file differs.
 */
using System.Buffers.Binary;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Xunit;

namespace ForgeAudio.Tests;

public class LoadingTests
{
    /// <summary>
    /// The cues AssertPlayable expects to be ready and playable in every fully loaded library these
    /// tests check.
    /// </summary>
    private static readonly string[] CueNames = { "beep", "chirp", "clicks", "hum", "impact", "wide" };
    /// <summary>
    /// JSON fragment declaring a bus named "ui" of category "ui", spliced into settings text so
    /// that cues can name bus "ui".
    /// </summary>
    private const string UiBus = "\"buses\": { \"ui\": { \"category\": \"ui\" } }";

    [Fact]
    public void FolderLoadMakesEveryCuePlayableAndALayeredCueHoldsItsMixPerDistance()
    {
        Game.Level();
        AudioLibrary library = Game.Load("LoadingTests.folder");
        try
        {
            AssertPlayable(library);
            Game.Do(() =>
            {
                CueHandle impact = library.Cues["impact"];
                // The first index picks a distance band and the second a clip within it: Clips[0]
                // is the clip played at distance 3 and Clips[1] the one at distance 20, as the
                // last two asserts show.
                AudioClip beep = library.Cues["beep"].Clips[0][0].Clip, near = impact.Clips[0][0].Clip, far = impact.Clips[1][0].Clip;
                Assert.Equal(0.35f, near.length, 2); // chirp at 100 ms and pitch 1.5 would reach 0.367 s: maxSeconds caps it
                Assert.Equal(0.3f, far.length, 2);  // beep and the first 50 ms of click-a
                float[] b = Samples(beep), n = Samples(near), f = Samples(far);
                int rate = beep.frequency;
                // Gain factor of -6 dB, 10^(-0.3) ≈ 0.501.
                float half = MathF.Pow(10, -6 / 20f);
                // The window runs from 20 ms (rate / 50) to about 91 ms (rate / 11), which skips
                // the fade-in and ends before the 100 ms layer enters; at 44100 Hz that is samples
                // 882 to 4008.
                for (int i = rate / 50; i < rate / 11; i++) Assert.Equal(b[i] * half, n[i], 4); // only the beep at -6 dB before 100 ms
                // Somewhere in the 100 ms from 100 ms on, the near mix must differ from the halved
                // beep, which shows the later layer was mixed in.
                Assert.Contains(Enumerable.Range(rate / 10, rate / 10), i => Math.Abs(n[i] - b[i] * half) > 0.01f);
                // The far mix must already differ from the halved beep between 20 and 40 ms,
                // because its second layer sounds from early on.
                Assert.Contains(Enumerable.Range(rate / 50, rate / 50), i => Math.Abs(f[i] - b[i] * half) > 0.01f);
                Assert.Equal(0f, n[0]); // the fade-in starts from silence

                // a play takes the clip of the distance it is heard at
                Assert.Same(near, library.Play("impact", new Vector3(0, 0, 3)).Handle.Playback.Clip);
                Assert.Same(far, library.Play("impact", new Vector3(0, 0, 20)).Handle.Playback.Clip);
            });
        }
        finally { Game.Do(library.Dispose); }
    }

    [Fact]
    public void NamedFilesLoadMakesEveryCuePlayableAndSharesAnIdenticalFilesClip()
    {
        Game.Level();
        // The shared folder is loaded first so that its beep clip already exists when the named
        // library loads the same file.
        AudioLibrary folder = Game.Load("LoadingTests.shared-folder"), named = null, sub = null;
        try
        {
            // Keys are bare file names such as "beep.ogg", values are absolute paths, the form
            // AudioKit.Load expects for its file map.
            Dictionary<string, string> files = Directory.GetFiles(Game.Library, "*.ogg").ToDictionary(Path.GetFileName);
            // Settings text comes from the library folder's cues.forge, so this library declares
            // the same cues as the folder one.
            named = Game.Get(() => AudioKit.Load("LoadingTests.named", File.ReadAllText(Path.Combine(Game.Library, "cues.forge")), files));
            AudioLibrary loading = named;
            // Game.Until polls the condition for up to 20 seconds and returns whether it became
            // true.
            Assert.True(Game.Until(() => loading.IsLoaded, 20));
            AssertPlayable(named);
            Game.Do(() =>
            {
                // An identical file is loaded once: both libraries hold the very same AudioClip
                // object for beep, while impact's clip differs between the two.
                Assert.Same(folder.Cues["beep"].Clips[0][0].Clip, loading.Cues["beep"].Clips[0][0].Clip);
                Assert.NotSame(folder.Cues["impact"].Clips[0][0].Clip, loading.Cues["impact"].Clips[0][0].Clip);
            });

            // a file named with a Windows subfolder is the cue of its posix name
            sub = Game.Get(() => AudioKit.Load("LoadingTests.subfolder", "{" + UiBus + ", \"cues\": { \"sounds/beep\": { \"bus\": \"ui\" } } }",
                new Dictionary<string, string> { ["sounds\\beep.ogg"] = files["beep.ogg"] }));
            // The file map key uses a backslash, yet the cue is declared and played as
            // "sounds/beep".
            AudioLibrary subfolder = sub;
            Assert.True(Game.Until(() => subfolder.IsLoaded, 20));
            Assert.Equal(PlayStatus.Started, Game.Get(() => subfolder.Play("sounds/beep").Status));
        }
        finally { Game.Do(() => { folder.Dispose(); named?.Dispose(); sub?.Dispose(); }); }
    }

    [Fact]
    public void ALibraryThatCannotLoadReportsItsErrorAndPlaysNothing()
    {
        Game.Level();
        // missing is a fresh temp path that is never created; noCues is a real folder holding
        // beep.ogg but no cues.forge.
        string missing = Path.Combine(Path.GetTempPath(), "forge-loading-" + Guid.NewGuid()), noCues = Folder(null, ("beep.ogg", Beep()));
        string beep = Path.Combine(Game.Library, "beep.ogg");
        string cues = "{" + UiBus + ", \"cues\": { \"beep\": { \"bus\": \"ui\" } } }";
        (Func<AudioLibrary> Load, AudioError Code, string Says)[] cases =
        {
            (() => AudioKit.Load("LoadingTests.missing", missing), AudioError.InvalidSource, "not found"),
            (() => AudioKit.Load("LoadingTests.beside"), AudioError.InvalidSource, Path.Combine(AppContext.BaseDirectory, "audio")),
            (() => AudioKit.Load("LoadingTests.relative", "audio"), AudioError.PathOutsideRoot, "absolute"),
            (() => AudioKit.Load("LoadingTests.relative-file", cues, new Dictionary<string, string> { ["beep.ogg"] = "beep.ogg" }), AudioError.PathOutsideRoot, "absolute"),
            (() => AudioKit.Load("bad identity!", Game.Library), AudioError.InvalidIdentity, "identity"),
            (() => AudioKit.Load("LoadingTests.DUPLICATE", cues, new Dictionary<string, string> { ["beep.ogg"] = beep }), AudioError.DuplicateLibrary, "already"),
            (() => AudioKit.Load("LoadingTests.no-cues", noCues), AudioError.InvalidSettings, "no cues.forge"),
            (() => AudioKit.Load("LoadingTests.malformed", "{ \"cues\": ", new Dictionary<string, string> { ["beep.ogg"] = beep }), AudioError.InvalidSettings, "not valid JSON"),
            (() => AudioKit.Load("LoadingTests.invalid", "{ \"cues\": [] }", new Dictionary<string, string> { ["beep.ogg"] = beep }), AudioError.InvalidSettings, "must be an object"),
        };
        // Loaded before the cases run so that the DUPLICATE case has a library to collide with.
        AudioLibrary first = Game.Get(() => AudioKit.Load("LoadingTests.duplicate", cues, new Dictionary<string, string> { ["beep.ogg"] = beep }));
        try
        {
            foreach (var (load, code, says) in cases)
                Game.Do(() =>
                {
                    AudioLibrary library = load();
                    try
                    {
                        // A library that fails counts as loaded at once, within the same
                        // game-thread call that started it.
                        Assert.True(library.IsLoaded);
                        Assert.Equal(code, library.Error?.Code);
                        Assert.Contains(says, library.Error?.Detail);
                        PlayResult play = library.Play("beep");
                        // A play on a failed library fails with the library's own error code.
                        Assert.Equal((PlayStatus.Failed, code), (play.Status, play.Error.Code));
                        Assert.False(library.Has("beep"));
                        // After a failed load, Require throws InvalidDataException; before loading
                        // ends it throws InvalidOperationException instead.
                        Assert.Throws<InvalidDataException>(() => library.Require("beep"));
                        // A failed library is never registered under its identity; for the
                        // DUPLICATE case Find returns first.
                        Assert.NotSame(library, AudioLibrary.Find(library.Identity));
                    }
                    finally { library.Dispose(); }
                });
            // Neither the failed duplicate nor its disposal removed the first library's
            // registration.
            Assert.Same(first, Game.Get(() => AudioLibrary.Find("LoadingTests.duplicate")));
        }
        finally
        {
            Game.Do(first.Dispose);
            Directory.Delete(noCues, true);
        }
    }

    [Fact]
    public void ABadCueOrFileFailsThatCueAloneAndAPlayOfItSaysWhy()
    {
        Game.Level();
        byte[] beep = Beep();
        // Settings with one good cue beside cues that each fail for one reason: a gain out of
        // range, a bad file, or a layer that is bad or whose mix upload is refused.
        string cues = "{" + UiBus + ", \"cues\": { \"beep\": { \"bus\": \"ui\" }, \"loud\": { \"bus\": \"ui\", \"gain\": 9 },"
            + " \"notogg\": { \"bus\": \"ui\" }, \"truncated\": { \"bus\": \"ui\" }, \"chained\": { \"bus\": \"ui\" }, \"big\": { \"bus\": \"ui\" },"
            + " \"mixed\": { \"bus\": \"ui\", \"layers\": [ { \"clips\": [\"beep.ogg\"] }, { \"clips\": [\"truncated.ogg\"], \"offsetMs\": 50 } ] },"
            + " \"refused\": { \"bus\": \"ui\", \"layers\": [ { \"clips\": [\"beep.ogg\"] }, { \"clips\": [\"loud.ogg\"], \"offsetMs\": 50 } ] } } }";
        // notogg.ogg carries a WAV header, truncated.ogg drops the last 200 bytes of beep,
        // chained.ogg is two beep streams back to back, and song.wav has no cue entry yet still
        // shows up as failure "song".
        string folder = Folder(cues, ("beep.ogg", beep), ("loud.ogg", beep), ("notogg.ogg", "RIFF....WAVEfmt "u8.ToArray().Concat(new byte[100]).ToArray()),
            ("truncated.ogg", beep[..(beep.Length - 200)]), ("chained.ogg", beep.Concat(beep).ToArray()), ("song.wav", new byte[64]));
        // A file one byte over 64 MiB, 64 × 2^20 + 1 bytes, just past the size limit.
        using (FileStream big = File.Create(Path.Combine(folder, "big.ogg"))) big.SetLength((64L << 20) + 1);
        AudioLibrary library = null;
        Harmony harmony = new("ForgeAudio.Tests.RefusedMix");
        try
        {
            // Every AudioClip.SetData call passes through RefuseMix, which makes Unity refuse only
            // the mix clips of cue "refused".
            harmony.Patch(AccessTools.Method(typeof(AudioClip), nameof(AudioClip.SetData)), prefix: new HarmonyMethod(typeof(LoadingTests), nameof(RefuseMix)));
            library = Game.Load("LoadingTests.cue-failures", folder);
            Game.Do(() =>
            {
                // The library itself carries no error: each bad cue fails alone.
                Assert.Null(library.Error);
                Assert.True(library.Play("beep").Accepted);
                library.Require("beep");
                foreach (var (cue, code, says) in new[]
                {
                    ("loud", AudioError.InvalidSettings, "cue 'loud': gain must be"),
                    ("notogg", AudioError.UnsupportedCodec, "not an Ogg file"),
                    ("truncated", AudioError.UnsupportedCodec, "truncated"),
                    ("chained", AudioError.UnsupportedCodec, "chained"),
                    ("big", AudioError.AssetLimit, "exceeds 64 MiB"),
                    ("mixed", AudioError.UnsupportedCodec, "truncated"),
                    ("refused", AudioError.DecodeFailed, "Unity refused decoded PCM."),
                    ("song", AudioError.UnsupportedCodec, "convert it to .ogg"),
                })
                {
                    Assert.False(library.Has(cue), cue);
                    // Playing a failed cue returns Failed with that cue's own code and detail.
                    PlayResult play = library.Cue(cue).Play();
                    Assert.Equal((PlayStatus.Failed, code), (play.Status, play.Error.Code));
                    Assert.Contains(says, play.Error.Detail);
                }
            });
        }
        finally
        {
            // Removing the patch in finally keeps later tests from having SetData refused.
            harmony.UnpatchAll(harmony.Id);
            if (library != null) Game.Do(library.Dispose);
            Directory.Delete(folder, true);
        }
    }

    // Unity refusing the PCM of a mix of the cue "refused".
    private static bool RefuseMix(AudioClip clip, ref bool __result)
    {
        // Returning true runs the real SetData; for a clip whose name contains "/refused#" the
        // original is skipped and __result makes SetData report false.
        if (!clip.name.Contains("/refused#")) return true;
        __result = false;
        return false;
    }

    [Fact]
    public void RequireThrowsBeforeLoadingEndsAndForAMissingNameWhileTheLookUpsAnswer()
    {
        Game.Level();
        // Asserts right after this call run before loading has had time to finish.
        AudioLibrary library = Game.Get(() => AudioKit.Load("LoadingTests.lookups", Game.Library));
        try
        {
            Game.Do(() =>
            {
                // Until loading ends, Require throws, Has and IsReady answer false, and Play fails
                // with NotReady.
                Assert.False(library.IsLoaded);
                Assert.Throws<InvalidOperationException>(() => library.Require("beep"));
                Assert.False(library.Has("beep") || library.Cue("beep").IsReady);
                Assert.Equal(AudioError.NotReady, library.Play("beep").Error.Code);
                // Find matches identities without regard to case.
                Assert.Same(library, AudioLibrary.Find("loadingtests.LOOKUPS"));
            });
            Assert.True(Game.Until(() => library.IsLoaded, 20));
            Game.Do(() =>
            {
                // Require takes several names, and cue names match without regard to case ("HUM"
                // finds hum).
                library.Require("beep", "impact", "HUM");
                // The exception lists every missing name, joined by ", " in the order given.
                Assert.Contains("nope, other", Assert.Throws<InvalidDataException>(() => library.Require("beep", "nope", "other")).Message);
                Assert.True(library.Has("beep") && library.Cue("Impact").IsReady);
                // A null name is simply absent rather than an error.
                Assert.False(library.Has("nope") || library.Has(null) || library.Cue("nope").IsReady);
                Assert.Equal(AudioError.CueNotFound, library.Play("nope").Error.Code);
                Assert.Null(AudioLibrary.Find("LoadingTests.nothing"));
            });
        }
        finally { Game.Do(library.Dispose); }
    }

    [Fact]
    public void DisposeEndsPlaysReleasesClipsKeepsASharedOneAndFromAnotherThreadWaitsForTheFrame()
    {
        Game.Level();
        // a copy of beep under its own stream serial: the same sound, a file no other library has loaded
        string own = Folder(null, ("beep.ogg", Reserial(Beep(), (uint)Random.Shared.Next())));
        // soft has a layer at gain 0.5, so it gets a mix clip of its own; hum loops so its plays
        // are still running when the libraries are disposed.
        string cues = "{ \"buses\": { \"ambience\": { \"category\": \"ambience\" } }, \"cues\": { \"beep\": { \"bus\": \"ambience\" },"
            + " \"hum\": { \"bus\": \"ambience\", \"loop\": true }, \"soft\": { \"bus\": \"ambience\", \"layers\": [ { \"clips\": [\"beep.ogg\"], \"gain\": 0.5 } ] } } }";
        // Both libraries get the same files, so their beep cues share one clip.
        Dictionary<string, string> files = new() { ["beep.ogg"] = Path.Combine(own, "beep.ogg"), ["hum.ogg"] = Path.Combine(Game.Library, "hum.ogg") };
        AudioLibrary a = null, b = null;
        try
        {
            a = Game.Get(() => AudioKit.Load("LoadingTests.dispose-a", cues, files));
            b = Game.Get(() => AudioKit.Load("LoadingTests.dispose-b", cues, files));
            Assert.True(Game.Until(() => a.IsLoaded && b.IsLoaded, 20));
            (AudioClip shared, AudioClip mix, AudioHandle aHum, AudioHandle bHum) = Game.Get(() => (a.Cues["beep"].Clips[0][0].Clip,
                a.Cues["soft"].Clips[0][0].Clip, a.Play("hum").Handle, b.Play("hum").Handle));
            Assert.Same(shared, Game.Get(() => b.Cues["beep"].Clips[0][0].Clip));
            Game.Do(() =>
            {
                // Dispose on the game thread ends a's plays with LibraryDisposed, frees a's mix
                // clip, and keeps the beep clip that b still holds.
                a.Dispose();
                Assert.Equal((PlaybackState.Ended, EndReason.LibraryDisposed), (aHum.State, aHum.Reason));
                Assert.True(mix.WasCollected);
                Assert.False(shared.WasCollected);
                Assert.Equal(AudioError.LibraryDisposed, a.Play("beep").Error.Code);
                Assert.False(a.Cue("beep").IsReady);
                Assert.Null(AudioLibrary.Find(a.Identity));
                Assert.True(b.Play("beep").Accepted);
            });

            // Dispose called from another thread returns before anything is released; the work
            // waits for a game frame.
            Thread other = new(b.Dispose);
            other.Start();
            other.Join();
            Assert.False(Game.Get(() => b.IsDisposed || shared.WasCollected || bHum.State == PlaybackState.Ended));
            // Within one second the frame has run: b is disposed, its hum ended, and the shared
            // clip, now held by no library, is collected.
            Assert.True(Game.Until(() => b.IsDisposed, 1));
            Game.Do(() =>
            {
                Assert.Equal(EndReason.LibraryDisposed, bHum.Reason);
                Assert.True(shared.WasCollected);
            });
        }
        finally
        {
            Game.Do(() => { a?.Dispose(); b?.Dispose(); });
            Directory.Delete(own, true);
        }
    }

    [Fact]
    public void CatalogFailsTheLibraryForItsTextOrABusAndOneCueAloneForABadCue()
    {
        // A bare .ogg, a Windows-style subfolder path, a .wav file and a file of another type.
        string[] files = { "beep.ogg", "sub\\tick.ogg", "song.wav", "notes.txt" };
        string good = "\"cues\": { \"beep\": { \"bus\": \"ui\" }, \"tick\": { \"bus\": \"ui\", \"layers\": [ { \"clips\": [\"sub/tick.ogg\"] } ] },"
            + " \"bad\": { \"bus\": \"world\", \"layers\": [ { \"clips\": [\"beep.ogg\"] } ] } }";
        Catalog catalog = Game.Get(() => CueCatalog.Build(files, "{" + UiBus + ", " + good + "}"));
        Assert.Null(catalog.Error);
        // Only cues that passed are in Cues; bad goes into Failures instead.
        Assert.Equal(new[] { "beep", "tick" }, catalog.Cues.Keys.Order());
        // Files keeps the .ogg names as given, backslash included, and leaves out song.wav and
        // notes.txt.
        Assert.Equal(new[] { "beep.ogg", "sub\\tick.ogg" }, catalog.Files);
        Assert.Equal(AudioError.InvalidSettings, catalog.Failures["bad"].Code);
        Assert.StartsWith("cue 'bad': bus 'world'", catalog.Failures["bad"].Detail);
        // The .wav file becomes a failed cue named after it, while notes.txt produces no entry at
        // all.
        Assert.Equal(AudioError.UnsupportedCodec, catalog.Failures["song"].Code);
        Assert.False(catalog.Failures.ContainsKey("notes"));

        // Each of these fails the whole catalog: no settings text, text one byte over
        // MaxSettingsBytes, an unknown top-level key, or a bus with an invalid category.
        foreach (var (cues, says) in new[]
        {
            (null, "no cues.forge"),
            (new string(' ', CueCatalog.MaxSettingsBytes + 1), "larger than"),
            ("{" + UiBus + ", " + good + ", \"extra\": 1 }", "unknown top-level setting 'extra'"),
            ("{ \"buses\": { \"ui\": { \"category\": \"loud\" } }, " + good + " }", "bus 'ui': category must be"),
        })
        {
            Catalog failed = Game.Get(() => CueCatalog.Build(files, cues));
            Assert.Equal(AudioError.InvalidSettings, failed.Error?.Code);
            Assert.Contains(says, failed.Error?.Detail);
        }
    }

    [Fact]
    public void RequireNativeMethodThrowsNamingAnAbsentMethodAndPassesForThePresentOnes()
    {
        Game.Do(() =>
        {
            // Pointer to Unity's native class for AudioClip, where the native methods are looked
            // up.
            IntPtr klass = Il2CppClassPointerStore<AudioClip>.NativeClassPtr;
            // The third argument is matched along with the name: Create with 7 passes, while
            // Create with 3 throws.
            ClipUpload.RequireNativeMethod(klass, nameof(AudioClip.Create), 7);
            Assert.Contains("Create", Assert.Throws<MissingMethodException>(() => ClipUpload.RequireNativeMethod(klass, "Create", 3)).Message);
            Assert.Contains("NoSuchMethod", Assert.Throws<MissingMethodException>(() => ClipUpload.RequireNativeMethod(klass, "NoSuchMethod", 0)).Message);
            // Initialize leaves Failure null, so every native method it checks was found.
            ClipUpload.Initialize();
            Assert.Null(ClipUpload.Failure);
        });
    }

    /// <summary>
    /// Asserts the library loaded without error, is registered under its identity, and that each
    /// cue in CueNames is ready and starts a play, stopping every play straight away.
    /// </summary>
    private static void AssertPlayable(AudioLibrary library) => Game.Do(() =>
    {
        Assert.True(library.IsLoaded);
        Assert.Null(library.Error);
        Assert.Same(library, AudioLibrary.Find(library.Identity));
        foreach (string cue in CueNames)
        {
            Assert.True(library.Has(cue) && library.Cue(cue).IsReady, cue);
            PlayResult play = library.Cue(cue).Play();
            Assert.True(play.Accepted, cue + ": " + play.Status + " " + play.Error);
            play.Handle.Stop();
        }
    });

    private static float[] Samples(AudioClip clip)
    {
        // GetData fills interleaved samples, so the buffer holds samples × channels floats, read
        // from offset 0.
        float[] data = new float[clip.samples * clip.channels];
        Assert.True(clip.GetData(data, 0));
        return data;
    }

    private static byte[] Beep() => File.ReadAllBytes(Path.Combine(Game.Library, "beep.ogg"));

    private static string Folder(string cues, params (string Name, byte[] Data)[] files)
    {
        // Each call makes a new uniquely named temp folder, which the caller deletes.
        string folder = Directory.CreateTempSubdirectory("forge-loading").FullName;
        // A null cues leaves the folder without cues.forge.
        if (cues != null) File.WriteAllText(Path.Combine(folder, "cues.forge"), cues);
        foreach (var (name, data) in files) File.WriteAllBytes(Path.Combine(folder, name), data);
        return folder;
    }

    /// <summary>The Ogg stream with another serial number, each page's checksum recomputed.</summary>
    private static byte[] Reserial(byte[] ogg, uint serial)
    {
        byte[] b = (byte[])ogg.Clone();
        for (int page = 0, length; page < b.Length; page += length)
        {
            // An Ogg page header is 27 bytes, with byte 26 giving the number of segments; the
            // segment table follows, and each entry adds that many data bytes. One segment of 30
            // gives 27 + 1 + 30 = 58 bytes.
            length = 27 + b[page + 26];
            for (int i = 0; i < b[page + 26]; i++) length += b[page + 27 + i];
            // The stream serial lives at header offset 14; the checksum at offset 22 must be zero
            // while it is computed.
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(page + 14), serial);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(page + 22), 0);
            uint crc = 0;
            for (int i = page; i < page + length; i++)
            {
                crc ^= (uint)b[i] << 24;
                // Ogg's CRC-32: polynomial 0x04C11DB7, bits taken most significant first, starting
                // at 0 with no final inversion.
                for (int k = 0; k < 8; k++) crc = (crc & 0x80000000) != 0 ? crc << 1 ^ 0x04C11DB7 : crc << 1;
            }
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(page + 22), crc);
        }
        return b;
    }
}
