/*
 * Tests what plays do once started: voices and their pan, volume and pitch, distance falloff,
 * followed targets, cue and bus limits, ducking, voice stealing, occlusion, listener handling,
 * level events, calls from other threads and stopping. Each test runs inside With, which prepares
 * a level, loads a library into L and disposes it afterwards. Some tests use the Rules folder,
 * built once on first use, whose cues carry the limits those tests need. Plays are issued on the
 * game thread through the Play helpers, which also check the returned status; Source finds a
 * play's AudioSource by voice slot, and Ends waits for a handle to end.
 */
using System.Diagnostics;
using StandIn;
using UnityEngine;
using Xunit;

namespace ForgeAudio.Tests;

public class PlayTests
{
    /// <summary>
    /// The library of the running test, set by With and used by the Play helpers.
    /// </summary>
    private AudioLibrary L;

    // A library of cues with the limits the rules need, over copies of the test clips.
    private static readonly Lazy<string> Rules = new(() =>
    {
        // Created once per test run by the Lazy and never deleted here.
        string folder = Directory.CreateTempSubdirectory("forge-audio-play").FullName;
        File.WriteAllText(Path.Combine(folder, "cues.forge"), """
            { "buses": { "ui": { "category": "ui" }, "seat": { "category": "ui", "seats": 1 }, "mus": { "category": "music" },
                "amb": { "category": "ambience" }, "talk": { "category": "voice", "duck": { "categories": ["ambience"], "db": 12 } },
                "veh": { "category": "vehicle" }, "wpn": { "category": "weapon" } },
              "cues": { "lim": { "bus": "ui", "loop": true, "maxVoices": 2, "maxPerEmitter": 1 }, "thr": { "bus": "ui", "minInterval": 5 },
                "low": { "bus": "seat", "loop": true, "priority": 50 }, "high": { "bus": "seat", "loop": true, "priority": 150 },
                "mlow": { "bus": "mus", "loop": true, "priority": 50 }, "mhigh": { "bus": "mus", "loop": true, "priority": 150 },
                "bed": { "bus": "amb", "loop": true }, "talk": { "bus": "talk" }, "fill": { "bus": "veh", "loop": true, "maxVoices": 64,
                "maxPerEmitter": 64 }, "weak": { "bus": "wpn", "priority": 90 }, "strong": { "bus": "wpn", "priority": 150 } } }
            """);
        // thr and talk are one-shots and get a copy of beep; every other cue loops and gets hum.
        // Each copy is named after its cue.
        foreach (string cue in "lim thr low high mlow mhigh bed talk fill weak strong".Split(' '))
            File.Copy(Path.Combine(Game.Library, (cue is "thr" or "talk" ? "beep" : "hum") + ".ogg"), Path.Combine(folder, cue + ".ogg"));
        return folder;
    });

    private void With(string identity, Action test, string folder = null)
    {
        Game.Level();
        // With a null folder, Game.Load picks its default source.
        L = Game.Load(identity, folder);
        try { test(); }
        finally { Game.Do(L.Dispose); }
    }

