/*
 * Tests how the audio kit hooks the game's sound paths. Claims divert body sounds and weapon
 * actions to a handler, reserved event ids reach their handler from every post path, and observers
 * see only the game's own posts. The kit's own post, play and stop calls go out through the game's
 * emitters, which a capped pool of point emitters shares and releases again. Most tests open a
 * level and run their body through Game.Do, take a start count of Host.GameSounds, act, and then
 * inspect the tail with Since. Failure reports are collected by Reported, which wraps
 * AudioLog.Sink for the duration of the call.
 */
using Feedback;
using Gear;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;
using static AK.EVENTS;
using N = System.Numerics;

namespace ForgeAudio.Tests;

public class GameHookTests
{
    /// <summary>
    /// Claims both body-sound kinds at once, so one claim can receive footsteps and movement.
    /// </summary>
    private const BodySound Both = BodySound.Footstep | BodySound.Movement;
    /// <summary>
    /// The x coordinate at which the RefuseFar prefix makes the game refuse a post.
    /// </summary>
    private const float Refused = 777f;
    /// <summary>
    /// Held as an int because FeedbackPlayer.Play takes the event id as int.
    /// </summary>
    private static readonly int Run = (int)PLAY_FOOTSTEP_RUN;

    [Fact]
    public void ClaimedBodySoundsReachTheHandlerAtTheirPositionAndSkipTheGamesSound()
    {
        Game.Level();
        Taker taker = new();
        List<AudioFailure> reports = Reported(() => Game.Do(() =>
        {
            (GameObject body, FeedbackPlayer player) = Body();
            BodySoundClaim claim = AudioKit.ClaimBodySounds("Test.BodyJob", body, Both, taker);
            try
            {
                // Game sounds logged before this count belong to earlier work; Since(start) looks
                // only at what this test posts.
                int start = Host.GameSounds.Count;
                // The two positioned overloads are expected to arrive as Footstep at the given
                // position. The unpositioned call arrives as Movement at the root's world
                // position, which Body places at (5, 0, 1).
                player.Play(V(1, 2, 3), Quaternion.identity, player.m_root, Run);
                player.Play(V(4, 5, 6), Quaternion.identity, Run);
                player.Play(Run);
                Assert.Equal(new object[] { (BodySound.Footstep, V(1, 2, 3)), (BodySound.Footstep, V(4, 5, 6)),
                                            (BodySound.Movement, V(5, 0, 1)) }, taker.Got);
                Assert.Empty(Since(start));

                // A handler answering false declines the sound, so the game plays it. A throwing
                // handler also falls back to the game sound, which is why all three posts below
                // are counted as game sounds.
                taker.Answer = false;
                player.Play(Run);
                taker.Throw = true;
                player.Play(Run);
                player.Play(Run);
                Assert.Equal(3, Since(start).Count(s => s.EventId == (uint)Run));
            }
            finally { claim.Dispose(); }
        }));
        // Two throwing calls produce a single CallbackFailed report, so a repeated failure is not
        // reported twice.
        Assert.Single(reports, r => r.Code == AudioError.CallbackFailed);
    }

    [Fact]
    public void WeaponClaimGetsReloadStartDoneAndDryFireOfItsWeaponOnly()
    {
        Game.Level();
        Game.Do(() =>
        {
            Taker taker = new();
            BulletWeapon gun = new GameObject("Gun").AddComponent<BulletWeapon>(), other = new GameObject("Other").AddComponent<BulletWeapon>();
            WeaponActionClaim claim = AudioKit.ClaimWeaponActions("Test.WeaponJob", gun, WeaponAction.ReloadStart | WeaponAction.ReloadDone | WeaponAction.DryFire, taker);
            try
            {
                // Both weapons run the same actions, but only gun is claimed, so other must add
                // nothing to taker.Got.
                foreach (BulletWeapon weapon in new[] { gun, other })
                {
                    Assert.True(weapon.TryTriggerReloadAnimationSequence());
                    // A second trigger while already reloading is refused and does not raise
                    // another ReloadStart.
                    Assert.False(weapon.TryTriggerReloadAnimationSequence());
                    weapon.OnReloadDone();
                    new BWA_Auto { m_weapon = weapon }.OnDryFire();
                    new BWA_Semi { m_weapon = weapon }.OnDryFire();
                }
                Assert.Equal(new object[] { WeaponAction.ReloadStart, WeaponAction.ReloadDone, WeaponAction.DryFire, WeaponAction.DryFire }, taker.Got);
            }
            finally { claim.Dispose(); }
        });
    }

