/*
 * Drives sustains, voice slots and prewarming through the shared main thread against libraries
 * loaded from the test folder. Each test loads a library under its own identity and disposes it in
 * a finally block, because plug-in state is static and persists between tests. Assertions read
 * live AudioSource objects through Sounding and Silent, so they hold only between frames. Sustains
 * are checked through their handles' states and end reasons, voice slots through IsPlaying and
 * source volume and time, and prewarm through the silent sources it adds and the PrewarmProgress
 * counter.
 */
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ForgeAudio.Tests;

public class SustainVoicePrewarmTests
{
    [Fact]
    public void SustainReplaysItsCueAtFourHertzWhileItsOwnerLives()
    {
        Game.Level();
        // This identity is used by this test alone, so the static kit state from other tests does
        // not mix with it.
        AudioLibrary library = Game.Load("Tests.Sustain.Replays");
        GameObject owner = Game.Get(() => new GameObject("SustainOwner"));
        try
        {
            AudioSustain sustain = Game.Get(() => library.Sustain("clicks", owner));
            // The handle present at creation is the first play; each new handle after it is a
            // replay.
            List<AudioHandle> seen = new() { Game.Get(() => sustain.Current) };
            Assert.Equal(PlaybackState.Playing, Game.Get(() => seen[0].State));

            DateTime start = DateTime.UtcNow;
            Assert.True(Game.Until(() =>
            {
                // A handle is counted only the first time it shows up, so four entries means the
                // first play plus three replays.
                if (sustain.Current is { } current && !seen.Contains(current)) seen.Add(current);
                return seen.Count == 4;
            }));
            // Three replays of a 0.1 s cue take at least two 0.25 s ticks; each came after the one before it ended.
            Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(0.45));
            // The first three handles must be Ended while the sustain is still active.
            Assert.True(Game.Get(() => sustain.IsActive && seen.Take(3).All(h => h.State == PlaybackState.Ended)));
        }
        finally { Game.Do(() => { Object.Destroy(owner); library.Dispose(); }); }
    }

    [Fact]
    public void VoicePlaysHoldsRegainsAndStopsOnItsAnchor()
    {
        Game.Level();
        AudioLibrary library = Game.Load("Tests.Voice.Job");
        GameObject anchor = Game.Get(() => new GameObject("VoiceAnchor"));
        try
        {
            AudioVoice voice = Game.Get(() => library.Voice(anchor.transform));
            // Play starts the cue at gain 0.5, and the source volume is read a few frames later to
            // two decimal places.
            Assert.True(Game.Get(() => voice.Play(library.Cue("hum"), 0.5f)));
            Assert.True(Game.Get(() => voice.Playing && voice.IsPlaying("hum") && voice.IsPlaying(library.Cue("hum"))));
            Game.Frames(0.05);
            Assert.Equal(0.5f, Game.Get(() => Single(Sounding("hum")).volume), 2);

            // Holding the cue that is already playing only changes its gain to 1.
            Game.Do(() => voice.Hold("hum", 1f));
            Game.Frames(0.05);
            Assert.Equal(1f, Game.Get(() => Single(Sounding("hum")).volume), 2);

            Game.Do(() => voice.SetGain(0.25f));
            Game.Frames(0.05);
            Assert.Equal(0.25f, Game.Get(() => Single(Sounding("hum")).volume), 2);

            // After Stop with a 0.1 s fade, the voice reports quiet at once while its source is
            // still sounding until the fade finishes.
            Game.Do(() => voice.Stop(0.1f));
            Assert.False(Game.Get(() => voice.Playing || voice.IsPlaying("hum")));
            Assert.Single(Game.Get(() => Sounding("hum")));
            Assert.True(Game.Until(() => Sounding("hum").Length == 0, 2));
        }
        finally { Game.Do(() => { Object.Destroy(anchor); library.Dispose(); }); }
    }

    [Fact]
    public void PrewarmPlaysEachOneShotSilentlyOncePerCall()
    {
        Game.Level();
        AudioLibrary library = Game.Load("Tests.Prewarm.Job");
        try
        {
            Game.Frames(0.5); // earlier silent plays have ended
            var steps = Game.Get(() =>
            {
                AudioSource[] before = Silent();
                // Six calls in one main-thread step; each records whether prewarm reported done
                // and how many silent sources exist beyond those present before the first call.
                var calls = Enumerable.Range(0, 6).Select(_ => (Done: library.Prewarm(), Added: Silent().Length - before.Length)).ToArray();
                // Counting distinct clips shows that every silent play used a different clip.
                return (calls, Clips: Silent().Except(before).Select(s => s.clip).Distinct().Count());
            });

            // beep, chirp, clicks, impact and wide; hum is a loop and is not prewarmed.
            Assert.Equal(new[] { false, false, false, false, true, true }, steps.calls.Select(s => s.Done));
            // One more silent play per call up to five, then none, while done turns true on the
            // fifth call.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 5 }, steps.calls.Select(s => s.Added));
            Assert.Equal(5, steps.Clips);
        }
        finally { Game.Do(library.Dispose); }
    }

    [Fact]
    public void SustainEndsWithItsOwnerGateLibraryOrStopAndStartsInactiveOnAGoneOwner()
    {
        Game.Level();
        AudioLibrary library = Game.Load("Tests.Sustain.Ends");
        AudioLibrary other = Game.Load("Tests.Sustain.Ends.Other");
        // There are seven owners, one for each way a sustain can end plus one left running.
        GameObject[] owners = Game.Get(() => Enumerable.Range(0, 7).Select(i => new GameObject("SustainOwner" + i)).ToArray());
        // The gate closure reads open, and the throwing gate counts its calls in checks.
        bool open = true;
        int checks = 0;
        try
        {
            // A loop, so each repetition lasts until the sustain itself ends it.
            AudioSustain[] sustains = Game.Get(() => new[]
            {
                library.Sustain("hum", owners[0]),                                 // owner destroyed
                library.Sustain("hum", owners[1]),                                 // owner set inactive
                library.Sustain("hum", owners[2], null, () => open),              // gate reads false
                library.Sustain("hum", owners[3], null, () => { checks++; throw new InvalidOperationException("gate broke"); }),
                library.Sustain("hum", owners[4].transform),                       // stopped
                other.Sustain("hum", owners[5]),                                   // library disposed
                library.Sustain("hum", owners[6]),                                 // left running
            });
            // These first handles are kept so their end states and reasons can be checked after
            // the sustains stop.
            AudioHandle[] first = Game.Get(() => sustains.Select(s => s.Current).ToArray());
            Assert.All(first, h => Assert.NotNull(h));

            List<string> log = Game.Logged(() =>
            {
                Game.Frames(0.6);
                // After 0.6 s only the sustain whose gate threw (index 3) is inactive.
                Assert.Equal(new[] { true, true, true, false, true, true, true }, Game.Get(() => sustains.Select(s => s.IsActive).ToArray()));
                // A repetition still playing is not replayed.
                Assert.True(Game.Get(() => sustains.Where(s => s.IsActive).All(s => first.Contains(s.Current))));

                // All five ending conditions are applied in one main-thread step, so they are seen
                // on the same frames.
                Game.Do(() =>
                {
                    Object.Destroy(owners[0]);
                    owners[1].SetActive(false);
                    open = false;
                    sustains[4].Stop(0.3f);
                    other.Dispose();
                });
                // Stop clears Current and deactivates the sustain at once, while its handle stays
                // Fading during the 0.3 s fade.
                Assert.True(Game.Get(() => !sustains[4].IsActive && sustains[4].Current == null && first[4].State == PlaybackState.Fading));
                Assert.True(Game.Until(() => sustains.Take(6).All(s => !s.IsActive) && first.Take(6).All(h => h.State == PlaybackState.Ended)));
                Game.Frames(0.6);
            });

            // The throwing gate was called once and never again after it failed.
            Assert.Equal(1, checks);
            Assert.Single(log, line => line.Contains("keep-while") && line.Contains("gate broke"));
            Assert.Equal(EndReason.TargetDestroyed, first[0].Reason);
            Assert.Equal(EndReason.Stopped, first[4].Reason);
            Assert.Equal(EndReason.LibraryDisposed, first[5].Reason);
            // The untouched sustain keeps its first handle, because a loop never ends on its own.
            Assert.True(Game.Get(() => sustains[6].IsActive && sustains[6].Current == first[6] && first[6].State != PlaybackState.Ended));

            // A gone owner, or a disposed library, starts it inactive and plays nothing.
            GameObject gone = Game.Get(() => new GameObject("GoneOwner"));
            Game.Do(() => Object.Destroy(gone));
            AudioSustain[] dead = Game.Get(() => new[]
            {
                library.Sustain("hum", gone),
                library.Sustain("hum", gone.transform),
                other.Sustain("hum", owners[6]),
            });
            Assert.All(dead, s => Assert.False(s.IsActive));
            Assert.All(dead, s => Assert.Null(s.Current));
            // Stop on a sustain that never started must not throw.
            Game.Do(() => dead[0].Stop());
        }
        finally { Game.Do(() => { foreach (GameObject owner in owners) Object.Destroy(owner); library.Dispose(); other.Dispose(); }); }
    }

    [Fact]
    public void VoiceSlotCutsOffHoldsOnlyTheSameCueAndTellsLibrariesApart()
    {
        Game.Level();
        AudioLibrary library = Game.Load("Tests.Voice.Rules");
        AudioLibrary other = Game.Load("Tests.Voice.Rules.Other");
        GameObject anchor = Game.Get(() => new GameObject("VoiceAnchor"));
        try
        {
            AudioVoice voice = Game.Get(() => library.Voice(anchor.transform));

            // Quiet: Hold starts it.
            Game.Do(() => voice.Hold("hum", 0.5f));
            Assert.True(Game.Get(() => voice.IsPlaying("hum")));
            Game.Frames(0.2);

            // The same cue: re-gained, not restarted.
            var (was, now) = Game.Get(() =>
            {
                // The playback time is read before and after Hold in the same step, so a restart
                // would show as a drop to near zero.
                float before = Single(Sounding("hum")).time;
                voice.Hold("hum", 1f);
                return (before, Single(Sounding("hum")).time);
            });
            Assert.True(was > 0.1f && now >= was, $"{was} -> {now}");
            Game.Frames(0.05);
            Assert.Equal(1f, Game.Get(() => Single(Sounding("hum")).volume), 2);

            // Another cue: started, and the one before is cut off at once.
            Game.Do(() => voice.Hold("beep", 1f));
            // A different cue replaces the held one in the same call, leaving no hum source at
            // all.
            Assert.True(Game.Get(() => voice.IsPlaying("beep") && !voice.IsPlaying("hum") && Sounding("hum").Length == 0 && Sounding("beep").Length == 1));
            // Play by name also cuts off the previous cue straight away.
            Assert.True(Game.Get(() => voice.Play("wide") && Sounding("beep").Length == 0 && voice.IsPlaying("wide")));

            // The same cue name in another library is another cue.
            AudioCue theirs = Game.Get(() => other.Cue("beep")), ours = Game.Get(() => library.Cue("beep"));
            Assert.True(Game.Get(() => voice.Play(theirs)));
            // IsPlaying by name checks this voice's own library, so the other library's beep does
            // not match it.
            Assert.True(Game.Get(() => voice.Playing && voice.IsPlaying(theirs) && !voice.IsPlaying(ours) && !voice.IsPlaying("beep")));
            // Holding our beep while theirs plays counts as a different cue, so it starts afresh
            // and replaces theirs.
            Game.Do(() => voice.Hold("beep", 1f));
            Assert.True(Game.Get(() => voice.IsPlaying("beep") && voice.IsPlaying(ours) && !voice.IsPlaying(theirs) && Sounding("beep").Length == 1));

            // Once its play has ended, the slot is quiet.
            Assert.True(Game.Until(() => !voice.Playing && !voice.IsPlaying("beep"), 2));
            // SetGain on a quiet slot does not start anything.
            Game.Do(() => voice.SetGain(0.5f));
            Assert.Empty(Game.Get(() => Sounding("beep")));
        }
        finally { Game.Do(() => { Object.Destroy(anchor); library.Dispose(); other.Dispose(); }); }
    }

    [Fact]
    public void PrewarmWaitsWithoutAListenerAndAnswersTrueForADisposedOrFailedLibrary()
    {
        Game.Level();
        AudioLibrary library = Game.Load("Tests.Prewarm.Waits");
        string folder = Directory.CreateTempSubdirectory("forge-audio-prewarm").FullName;
        // The cue file is cut off mid-JSON, so this library loads with an error.
        File.WriteAllText(Path.Combine(folder, "cues.forge"), "{ \"cues\": ");
        AudioLibrary failed = Game.Load("Tests.Prewarm.Failed", folder);
        AudioLibrary disposed = Game.Load("Tests.Prewarm.Disposed");
        try
        {
            // Ending the level and stepping a frame leaves no listener.
            Game.Do(() => { Host.EndLevel(); Host.Step(); });
            Game.Frames(0.5);
            var waiting = Game.Get(() =>
            {
                int before = Silent().Length;
                return (library.Prewarm(), library.Prewarm(), library.Prewarm(), Silent().Length - before);
            });
            // Without a listener, three calls report not done and add no silent plays.
            Assert.Equal((false, false, false, 0), waiting);

            // Back in a level, it starts from the first one-shot.
            Game.Level();
            // Once back in a level, prewarm resumes at beep, the first one-shot.
            Assert.False(Game.Get(library.Prewarm));
            Assert.Single(Game.Get(Silent), s => s.clip.name.EndsWith("/beep"));

            // Disposed part-way through its plan, or failed to load: done at once.
            Assert.False(Game.Get(disposed.Prewarm));
            Game.Do(disposed.Dispose);
            Assert.NotNull(failed.Error);
            // Both a failed library and a disposed one report done.
            Assert.True(Game.Get(() => failed.Prewarm() && disposed.Prewarm()));
        }
        finally
        {
            Game.Do(() => { library.Dispose(); failed.Dispose(); disposed.Dispose(); });
            // The level ended here is restored for the tests that follow.
            Game.Level();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PrewarmGivesUpAfterMaxRefusedRefusalsOfOneCueAndReportsOnce()
    {
        Game.Level();
        AudioLibrary library = Game.Load("Tests.Prewarm.Refused");
        try
        {
            // Two chirps at points hold both seats of the world bus, which a silent prewarm never takes.
            List<string> log = null;
            bool[] done = null;
            log = Game.Logged(() => done = Game.Get(() =>
            {
                // These two positioned plays fill the world bus's seats before prewarm runs.
                library.Play("chirp", new Vector3(0, 0, 3));
                library.Play("chirp", new Vector3(0, 0, -3));
                // Two calls beyond MaxRefused show that prewarm stays done after giving up.
                return Enumerable.Range(0, PrewarmProgress.MaxRefused + 2).Select(_ => library.Prewarm()).ToArray();
            }));
            // The first call warms beep; chirp is then refused until the plan gives up.
            Assert.Equal(PrewarmProgress.MaxRefused, done.Count(d => !d));
            // Both final calls report done, because after the last refusal chirp is dropped from
            // the plan.
            Assert.True(done[^2] && done[^1]);
            // The give-up for chirp is logged once, not on every later call.
            Assert.Single(log, line => line.Contains("could not be prewarmed") && line.Contains("chirp"));

            // Waiting is not a refusal, and a started cue clears the count for the next.
            PrewarmProgress progress = new("Tests.Prewarm.Plan", new[] { "a", "b" });
            // MaxRefused - 1 refusals of a only return null, without a report.
            for (int i = 1; i < PrewarmProgress.MaxRefused; i++) Assert.Null(progress.Report(PrewarmStep.Refused));
            // A Waiting step between them does not count as a refusal.
            Assert.Null(progress.Report(PrewarmStep.Waiting));
            Assert.Null(progress.Report(PrewarmStep.Started));
            Assert.Equal("b", progress.Current);
            // b starts its count from zero, so MaxRefused - 1 more refusals leave the plan
            // running.
            for (int i = 1; i < PrewarmProgress.MaxRefused; i++) Assert.Null(progress.Report(PrewarmStep.Refused));
            Assert.False(progress.Done);
            // The MaxRefused-th refusal returns the report text and ends the plan.
            Assert.Contains("b was refused " + PrewarmProgress.MaxRefused, progress.Report(PrewarmStep.Refused, "full"));
            Assert.True(progress.Done);
            Assert.Null(progress.Current);
        }
        finally { Game.Do(library.Dispose); }
    }

    /// <summary>The voices held by plays of <paramref name="cue"/> (a plain file's cue; clips are named after their file). A
    /// voice keeps its clip until the frame after its play ends, so between frames this does not depend on the clock.</summary>
    private static AudioSource[] Sounding(string cue)
        => Object.FindObjectsOfType<AudioSource>().Where(s => s.clip != null && s.clip.name.EndsWith("/" + cue)).ToArray();

    /// <summary>The voices held by plays at no volume, as a prewarm plays.</summary>
    private static AudioSource[] Silent()
        => Object.FindObjectsOfType<AudioSource>().Where(s => s.clip != null && s.volume == 0f).ToArray();

    /// <summary>
    /// Asserts that there is exactly one source and returns it.
    /// </summary>
    private static AudioSource Single(AudioSource[] sources) => Assert.Single(sources);
}