    // The AudioSource of a play's voice, playing its clip; null without a voice (main thread).
    private static AudioSource Source(PlayResult play) => play.Handle.Playback is { RealSlot: >= 0 } p
        ? UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "ForgeAudio.Voice." + p.RealSlot && s.isPlaying && s.clip == p.Clip)
        : null;

    /// <summary>
    /// Throws if the play has no voice, since Single finds no source.
    /// </summary>
    private static float Volume(PlayResult play) => Game.Get(() => Source(play).volume);

    private static void Voice(AudioSource source, float pan, float volume, float pitch)
    {
        // Pan, volume and pitch are each checked within 0.01.
        Assert.Equal(pan, source.panStereo, 0.01f);
        Assert.Equal(volume, source.volume, 0.01f);
        Assert.Equal(pitch, source.pitch, 0.01f);
    }

    private static PlayResult Play(PlayStatus expected, Func<PlayResult> play)
    {
        // The play runs on the game thread; the status is checked before the result is handed
        // back.
        PlayResult result = Game.Get(play);
        Assert.Equal(expected, result.Status);
        return result;
    }

    private PlayResult Play(PlayStatus expected, string cue, Vector3? at = null, string emitter = null)
        => Play(expected, () => at is { } point ? L.Play(cue, point) : L.Play(cue, new PlayOptions { Emitter = emitter }));

    private static bool Ends(PlayResult play, EndReason reason, double seconds = 5)
        => Game.Until(() => play.Handle.State == PlaybackState.Ended, seconds) && play.Handle.Reason == reason;

    [Fact]
    public void TwoDPlayStartsOnAVoiceAndCompletesOnce()
    {
        With("Play.TwoD", () =>
        {
            List<EndReason> ended = new();
            Stopwatch watch = Stopwatch.StartNew();
            PlayResult beep = Play(PlayStatus.Started, () => L.Play("beep"));
            AudioSource source = Game.Get(() => Source(beep));
            // Subscribed after the play started, so the list shows only how often Ended fires
            // afterwards.
            Game.Do(() => beep.Handle.Ended += ended.Add);
            Voice(source, 0f, 1f, 1f);
            // Plain clips are named ending in "/beep", and this one lasts 0.3 s.
            Assert.Equal(("/beep", 0.3f), (source.clip.name[^5..], MathF.Round(source.clip.length, 2)));
            Assert.True(Ends(beep, EndReason.Completed));
            // Completion comes after roughly the clip's length, with slack for frame timing.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.25, 3);
            // A further 0.1 s shows Ended does not fire a second time.
            Game.Frames(0.1);
            Assert.Equal(new[] { EndReason.Completed }, ended);
        });
    }

    [Fact]
    public void PointPlayPansByTheEarsRightAndFallsWithDistance()
    {
        With("Play.Point", () =>
        {
            // hum: near 1, far 20, linear; the ear at the origin facing +z.
            Transform ear = Game.Get(() => ForgeCore.Players.WorldCamera().transform);
            // Linear falloff gives 1 - (6 - 1) / 19 ≈ 0.737 at 6 units; a point straight to the
            // right pans to +0.75.
            PlayResult right = Play(PlayStatus.Started, () => L.Cue("hum").Play(new Vector3(6, 0, 0), new PlayOptions { Pitch = 1.5f }));
            PlayResult left = Play(PlayStatus.Started, "hum", new Vector3(-16, 0, 0));
            // chirp at 31 units is past its own range, so it is culled and never gets a voice.
            Play(PlayStatus.DistanceCulled, "chirp", new Vector3(0, 0, 31));
            try
            {
                Game.Do(() =>
                {
                    Voice(Source(right), 0.75f, 1f - 5f / 19, 1.5f);
                    // At 16 units the volume is 1 - (16 - 1) / 19 ≈ 0.21, panned to -0.75 on the
                    // left.
                    Voice(Source(left), -0.75f, 1f - 15f / 19, 1f);
                    // Turning the ear 180° puts the right-hand point on its left, so its pan must
                    // drop below -0.7 within a second.
                    ear.rotation = Quaternion.Yaw(180);
                });
                Assert.True(Game.Until(() => Source(right).panStereo < -0.7f, 1));
            }
            finally { Game.Do(() => ear.rotation = Quaternion.identity); }
        });
    }

    [Fact]
    public void FollowedPlayTracksGoesVirtualAndEndsWhenDestroyed()
    {
        With("Play.Follow", () =>
        {
            GameObject a = Game.Get(() => new GameObject("Follow.A") { transform = { position = new Vector3(5, 0, 0) } });
            PlayResult onA = Play(PlayStatus.Started, () => L.Play("hum", a.transform));
            AudioSource first = Game.Get(() => Source(onA));
            // At 5 units: 1 - (5 - 1) / 19.
            Voice(first, 0.75f, 1f - 4f / 19, 1f);
            Game.Do(() => a.transform.position = new Vector3(-10, 0, 0));
            Assert.True(Game.Until(() => Source(onA).panStereo < 0));
            // At 10 units: 1 - (10 - 1) / 19 ≈ 0.526.
            Assert.Equal(1f - 9f / 19, Volume(onA), 0.01f);
            // Beyond far a loop goes virtual, and comes back.
            Game.Do(() => a.transform.position = new Vector3(25, 0, 0));
            // At 25 units, past far 20, the loop keeps its handle but loses its voice, so the
            // first AudioSource stops.
            Assert.True(Game.Until(() => onA.Handle.State == PlaybackState.Virtualized && !first.isPlaying));
            Game.Do(() => a.transform.position = new Vector3(5, 0, 0));
            // Source is looked up again because the returning play may land on another voice.
            Assert.True(Game.Until(() => onA.Handle.State == PlaybackState.Playing && Source(onA) != null));

            // This overload follows the GameObject itself instead of its transform.
            PlayResult onB = Play(PlayStatus.Started, () => L.Play("hum", a));
            Game.Do(() => UnityEngine.Object.Destroy(a));
            Assert.True(Ends(onA, EndReason.TargetDestroyed) && Ends(onB, EndReason.TargetDestroyed));
            // A play on a destroyed target fails at once with TargetDestroyed.
            Assert.Equal(AudioError.TargetDestroyed, Play(PlayStatus.Failed, () => L.Play("hum", a)).Error.Code);
        });
    }

    [Fact]
    public void CueLimitsRejectAndMinIntervalThrottles()
    {
        With("Play.Limits", () =>
        {
            // lim allows 2 voices and 1 per emitter: a second play on "a" is rejected, "b" takes
            // the second voice, and "c" hits the cue's voice limit.
            Play(PlayStatus.Started, "lim", emitter: "a");
            Play(PlayStatus.BudgetRejected, "lim", emitter: "a");
            Play(PlayStatus.Started, "lim", emitter: "b");
            Assert.Equal(AudioError.VoiceLimit, Play(PlayStatus.BudgetRejected, "lim", emitter: "c").Error.Code);
            Play(PlayStatus.Started, "thr");
            // thr has minInterval 5, so a second play right after the first is throttled.
            Play(PlayStatus.Throttled, "thr");
        }, Rules.Value);
    }

    [Fact]
    public void BusSeatsAndCategoriesReplaceOrRefuseAndDuckingLowersNamedOnes()
    {
        With("Play.Buses", () =>
        {
            // seat: one per emitter.
            PlayResult low = Play(PlayStatus.Started, "low", emitter: "e");
            // The seat bus has one seat per emitter: high (priority 150) replaces low (priority
            // 50) on emitter e.
            Play(PlayStatus.Started, "high", emitter: "e");
            Assert.True(Ends(low, EndReason.Replaced));
            // The seat on e is now held by a higher priority, so low is rejected there but starts
            // on f.
            Play(PlayStatus.BudgetRejected, "low", emitter: "e");
            Play(PlayStatus.Started, "low", emitter: "f");
            // music: two places.
            PlayResult first = Play(PlayStatus.Started, "mlow");
            PlayResult second = Play(PlayStatus.Started, "mlow");
            // The third play, of a higher priority, pushes out the older of the two plays, first,
            // and keeps second.
            PlayResult high = Play(PlayStatus.Started, "mhigh");
            Assert.True(Ends(first, EndReason.PushedOut));
            Assert.Equal(PlaybackState.Playing, second.Handle.State);
            Play(PlayStatus.BudgetRejected, "mlow");
            // talk ducks ambience by 12 dB.
            PlayResult bed = Play(PlayStatus.Started, "bed");
            Assert.Equal(1f, Volume(bed), 0.01f);
            Play(PlayStatus.Started, "talk");
            // A 12 dB duck is 10^(-0.6) ≈ 0.251 of the volume, below 0.3.
            Assert.True(Game.Until(() => Source(bed).volume < 0.3f, 1));
            // Music is not named in the duck's categories and stays at full volume.
            Assert.Equal(1f, Volume(high), 0.01f);
            // talk is a 0.3 s beep; once it ends, bed returns above 0.95 within 3 seconds.
            Assert.True(Game.Until(() => Source(bed).volume > 0.95f, 3));
        }, Rules.Value);
    }

    [Fact]
    public void FullVoicesAreStolenAndStolenLoopsReturn()
    {
        With("Play.Steal", () =>
        {
            // General sounds get 64 voices less the 24 held for the other groups.
            PlayResult weak = default, last = default;
            // All 41 plays are issued in one game-thread call, so no frame passes between them.
            PlayResult[] fills = Game.Get(() =>
            {
                PlayResult[] started = Enumerable.Range(0, 39).Select(_ => L.Play("fill")).ToArray();
                weak = L.Play("weak");
                last = L.Play("fill");
                return started;
            });
            // 39 fills and weak fill the 40 general voices, so the 41st play goes virtual.
            Assert.All(fills.Append(weak), f => Assert.Equal(PlayStatus.Started, f.Status));
            Assert.Equal(PlayStatus.Virtualized, last.Status);
            // Past its 100 ms the weaker one-shot is stolen by the waiting loop.
            Assert.True(Ends(weak, EndReason.Stolen));
            Assert.Equal(PlaybackState.Playing, last.Handle.State);

            Game.Frames(0.12);
            PlayResult strong = Play(PlayStatus.Started, "strong");
            // Starting strong takes a voice, and the first fill goes virtual.
            Assert.Equal(PlaybackState.Virtualized, fills[0].Handle.State);
            Assert.True(Ends(strong, EndReason.Completed));
            Assert.True(Game.Until(() => fills[0].Handle.State == PlaybackState.Playing, 1));
            // After strong completes, fills[0] plays again, and all 40 loops have voices.
            Assert.Equal(40, Game.Get(() => fills.Append(last).Count(f => Source(f) != null)));
        }, Rules.Value);
    }

    [Fact]
    public void AnotherDimensionIsSilentAndAWorldColliderOccludes()
    {
        try
        {
            With("Play.Space", () =>
            {
                // The box from (-2, -2, 8) to (2, 2, 12) counts as another dimension.
                Game.Do(() => Host.PlaceCourseNode(new Vector3(-2, -2, 8), new Vector3(2, 2, 12), 1));
                // Inside the box, the one-shot chirp is culled and the hum loop goes virtual.
                Play(PlayStatus.DistanceCulled, "chirp", new Vector3(0, 0, 10));
                Play(PlayStatus.Virtualized, "hum", new Vector3(0, 0, 10));

                PlayResult hum = Play(PlayStatus.Started, "hum", new Vector3(0, 0, -10));
                // Places a wall on the given layer, standing between the ear and the hum at z =
                // -10.
                Collider Wall(int layer) => Game.Get(() => Host.PlaceCollider(new Vector3(0, 0, -5), new Vector3(4, 4, 1), layer));
                // The array lets the finally block destroy whichever walls were actually placed.
                Collider[] walls = { Wall(LayerManager.LAYER_PLAYER), null };
                try
                {
                    Game.Frames(0.5);
                    // After half a second behind a wall on the player layer, the volume is still
                    // the unoccluded 1 - 9 / 19, so that layer does not occlude.
                    Assert.Equal(1f - 9f / 19, Volume(hum), 0.01f);
                    walls[1] = Wall(LayerManager.LAYER_DEFAULT);
                    // A wall on the default layer brings the volume below 0.2 within two seconds.
                    Assert.True(Game.Until(() => Source(hum).volume < 0.2f, 2));
                }
                finally { Game.Do(() => { foreach (Collider c in walls) if (c != null) UnityEngine.Object.Destroy(c.gameObject); }); }
            });
        }
        finally
        {
            // Ends the level and starts a new one, so the box does not outlast this test.
            Game.Do(Host.EndLevel);
            Game.Level();
        }
    }

    [Fact]
    public void ListenerIsOursOnTheCameraOrAnotherActiveOne()
    {
        With("Play.Listener", () =>
        {
            Camera camera = Game.Get(() => ForgeCore.Players.WorldCamera());
            // The library puts its own AudioListener on the world camera.
            Assert.True(Game.Get(() => camera.GetComponent<AudioListener>() != null && ListenerOutput.Present));
            GameObject[] others = Game.Get(() => new[] { new GameObject("Other.Listener.1"), new GameObject("Other.Listener.2") });
            try
            {
                Game.Do(() => others[0].AddComponent<AudioListener>());
                // When another active listener appears, ours is removed from the camera within
                // three seconds.
                Assert.True(Game.Until(() => camera.GetComponent<AudioListener>() == null, 3));
                // A positional play still starts while another object holds the listener.
                Play(PlayStatus.Started, "chirp", new Vector3(3, 0, 0));
                List<string> log = Game.Logged(() =>
                {
                    Game.Do(() => others[1].AddComponent<AudioListener>());
                    Game.Frames(2.5);
                });
                // With two other listeners active for 2.5 s, the warning appears exactly once.
                Assert.Single(log, line => line.Contains("active audio listeners"));
            }
            finally { Game.Do(() => { foreach (GameObject o in others) UnityEngine.Object.Destroy(o); }); }
            // Once the other listeners are gone, the camera gets ours back.
            Assert.True(Game.Until(() => camera.GetComponent<AudioListener>() != null, 3));
        });
    }

    [Fact]
    public void DeviceChangeCheckpointAndLevelEndEndPlays()
    {
        try
        {
            With("Play.Level", () =>
            {
                PlayResult hum = Play(PlayStatus.Started, "hum");
                PlayResult beep = Play(PlayStatus.Started, "beep");
                Game.Do(Host.ChangeDevice);
                // A device change ends the one-shot, while the hum loop keeps its source.
                Assert.True(Ends(beep, EndReason.DeviceChanged, 1));
                Assert.NotNull(Game.Get(() => Source(hum)));

                Game.Do(Host.ReloadCheckpoint);
                Assert.True(Ends(hum, EndReason.CheckpointReload, 1));
                // Lets the reload settle before the next play starts.
                Game.Frames(0.2);
                hum = Play(PlayStatus.Started, "hum");
                Game.Do(Host.EndLevel);
                Assert.True(Ends(hum, EndReason.LevelExit, 1));
                // With the level ended there is no listener, so a positional play fails.
                Assert.Equal(AudioError.ListenerUnavailable, Play(PlayStatus.Failed, "chirp", Vector3.one).Error.Code);
                // A new level's camera gets the listener.
                Game.Level();
                Assert.True(Game.Get(() => ForgeCore.Players.WorldCamera().GetComponent<AudioListener>() != null));
                Play(PlayStatus.Started, "chirp", Vector3.one);
            });
        }
        finally { Game.Level(); }
    }

    [Fact]
    public void OtherThreadsAreRefusedOrQueuedAndFailuresLoggedOnce()
    {
        With("Play.Threads", () =>
        {
            PlayResult hum = Play(PlayStatus.Started, "hum");
            List<string> log = Game.Logged(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    // Play from a thread-pool thread returns WrongThread instead of playing.
                    Assert.Equal(AudioError.WrongThread, Task.Run(() => L.Play("beep")).Result.Error.Code);
                    Assert.Equal(AudioError.CueNotFound, Play(PlayStatus.Failed, "nothing").Error.Code);
                }
            });
            // Each failure repeats twice, yet each is logged once, with the library identity and,
            // for a missing cue, identity/cue.
            Assert.Single(log, line => line.Contains("WrongThread") && line.Contains("Play.Threads"));
            Assert.Single(log, line => line.Contains("CueNotFound") && line.Contains("Play.Threads/nothing"));

            // SetGain from another thread returns true, but the volume only changes after a game
            // frame runs.
            Assert.True(Task.Run(() => hum.Handle.SetGain(0.5f)).Result);
            Assert.Equal(1f, Volume(hum), 0.01f);
            Game.Frames(0.05);
            Assert.Equal(0.5f, Volume(hum), 0.01f);
            Assert.True(Task.Run(() => hum.Handle.Stop()).Result);
            // Stop from another thread is queued too: the play has not ended yet, and it ends with
            // Stopped within a second.
            Assert.NotEqual(PlaybackState.Ended, Game.Get(() => hum.Handle.State));
            Assert.True(Ends(hum, EndReason.Stopped, 1));
        });
    }

    [Fact]
    public void StopFadesOutAndStopAllStopsOneLibrary()
    {
        AudioLibrary other = null;
        With("Play.StopA", () =>
        {
            other = Game.Load("Play.StopB");
            PlayResult faded = Play(PlayStatus.Started, "hum");
            PlayResult kept = Play(PlayStatus.Started, () => other.Play("hum"));
            Stopwatch watch = Stopwatch.StartNew();
            // A 0.5 s fade: after 0.2 s the play is still Fading, at a volume between 0.2 and 0.8,
            // and it ends no sooner than about 0.45 s.
            Game.Do(() => Assert.True(faded.Handle.Stop(0.5f)));
            Game.Frames(0.2);
            Assert.Equal(PlaybackState.Fading, faded.Handle.State);
            Assert.InRange(Volume(faded), 0.2f, 0.8f);
            Assert.True(Ends(faded, EndReason.Stopped));
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.45, 3);

            PlayResult stopped = Play(PlayStatus.Started, "hum");
            // StopAll ends only L's plays, so the other library's hum keeps playing.
            Game.Do(() => L.StopAll());
            Assert.True(Ends(stopped, EndReason.Stopped, 1));
            Assert.Equal(PlaybackState.Playing, kept.Handle.State);
        });
        // With disposes only L, so the second library is disposed here.
        if (other != null) Game.Do(other.Dispose);
    }
}