    [Fact]
    public void ReservedEventReachesItsHandlerFromEveryPostAndTheGamePostsNothing()
    {
        Game.Level();
        Taker taker = new();
        List<AudioFailure> reports = Reported(() => Game.Do(() =>
        {
            uint id = AudioKit.ReserveGameEvent("Test.Reserved", taker);
            Assert.NotEqual(0u, id);
            foreach (var property in typeof(AK.EVENTS).GetProperties())
                Assert.False((uint)property.GetValue(null) - (id & ~4095u) < 4096u, property.Name);

            CellSoundPlayer cell = new();
            GameObject enemy = new("Enemy");
            EnemyVoice voice = enemy.AddComponent<EnemyVoice>();
            voice.m_owner = enemy.AddComponent<Enemies.EnemyAgent>();
            int start = Host.GameSounds.Count;
            // Every post path returns 0 for a reserved id. The handler receives the caller's sound
            // player, or IntPtr.Zero for the static CellSound calls, with positioned false when no
            // position was given.
            Assert.Equal(0u, cell.Post(id, V(1)));
            Assert.Equal(0u, cell.Post(id, true));
            Assert.Equal(0ul, CellSound.Post(id, V(2)));
            Assert.Equal(0u, CellSound.PostDelayed(id, V(3), 0f));
            voice.PlayVoiceEvent(id);
            voice.m_enabled = false;
            // With the voice disabled the second voice post delivers nothing, so only five entries
            // are expected.
            voice.PlayVoiceEvent(id);
            Host.Step();
            Assert.Equal(new object[]
            {
                (id, cell.Pointer, V(1), true), (id, cell.Pointer, V(0), false),
                (id, IntPtr.Zero, V(2), true), (id, IntPtr.Zero, V(3), true),
                (id, voice.m_owner.Sound.Pointer, V(0), false),
            }, taker.Got);
            Assert.Empty(Since(start));

            // An ordinary event still reaches the game and is the only game sound since start.
            Assert.NotEqual(0u, cell.Post(PLAY_DOOR_OPEN, V(0)));
            Assert.Equal(PLAY_DOOR_OPEN, Since(start).Single().EventId);
            taker.Throw = true;
            // A throwing handler still records each call, bringing Got to 7, but a reserved id
            // never falls back to the game, so the door stays the only game sound.
            cell.Post(id, true);
            cell.Post(id, true);
            Assert.Single(Since(start));
            Assert.Equal(7, taker.Got.Count);
        }));
        Assert.Single(reports, r => r.Code == AudioError.CallbackFailed);
    }

    [Fact]
    public void ObserverSeesTheGamesOwnPostsNotTheKitsUntilDisposed()
    {
        Game.Level();
        Game.Do(() =>
        {
            List<uint> seen = new();
            // The observer is handed only ids the game itself posts. The kit's PlayGameEvent and
            // PostGameEvent calls below are left out, as is the door post after Dispose.
            IDisposable watch = AudioKit.ObserveGameEvents(seen.Add);
            CellSoundPlayer cell = new();
            cell.Post(PLAY_DOOR_OPEN, V(0));
            cell.Post(PLAY_ALARM_LOOP, true);
            AudioKit.PlayGameEvent(PLAY_ENEMY_SCREAM, V(0)).Stop();
            AudioKit.PostGameEvent(PLAY_ENEMY_SCREAM, V(0), 1, 2);
            watch.Dispose();
            cell.Post(PLAY_DOOR_OPEN, V(0));
            AudioKit.ClearGameSoundPoints();
            Assert.Equal(new[] { PLAY_DOOR_OPEN, PLAY_ALARM_LOOP }, seen);
        });
    }

    [Fact]
    public void GameEventCallsPostThroughTheGameAndTheirHandlesPlayUntilStopped()
    {
        Game.Level();
        Game.Do(() =>
        {
            AudioKit.ClearGameSoundPoints();
            uint door = PLAY_DOOR_OPEN, alarm = PLAY_ALARM_LOOP;
            Vector3 at = new(3, 0, 4);
            int start = Host.GameSounds.Count, players = Host.SoundPlayersInUse;
            Assert.True(AudioKit.PostGameEvent(door, at));
            // Names resolve to the same id; "PLAY_alarm_LOOP" below shows the lookup ignores case.
            Assert.True(AudioKit.PostGameEvent("Play_Door_Open", at));
            Assert.All(Since(start), s => Assert.True(s.EventId == door && s.Position == at));

            GameObject target = new("Target");
            start = Host.GameSounds.Count;
            GameSoundHandle[] handles =
            [
                AudioKit.PlayGameEvent(alarm, at), AudioKit.PlayGameEvent(alarm, [V(20), V(-20)]),
                AudioKit.PlayGameEvent(alarm), AudioKit.PlayGameEvent(alarm, target), AudioKit.PlayGameEvent("PLAY_alarm_LOOP", target),
            ];
            // Five handles give six posts because the two-point call posts once per point. Index 3
            // is the unpositioned, global play, and indexes 4 and 5 go to target, which gains an
            // AkGameObj.
            GameSound[] posted = Since(start);
            Assert.Equal(6, posted.Length);
            Assert.True(posted[3].Global);
            Assert.True(posted[4].Emitter == target.Pointer && posted[5].Emitter == target.Pointer && target.GetComponent<AkGameObj>() != null);
            foreach (GameSoundHandle handle in handles) { Assert.True(handle.IsPlaying); handle.Stop(); Assert.False(handle.IsPlaying); }
            // Sounding returns 0 once a playing id has stopped, so every stopped handle must read
            // 0.
            Assert.All(posted, s => Assert.Equal(0u, Sounding(s.PlayingId)));

            start = Host.GameSounds.Count;
            int before = Host.SoundPlayersInUse;
            // Each post sets switch group 7 to 10 + i at x = i, which the check below recovers
            // from the position.
            for (uint i = 0; i < 9; i++) Assert.True(AudioKit.PostGameEvent(alarm, V(i, 0, 0), 7, 10 + i));
            GameSound[] switched = Since(start);
            // Nine posts one metre apart raise the players in use by eight; the test pins this
            // count, and that the first post is silent while the last still plays.
            Assert.Equal(before + 8, Host.SoundPlayersInUse);
            Assert.All(switched, s => Assert.Equal(10 + (uint)s.Position.x, s.Switches[7]));
            Assert.Equal(0u, Sounding(switched[0].PlayingId));
            Assert.Equal(alarm, Sounding(switched[8].PlayingId));
            Assert.True(AudioKit.StopGameEvent(alarm));
            Assert.Equal(0u, Sounding(switched[8].PlayingId));
            AudioKit.ClearGameSoundPoints();
            // Clearing the points returns every emitter taken during the test.
            Assert.Equal(players, Host.SoundPlayersInUse);
        });
    }

    [Fact]
    public void DimensionAtAnswersFromCourseNodesAndTheLocalPlayerWhenPreferred()
    {
        Game.Level();
        try
        {
            Game.Do(() =>
            {
                // One course node spans (100, 0, 100) to (110, 5, 110) with dimension 3, and the
                // local player stands at the origin in dimension 2.
                Host.PlaceCourseNode(V(100, 0, 100), V(110, 5, 110), 3);
                Host.PlaceLocalPlayer(V(0), 2);
                Vector3 far = V(-500);
                Assert.Equal(3, AudioKit.DimensionAt(V(105, 1, 105)));
                // Half a metre past the node's x bound still answers 3, and the node wins even
                // when the local player is preferred.
                Assert.Equal(3, AudioKit.DimensionAt(V(110.5f, 1, 105), preferLocalPlayer: true));
                Assert.Equal(0, AudioKit.DimensionAt(far));
                // With no node near, the answer is 0 unless preferLocalPlayer is set, in which
                // case the player's dimension 2 is used.
                Assert.Equal(2, AudioKit.DimensionAt(far, preferLocalPlayer: true));
            });
        }
        finally { Game.Do(Host.EndLevel); Game.Level(); }
    }

    [Fact]
    public void HigherPriorityThenNewestClaimTakesTheSoundOfItsKind()
    {
        Game.Level();
        Game.Do(() =>
        {
            (GameObject body, FeedbackPlayer player) = Body();
            Taker a = new(), b = new(), c = new();
            // a and c have priority 1 and b the default. Footsteps go first to c, the newest
            // priority-1 claim, and movement to a. Once c is gone footsteps pass to a; once a is
            // gone movement passes to b. b loses to a despite being newer, so priority counts
            // before recency.
            BodySoundClaim ca = AudioKit.ClaimBodySounds("Test.A", body, Both, a, 1), cb = AudioKit.ClaimBodySounds("Test.B", body, Both, b),
                           cc = AudioKit.ClaimBodySounds("Test.C", body, BodySound.Footstep, c, 1);
            try
            {
                player.Play(V(0), Quaternion.identity, Run);
                player.Play(Run);
                cc.Dispose();
                player.Play(V(0), Quaternion.identity, Run);
                ca.Dispose();
                player.Play(Run);
                Assert.Equal(new[] { BodySound.Movement, BodySound.Footstep }, a.Got.Select(g => (((BodySound, Vector3))g).Item1));
                Assert.Equal(new object[] { (BodySound.Movement, V(5, 0, 1)) }, b.Got);
                Assert.Single(c.Got);
            }
            finally { cb.Dispose(); }
        });
    }

    [Fact]
    public void ClaimsFollowRefreshAndEndOnDisposeLevelEndOrAGoneObject()
    {
        Game.Level();
        Taker taker = new();
        BodySoundClaim ended = null;
        WeaponActionClaim gun = null;
        Game.Do(() =>
        {
            GameObject body = new("Body"), later = new("Later");
            // The player's root is not yet under body when the claim is made, so the first play
            // goes to the game.
            FeedbackPlayer player = new() { m_root = later.transform };
            BodySoundClaim claim = AudioKit.ClaimBodySounds("Test.Refresh", body, Both, taker);
            later.transform.SetParent(body.transform);
            int start = Host.GameSounds.Count;
            player.Play(Run);
            // Refresh picks up the reparented root; only the second play reaches the handler, and
            // the third goes back to the game after Dispose.
            claim.Refresh();
            player.Play(Run);
            claim.Dispose();
            player.Play(Run);
            Assert.False(claim.Active);
            Assert.Single(taker.Got);
            Assert.Equal(2, Since(start).Length);

            BodySoundClaim gone = AudioKit.ClaimBodySounds("Test.Gone", body, Both, taker);
            UnityEngine.Object.Destroy(body);
            // A destroyed body leaves the claim active until Refresh notices it is gone.
            Assert.True(gone.Active);
            gone.Refresh();
            Assert.False(gone.Active);

            ended = AudioKit.ClaimBodySounds("Test.Ended", new GameObject("Kept"), Both, taker);
            gun = AudioKit.ClaimWeaponActions("Test.Ended", new GameObject("Gun").AddComponent<BulletWeapon>(), WeaponAction.DryFire, taker);
            Host.EndLevel();
        });
        // Claims ended by EndLevel are polled with Game.Until, outside Game.Do, rather than
        // checked at once.
        try { Assert.True(Game.Until(() => !ended.Active && !gun.Active)); }
        finally { Game.Level(); }
    }

    [Fact]
    public void BadArgumentsAndCallsOffTheMainThreadAreRefusedAndReported()
    {
        Game.Level();
        Taker taker = new();
        GameObject body = null;
        BulletWeapon gun = null;
        List<AudioFailure> reports = Reported(() =>
        {
            Game.Do(() =>
            {
                body = new GameObject("Body");
                gun = new GameObject("Gun").AddComponent<BulletWeapon>();
                GameObject gone = new("Gone");
                UnityEngine.Object.Destroy(gone);
                // Six refusals follow: a malformed id, a destroyed object, an unknown kind value,
                // a null handler, an unknown action value and a null reserve handler. Each returns
                // null or 0 and is reported as InvalidOptions. A null observer throws instead and
                // is not reported.
                Assert.Null(AudioKit.ClaimBodySounds("bad id!", body, BodySound.Footstep, taker));
                Assert.Null(AudioKit.ClaimBodySounds("Test.Bad", gone, BodySound.Footstep, taker));
                Assert.Null(AudioKit.ClaimBodySounds("Test.Bad", body, (BodySound)4, taker));
                Assert.Null(AudioKit.ClaimBodySounds("Test.Bad", body, BodySound.Footstep, null));
                Assert.Null(AudioKit.ClaimWeaponActions("Test.Bad", gun, (WeaponAction)8, taker));
                Assert.Equal(0u, AudioKit.ReserveGameEvent("Test.Bad", null));
                Assert.Throws<ArgumentNullException>(() => AudioKit.ObserveGameEvents(null));
            });
            // body and gun were made valid inside Game.Do, so these six calls made outside it are
            // refused only for the thread, each reported as WrongThread.
            Assert.Null(AudioKit.ClaimBodySounds("Test.Bad", body, BodySound.Footstep, taker));
            Assert.Null(AudioKit.ClaimWeaponActions("Test.Bad", gun, WeaponAction.DryFire, taker));
            Assert.Equal(0u, AudioKit.ReserveGameEvent("Test.Bad", taker));
            Assert.Null(AudioKit.ObserveGameEvents(_ => { }));
            Assert.Null(AudioKit.PlayGameEvent(PLAY_DOOR_OPEN, V(0)));
            Assert.False(AudioKit.StopGameEvent(PLAY_DOOR_OPEN));
        });
        Assert.Equal(Enumerable.Repeat(AudioError.InvalidOptions, 6).Concat(Enumerable.Repeat(AudioError.WrongThread, 6)), reports.Select(r => r.Code));
    }

    [Fact]
    public void PointEmittersAreReusedWithinAMetreCappedStoppedAtEachAndGivenBack()
    {
        Game.Level();
        try
        {
            Game.Do(() =>
            {
                AudioKit.ClearGameSoundPoints();
                uint alarm = PLAY_ALARM_LOOP;
                int start = Host.GameSounds.Count, players = Host.SoundPlayersInUse;
                // Points 0.9 m apart share one emitter and add a single player.
                AudioKit.PlayGameEvent(alarm, V(0));
                AudioKit.PlayGameEvent(alarm, V(0.9f));
                Assert.Single(Since(start).Select(s => s.Emitter).Distinct());
                Assert.Equal(players + 1, Host.SoundPlayersInUse);
                // Forty more points 2 m apart would each need an emitter, but the pool stops at 32
                // in use.
                for (int i = 1; i <= 40; i++) AudioKit.PlayGameEvent(alarm, V(0, 0, 2f * i));
                Assert.Equal(players + 32, Host.SoundPlayersInUse);

                int stops = Host.GameSounds.Count;
                // The stop event is posted once at each of the 32 emitters, and every sound
                // started since start then reads as silent.
                Assert.Equal(32, AudioKit.StopGameEventAtPoints(STOP_ALARM_LOOP));
                Assert.Equal(32, Since(stops).Where(s => s.EventId == STOP_ALARM_LOOP).Select(s => s.Emitter).Distinct().Count());
                Assert.All(Since(start), s => Assert.Equal(0u, Sounding(s.PlayingId)));
                AudioKit.ClearGameSoundPoints();
                Assert.Equal(players, Host.SoundPlayersInUse);

                AudioKit.PlayGameEvent(alarm, Vector3.one);
                // A checkpoint reload gives back point emitters; EndLevel gives back the global
                // and switched ones as well.
                Host.ReloadCheckpoint();
                Assert.Equal(players, Host.SoundPlayersInUse);
                AudioKit.PlayGameEvent(alarm);
                AudioKit.PostGameEvent(alarm, Vector3.one, 1, 2);
                Host.EndLevel();
                Assert.Equal(players, Host.SoundPlayersInUse);
            });
        }
        finally { Game.Level(); }
    }

    [Fact]
    public void PointSoundPoolReusesTheNearestEvictsTheLeastRecentlyUsedAndKeepsWhatFailsToRecycle()
    {
        Game.Do(() =>
        {
            FakeEmitters fake = new();
            PointSoundPool<Emitter> pool = new(fake);
            // Points 0 and 1.5 are a and b, and 10 is c; with the thirty points at 10 through 300
            // the pool holds 32 emitters.
            pool.Play(1, P(0));
            pool.Play(1, P(1.5f));
            for (int i = 1; i <= 30; i++) pool.Play(1, P(10 * i));
            Emitter a = fake.Posts[0], b = fake.Posts[1], c = fake.Posts[2];
            pool.Play(1, P(0.2f));
            Assert.Same(a, fake.Posts[^1]);
            // Point 1 is 1 from a but 0.5 from b, so the nearest emitter is reused, not the first
            // one in reach.
            pool.Play(1, P(1f));
            Assert.Same(b, fake.Posts[^1]);
            // A new far point with the pool full evicts the least recently used emitter. a and b
            // were just reused, so c is recycled and the count stays 32.
            pool.Play(1, P(500));
            Assert.Same(c, fake.Recycled.Single());
            Assert.Equal(32, pool.Count);

            pool.PlayGlobal(2);
            pool.PlayGlobal(2);
            Emitter global = fake.Posts[^1];
            Assert.Same(global, fake.Posts[^2]);
            // Both global plays share one emitter, so the stop reaches 32 point emitters plus the
            // global one, 33 in all.
            Assert.Equal(33, pool.Stop(3));
            fake.Stuck = b;
            // Clear recycles every emitter it can and then throws; the stuck one stays, leaving a
            // count of 1.
            Assert.Throws<AggregateException>(pool.Clear);
            Assert.Equal(1, pool.Count);
            Assert.Contains(global, fake.Recycled);
        });
    }

    [Fact]
    public void RefusedUnknownAndZeroGameEventsPlayNothingAndAreReported()
    {
        Game.Level();
        Harmony harmony = new("ForgeAudio.Tests.Refusal");
        List<AudioFailure> reports = Reported(() => Game.Do(() =>
        {
            AudioKit.ClearGameSoundPoints();
            int start = Host.GameSounds.Count;
            // Patches only the (uint, Vector3) overload of Post so the second point is refused.
            harmony.Patch(AccessTools.Method(typeof(CellSoundPlayer), nameof(CellSoundPlayer.Post), [typeof(uint), typeof(Vector3)]),
                          prefix: new HarmonyMethod(typeof(GameHookTests), nameof(RefuseFar)));
            try { Assert.Null(AudioKit.PlayGameEvent(PLAY_ALARM_LOOP, [V(0), V(Refused)])); }
            finally { harmony.UnpatchAll(harmony.Id); }
            // When one point is refused the whole play returns null, and the point that did post
            // is stopped again.
            Assert.Equal(0u, Sounding(Since(start).Single().PlayingId));

            // An id that plays nothing is reported as VoiceFailed and an unresolvable name as
            // CueNotFound. The three zero-id calls are refused as InvalidOptions.
            Assert.Null(AudioKit.PlayGameEvent(424242u, V(0)));
            Assert.Null(AudioKit.PlayGameEvent("PLAY_NO_SUCH_EVENT", V(0)));
            Assert.False(AudioKit.PostGameEvent(0u, V(0)));
            Assert.Null(AudioKit.PlayGameEvent(0u));
            Assert.False(AudioKit.StopGameEvent(0u));
            AudioKit.ClearGameSoundPoints();
        }));
        Assert.Equal(new[] { AudioError.VoiceFailed, AudioError.VoiceFailed, AudioError.CueNotFound }
                     .Concat(Enumerable.Repeat(AudioError.InvalidOptions, 3)), reports.Select(r => r.Code));
    }

    // The game refusing a post at x = Refused.
    private static bool RefuseFar(Vector3 __1, ref uint __result)
    {
        // As a Harmony prefix, __1 binds Post's second argument, the position, and __result its
        // return value. Returning false skips the game's Post and leaves 0 as the result;
        // returning true lets it run.
        if (__1.x != Refused) return true;
        __result = 0;
        return false;
    }

    // A body at (5, 0, 0) whose feedback player's root is its child at (5, 0, 1).
    private static (GameObject, FeedbackPlayer) Body()
    {
        GameObject body = new("Body"), foot = new("Foot");
        body.transform.position = V(5);
        foot.transform.SetParent(body.transform);
        foot.transform.localPosition = V(0, 0, 1);
        return (body, new FeedbackPlayer { m_root = foot.transform });
    }

    /// <summary>
    /// Numerics vector for the pool tests, whose backend works in System.Numerics rather than Unity
    /// types.
    /// </summary>
    private static N.Vector3 P(float x) => new(x, 0, 0);

    private static Vector3 V(float x, float y = 0, float z = 0) => new(x, y, z);

    /// <summary>
    /// Returns the event still playing under a playing id, or 0 once it has stopped; the tests use
    /// 0 to mean silent.
    /// </summary>
    private static uint Sounding(uint playingId) => AkSoundEngine.GetEventIDFromPlayingID(playingId);

    /// <summary>
    /// Returns the game sounds logged after the given count, the count a test took before acting.
    /// </summary>
    private static GameSound[] Since(int count) => Host.GameSounds.Skip(count).ToArray();

    private static List<AudioFailure> Reported(Action action)
    {
        List<AudioFailure> seen = new();
        Action<string, AudioFailure> sink = null;
        Game.Do(() =>
        {
            sink = AudioLog.Sink;
            // Records each failure and still forwards it to the previous sink. The lock guards the
            // list because calls made outside Game.Do report from the test's own thread.
            AudioLog.Sink = (key, failure) => { lock (seen) seen.Add(failure); sink(key, failure); };
        });
        try { action(); }
        finally { Game.Do(() => AudioLog.Sink = sink); }
        return seen;
    }

    /// <summary>
    /// Records every call before answering. Answer = false makes body sounds fall back to the game,
    /// and Throw makes each call throw after it has been recorded.
    /// </summary>
    private sealed class Taker : IBodySoundHandler, IWeaponActionHandler, IReservedEventHandler
    {
        internal readonly List<object> Got = new();
        internal bool Answer = true, Throw;

        public bool Play(BodySound kind, Vector3 position) => Take((kind, position)) && Answer;

        public void Play(WeaponAction action) => Take(action);

        public void Play(uint eventId, IntPtr soundPlayer, Vector3 position, bool positioned) => Take((eventId, soundPlayer, position, positioned));

        private bool Take(object what)
        {
            Got.Add(what);
            if (Throw) throw new InvalidOperationException("handler fault");
            return true;
        }
    }

    /// <summary>
    /// An opaque token whose identity tells which emitter the pool handed back.
    /// </summary>
    private sealed class Emitter;

    private sealed class FakeEmitters : IPointSoundBackend<Emitter>
    {
        /// <summary>
        /// Posts logs the emitter of every positioned or global post, in order; Recycled logs
        /// emitters the pool gave back.
        /// </summary>
        internal readonly List<Emitter> Posts = new(), Recycled = new();
        /// <summary>
        /// Recycling this emitter throws, which lets a test check how Clear handles a failure.
        /// </summary>
        internal Emitter Stuck;

        public Emitter Create(N.Vector3 position) => new();

        public uint Post(Emitter player, uint sound, N.Vector3 position) => PostGlobal(player, sound);

        public uint PostGlobal(Emitter player, uint sound) { Posts.Add(player); return 1; }

        public void Recycle(Emitter player)
        {
            if (player == Stuck) throw new InvalidOperationException("stuck");
            Recycled.Add(player);
        }
    }
}
