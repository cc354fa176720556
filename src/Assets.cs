using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;

namespace ForgeAudio;

/// <summary>
/// Loads the library's audio one step per frame.
/// </summary>
/// <remarks>
/// Reading, checking, decoding and mixing run on worker tasks; a step only polls them and
/// creates the clips on the main thread. Work is taken in files before cues, because every
/// mix build reads files that have finished by then. A file's PCM held for mixes is released
/// as soon as the last mix that needs it has been built.
/// </remarks>
internal static class Assets
{
    private const long MaxDecodedBytes = 512L * 1024 * 1024;
    private const long MaxCompressedBytes = 256L * 1024 * 1024;
    private const long MaxFileBytes = 64L * 1024 * 1024;

    private static Loading? _active;

    internal static long CompressedBytes;
    internal static long DecodedBytes;

    private static readonly Queue<Loading> Pending = new();
    private static readonly Dictionary<string, ClipLease> Cache = new(StringComparer.Ordinal);

    private static readonly List<AudioLibrary> Libraries = new();

    private static readonly Dictionary<string, AudioLibrary> ByIdentity = new(StringComparer.OrdinalIgnoreCase);

    // Everything the controller reads about one file, assembled by a worker.
    private sealed class Prepared
    {
        internal byte[] Data = Array.Empty<byte>();
        internal string Hash = "";
        internal OggInfo Info;
        internal AudioFailure? Failure; // unreadable/invalid; recorded as unavailable
    }

    private sealed class Loading
    {
        internal readonly AudioLibrary Library;
        internal readonly string[] Files;
        internal readonly Dictionary<string, ClipLease> Clips = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, AudioFailure> Failed = new(StringComparer.OrdinalIgnoreCase);

        // decoded audio of the files mixed cues use
        internal Dictionary<string, DecodedAudio> Pcm = new(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> DirectFiles;
        internal readonly HashSet<string> MixedFiles;
        // PCM is only held while a mix needs it; files used by several cues are decoded once
        internal readonly Dictionary<string, int> PcmUsers = new(StringComparer.OrdinalIgnoreCase);
        // mix clips as they are made, kept per cue until its handle is made
        internal readonly Dictionary<string, (MixProfile[] Profiles, ClipLease[][] Clips)> Mixed = new(StringComparer.OrdinalIgnoreCase);

        // One profile per step while a mixed cue's audio is assembled.
        internal Queue<CueDefinition>? Todo;
        internal CueDefinition? MixCue; // the cue being mixed, its profiles row by row
        internal MixProfile[] MixProfiles = Array.Empty<MixProfile>();
        internal int MixProfile;
        internal int MixVariant;
        internal int MixVariants;
        internal ClipLease[][] MixClips = Array.Empty<ClipLease[]>();

        internal readonly CancellationTokenSource Cancel = new();
        internal int Index;
        internal string File => Files[Index];

        // A worker's work on the file now being assembled, in the order below.
        internal Task<Prepared>? Preparing;    // reads and checks it, off the main thread
        internal Prepared? Ready;
        internal Task<DecodedAudio>? Decoding;
        internal Task<MixedAudio>? Mixing;     // builds a mixed cue's audio, likewise off it

        internal Loading(AudioLibrary library, string[] files)
        {
            Library = library;
            Files = files;
            DirectFiles = library.Catalog.DirectFiles;
            MixedFiles = library.Catalog.MixedFiles;
        }
    }

    internal static IReadOnlyList<AudioLibrary> Loaded => Libraries;

    internal static AudioLibrary? Find(string identity) =>
        ByIdentity.TryGetValue(identity, out AudioLibrary? library) ? library : null;

    /// Starts loading one set of audio, given either as named absolute files or as a folder.
    /// A set that cannot be loaded is returned marked loaded with its error; no sounds play.
    internal static AudioLibrary Load(string identity, string? folder, IReadOnlyDictionary<string, string>? files, string? cues)
    {
        AudioLibrary library = new(identity ?? "", folder);
        if (files is not null)
        {
            library.Files = new Dictionary<string, string>(files, StringComparer.OrdinalIgnoreCase);
        }
        AudioFailure? failure = null;
        if (!AudioKit.Ready)
        {
            failure = new AudioFailure(AudioError.NotReady,
                "ForgeAudio is not loaded; add [BepInDependency(AudioKit.PluginId)] to your plugin.");
        }
        else if (!AudioKit.OnMainThread)
        {
            failure = new AudioFailure(AudioError.WrongThread,
                "AudioKit.Load must run on the Unity main thread (your plugin's Load).");
        }
        else if (ClipUpload.Failure is AudioFailure uploadFailure)
        {
            failure = uploadFailure;
        }
        else if (!AudioKit.ValidIdentity(identity))
        {
            failure = new AudioFailure(AudioError.InvalidIdentity,
                $"identity '{identity}' must be letters, digits, '.', '_' or '-' (at most 100).");
        }
        else if (ByIdentity.ContainsKey(library.Identity))
        {
            failure = new AudioFailure(AudioError.DuplicateLibrary, $"a library named '{identity}' is already loaded.");
        }
        else if (library.Files is not null)
        {
            // The first relative path found fails the whole library.
            KeyValuePair<string, string> relative = library.Files.FirstOrDefault(row => !Path.IsPathFullyQualified(row.Value));
            if (relative.Key is not null)
            {
                failure = new AudioFailure(AudioError.PathOutsideRoot, $"clip '{relative.Key}' is not an absolute path.");
            }
        }
        else if (string.IsNullOrEmpty(folder) || !Path.IsPathFullyQualified(folder))
        {
            failure = new AudioFailure(AudioError.PathOutsideRoot,
                $"audio folder '{folder}' is not an absolute path; pass the folder to AudioKit.Load.");
        }
        else if (!Directory.Exists(folder))
        {
            failure = new AudioFailure(AudioError.InvalidSource, $"audio folder not found: {folder}");
        }

        if (failure is null)
        {
            try
            {
                if (library.Files is not null)
                {
                    library.Catalog = CueCatalog.Build(library.Files.Keys, cues);
                }
                else
                {
                    string root = Path.GetFullPath(folder!);
                    string[] relativeFiles = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                        .Select(path => Path.GetRelativePath(root, path)).ToArray();
                    string cuesFile = Path.Combine(root, CueCatalog.SettingsFile);
                    library.Catalog = CueCatalog.Build(relativeFiles, File.Exists(cuesFile) ? File.ReadAllText(cuesFile) : null);
                }
                failure = library.Catalog.Error;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failure = new AudioFailure(AudioError.InvalidSource, $"audio folder unreadable: {e}");
            }
        }

        if (failure is AudioFailure error)
        {
            // A failed library is returned loaded but is never registered or queued.
            library.Error = new AudioFailure(error.Code, $"{identity}: {error.Detail} No sounds will play.");
            library.IsLoaded = true;
            AudioLog.Report(library.Error.Value);
            return library;
        }
        // Problems with single cues are reported, but the library still loads.
        foreach (KeyValuePair<string, AudioFailure> row in library.Catalog.Failures)
        {
            AudioLog.Report(row.Value.Code, $"{identity}: {row.Value.Detail}");
        }
        Libraries.Add(library);
        ByIdentity[library.Identity] = library;
        SyncPlays.Register(library);
        Pending.Enqueue(new Loading(library, library.Catalog.Files));
        return library;
    }

    /// Gives the loading library this frame's step, starting the next queued one whenever
    /// none is active; called from the frame loop of the main thread.
    internal static void Tick()
    {
        // Only one library loads at a time. The next queued one starts on the step after the
        // active one completes or aborts.
        _active ??= Pending.Count > 0 ? Pending.Dequeue() : null;
        Loading? loading = _active;
        if (loading is null)
        {
            return;
        }
        // A disposed library stops loading.
        if (loading.Library.IsDisposed)
        {
            Abort(loading);
            return;
        }
        // Every file is settled, whether decoded, shared or failed, before any mix is built,
        // because the mixes read their PCM from `Pcm`.
        if (loading.Index == loading.Files.Length)
        {
            // every file is read: build the mixes, then hand out the cues
            if (BuildNext(loading))
            {
                Complete(loading);
            }
            return;
        }
        string file = loading.File;
        try
        {
            // Both flags: a file used by mixes and by a direct cue is decoded once.
            bool mix = loading.MixedFiles.Contains(file);
            bool direct = loading.DirectFiles.Contains(file);
            if (loading.Ready is null)
            {
                if (loading.Preparing is null)
                {
                    // The step returns until the worker finishes, so each file spans several
                    // frames.
                    loading.Preparing = Task.Run(() => Prepare(loading.Library.PathOf(file), loading.Cancel.Token));
                }
                if (!loading.Preparing.IsCompleted)
                {
                    return; // reading and checking the file, elsewhere (the next frame)
                }
                loading.Ready = loading.Preparing.GetAwaiter().GetResult();
                loading.Preparing = null;
                if (loading.Ready.Failure is AudioFailure readFailure)
                {
                    Fail(loading, readFailure);
                    return;
                }

                // A file only a direct cue uses, already loaded by a library: share its clip.
                if (direct && !mix && Cache.TryGetValue(loading.Ready.Hash, out ClipLease? cached))
                {
                    cached.References++;
                    Accept(loading, cached); // no decode, renewal or budget check
                    return;
                }

                // The budget: the PCM the mixes and the clip will each hold, beside everything
                // loaded earlier.
                OggInfo info = loading.Ready.Info;
                // The mixes' PCM and the file's own clip each count the full decoded size. A
                // direct file whose clip is already cached needs no new clip.
                int needed = (mix ? 1 : 0) + (direct && !Cache.ContainsKey(loading.Ready.Hash) ? 1 : 0);
                if (DecodedBytes + needed * info.DecodedBytes > MaxDecodedBytes
                    || CompressedBytes + loading.Ready.Data.Length > MaxCompressedBytes)
                {
                    Fail(loading, new AudioFailure(AudioError.AssetLimit,
                        $"the audio cache is full ({MaxDecodedBytes / (1024 * 1024)} MiB decoded / "
                        + $"{MaxCompressedBytes / (1024 * 1024)} MiB compressed in total)."));
                    return;
                }
            }
            if (loading.Decoding is null)
            {
                Prepared prepared = loading.Ready;
                CancellationToken token = loading.Cancel.Token;
                // The step that starts decoding ends there, and a later step reads the result.
                loading.Decoding = Task.Run(() => VorbisDecode.Decode(prepared.Data, prepared.Info, token));
                return;
            }
            if (!loading.Decoding.IsCompleted)
            {
                return;
            }
            DecodedAudio audio = loading.Decoding.GetAwaiter().GetResult();
            loading.Decoding = null;
            if (mix)
            {
                loading.Pcm[file] = audio;
                // This PCM counts four bytes per sample until EndMix or FreePcm subtracts it.
                DecodedBytes += audio.Samples.Length * 4L;
            }
            if (!direct)
            {
                Next(loading); // only used by mixes: no clip of its own
                return;
            }

            // A library that read an identical file first: share its clip instead of uploading
            // a second copy.
            if (Cache.TryGetValue(loading.Ready.Hash, out ClipLease? shared))
            {
                shared.References++;
                Accept(loading, shared);
                return;
            }
            AudioClip clip = MakeClip(loading.Library.Identity + "/" + CueCatalog.CueName(file), audio);
            // The lease starts with one reference. Each sharing library adds one, and Release
            // destroys the clip only when the count reaches zero.
            ClipLease lease = new(loading.Ready.Hash, clip, loading.Ready.Data.Length, (long)audio.Frames * audio.Channels * 4L) { References = 1 };
            Cache.Add(lease.Key, lease);
            CompressedBytes += lease.CompressedBytes;
            DecodedBytes += lease.DecodedBytes;
            Accept(loading, lease);
        }
        catch (OperationCanceledException)
        {
            // GetResult rethrows a worker's cancellation unwrapped, so it lands here.
            Abort(loading); // the library went while this file was being read or decoded
        }
        catch (Exception e)
        {
            Fail(loading, new AudioFailure(AudioError.DecodeFailed, e.ToString()));
        }
    }

    /// Creates a Unity clip holding the audio, checked to play at the audio's own size and rate.
    private static AudioClip MakeClip(string name, DecodedAudio audio)
    {
        AudioClip clip = AudioClip.Create(name, audio.Frames, audio.Channels, audio.SampleRate, false)
            ?? throw new InvalidDataException("Unity returned no clip.");
        try
        {
            ClipUpload.SetData(clip, audio);
            if (clip.samples != audio.Frames || clip.channels != audio.Channels)
            {
                throw new InvalidDataException("Unity clip size disagrees with the decoded audio.");
            }
            double seconds = (double)audio.Frames / audio.SampleRate;
            // The length may differ by 1 % plus 1 ms, so a 2 s clip allows 0.021 s.
            if (clip.frequency != audio.SampleRate || Math.Abs(clip.length - seconds) > seconds * 0.01 + 0.001)
            {
                throw new InvalidDataException(
                    $"Unity clip plays at {clip.frequency} Hz for {clip.length.ToString("F3", CultureInfo.InvariantCulture)} s, "
                    + $"but the audio is {audio.SampleRate} Hz for {seconds.ToString("F3", CultureInfo.InvariantCulture)} s, "
                    + "so it would play at the wrong speed.");
            }
        }
        catch
        {
            UnityEngine.Object.Destroy(clip);
            throw;
        }
        return clip;
    }

    /// One step of a catalogue's mixed cues, one profile of one variant at a time:
    /// each is short on its own, so the cues do not have to be built in one frame.
    private static bool BuildNext(Loading loading)
    {
        AudioLibrary library = loading.Library;
        if (loading.Todo is null)
        {
            loading.Todo = new Queue<CueDefinition>(
                library.Catalog.Cues.Values
                    .Where(candidate => !candidate.IsDirect && !candidate.Clips.Any(loading.Failed.ContainsKey))
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase));
            // every file a mixed cue uses, counted, so its PCM is released after the last mix of
            // the last use is built
            foreach (string file in loading.Todo.SelectMany(cue => cue.Clips))
            {
                // Each entry of each cue's Clips counts once, matching EndMix, which takes one off
                // per entry.
                loading.PcmUsers[file] = loading.PcmUsers.GetValueOrDefault(file) + 1;
            }
        }
        CueDefinition? cue = loading.MixCue;
        try
        {
            if (cue is null)
            {
                if (loading.Todo.Count == 0)
                {
                    return true; // every mixed cue of this catalogue is built
                }
                cue = loading.MixCue = loading.Todo.Dequeue();
                loading.MixProfiles = CueMix.Profiles(cue);
                loading.MixVariants = CueMix.Variants(cue);
                loading.MixClips = new ClipLease[loading.MixProfiles.Length][];
                loading.MixProfile = loading.MixVariant = 0;
            }
            // profiles no weight reaches get no mix
            while (loading.MixProfile < loading.MixProfiles.Length && loading.MixProfiles[loading.MixProfile].Silent)
            {
                loading.MixProfile++;
            }
            if (loading.MixProfile == loading.MixProfiles.Length)
            {
                // A cue is published only after every sounding profile has all of its variants.
                loading.Mixed[cue.Name] = (loading.MixProfiles, loading.MixClips);
                EndMix(loading);
                return false;
            }
            // One mix is rendered off the main thread; only its clip is made here.
            if (loading.Mixing is null)
            {
                MixProfile profile = loading.MixProfiles[loading.MixProfile];
                int variant = loading.MixVariant;
                // FreePcm swaps in a new dictionary rather than clearing this one, so a running
                // render keeps the entries it reads.
                Dictionary<string, DecodedAudio> pcm = loading.Pcm; // captured: released before the task
                loading.Mixing = Task.Run(() => CueMix.Render(
                    cue, profile, variant,
                    file => pcm[file]));
                return false;
            }
            if (!loading.Mixing.IsCompleted)
            {
                return false;
            }
            Task<MixedAudio> mixing = loading.Mixing;
            loading.Mixing = null;
            MixedAudio mixed = mixing.GetAwaiter().GetResult();
            // The check counts everything decoded so far, including PCM still held for later
            // mixes.
            if (!CueMix.Fits(DecodedBytes, mixed, MaxDecodedBytes))
            {
                // one cue's mixes may not take all of the others' memory
                Report(library, cue, new AudioFailure(AudioError.AssetLimit,
                    $"the mix would exceed the audio cache ({MaxDecodedBytes / (1024 * 1024)} MiB decoded in total)."));
                DropMixed(loading);
                EndMix(loading);
                return false;
            }
            DecodedAudio audio = new(mixed.Samples, mixed.Channels, mixed.SampleRate);
            string cueName = cue.Name + "#" + loading.MixProfile + "." + loading.MixVariant;
            AudioClip clip = MakeClip(library.Identity + "/" + cueName, audio);
            // Mix leases never enter Cache. The "mix:" prefix keeps their keys apart from the hex
            // hashes, so Release cannot remove a cached file's entry.
            ClipLease lease = new("mix:" + library.Identity + "/" + cueName, clip,
                compressed: 0, decoded: audio.Samples.Length * 4L)
            { References = 1 };
            DecodedBytes += lease.DecodedBytes;
            library.Assets.Add(lease);
            loading.MixClips[loading.MixProfile] ??= new ClipLease[loading.MixVariants];
            loading.MixClips[loading.MixProfile][loading.MixVariant] = lease;
            if (++loading.MixVariant == loading.MixVariants)
            {
                loading.MixVariant = 0;
                loading.MixProfile++;
            }
        }
        catch (Exception e)
        {
            // a file invalid at even one of a cue's profiles fails the cue
            Report(library, cue!, new AudioFailure(AudioError.DecodeFailed,
                $"{library.Identity}: cue '{cue!.Name}' cannot be mixed: {e}"));
            DropMixed(loading);
            EndMix(loading);
        }
        return false;
    }

    /// Releases the clips a part-mixed cue kept: the catalogue refers to a cue only whole.
    private static void DropMixed(Loading loading)
    {
        foreach (ClipLease[]? variants in loading.MixClips)
        {
            if (variants is null)
            {
                continue;
            }
            foreach (ClipLease? lease in variants)
            {
                if (lease is not null)
                {
                    loading.Library.Assets.Remove(lease);
                    // Each kept lease holds its only reference, so this destroys the clip and
                    // gives back its decoded bytes.
                    Release(lease); // not yet registered: only this frees it
                }
            }
        }
    }

    private static void Report(AudioLibrary library, CueDefinition cue, AudioFailure failure)
    {
        if (failure.Code == AudioError.AssetLimit)
        {
            failure = new AudioFailure(failure.Code, $"{library.Identity}: cue '{cue.Name}' cannot be mixed: {failure.Detail}");
        }
        library.Catalog.Failures[cue.Name] = failure;
        AudioLog.Report(failure);
    }

    private static void EndMix(Loading loading)
    {
        foreach (string file in loading.MixCue!.Clips)
        {
            // A file's PCM goes when the last cue counted for it finishes, whether built or
            // dropped.
            if (--loading.PcmUsers[file] == 0 && loading.Pcm.Remove(file, out DecodedAudio audio))
            {
                DecodedBytes -= audio.Samples.Length * 4L;
            }
        }
        loading.MixCue = null;
        loading.MixClips = Array.Empty<ClipLease[]>();
    }

    private static void FreePcm(Loading loading)
    {
        foreach (DecodedAudio audio in loading.Pcm.Values)
        {
            DecodedBytes -= audio.Samples.Length * 4L;
        }
        loading.Pcm = new Dictionary<string, DecodedAudio>(StringComparer.OrdinalIgnoreCase);
    }

    /// <remarks>
    /// Reads, checks and hashes one file; it keeps no state, so a worker runs it off the
    /// Unity main thread.
    /// </remarks>
    private static Prepared Prepare(string path, CancellationToken cancellation)
    {
        Prepared prepared = new();
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // The size is checked before reading, so an oversized file never enters memory.
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                prepared.Failure = new AudioFailure(AudioError.AssetLimit, "file exceeds 64 MiB.");
                return prepared;
            }
            byte[] bytes = File.ReadAllBytes(path);
            Result<OggInfo> info = AssetValidation.Ogg(bytes);
            if (!info.Success)
            {
                prepared.Failure = info.Error;
                return prepared;
            }
            prepared.Data = bytes;
            prepared.Info = info.Value!;
            // The uppercase hex SHA-256 of the bytes is the Cache key, compared ordinally.
            prepared.Hash = Convert.ToHexString(SHA256.HashData(bytes));
        }
        catch (OperationCanceledException)
        {
            throw; // library left while reading the file
        }
        catch (Exception e)
        {
            prepared.Failure = new AudioFailure(AudioError.InvalidSource, $"unreadable: {e}");
        }
        return prepared;
    }

    /// Records the current file's clip and moves on to the next file.
    private static void Accept(Loading loading, ClipLease lease)
    {
        loading.Clips[loading.File] = lease;
        loading.Library.Assets.Add(lease);
        Next(loading);
    }

    private static void Fail(Loading loading, AudioFailure failure)
    {
        loading.Failed[loading.File] = new AudioFailure(failure.Code, $"{loading.File}: {failure.Detail}");
        Next(loading);
    }

    private static void Next(Loading loading)
    {
        loading.Ready = null;
        loading.Preparing = null;
        loading.Decoding = null;
        loading.Index++;
    }

    private static void Complete(Loading loading)
    {
        AudioLibrary library = loading.Library;
        foreach (CueDefinition cue in library.Catalog.Cues.Values.ToArray())
        {
            if (library.Catalog.Failures.ContainsKey(cue.Name))
            {
                continue;
            }

            // One file failing one cue downgrades the cue rather than the library
            string? missing = cue.Clips.FirstOrDefault(loading.Failed.ContainsKey);
            if (missing is not null)
            {
                AudioFailure failure = loading.Failed[missing];
                library.Catalog.Failures[cue.Name] = failure;
                AudioLog.Report(failure.Code, $"{library.Identity}: cue '{cue.Name}' unavailable, {failure.Detail}");
                continue;
            }

            BusDefinition bus = library.Catalog.Buses[cue.Bus];
            if (cue.IsDirect)
            {
                // A direct cue's files have a clip each, in declaration order
                ClipLease[] clips = cue.Layers[0].Clips
                    .Select(file => loading.Clips[file])
                    .ToArray();
                // A direct cue has one profile covering every distance, with only layer 0
                // sounding. Its variants are that layer's clips.
                library.Cues[cue.Name] = new CueHandle(library, cue, bus,
                    new[] { new MixProfile(0, float.PositiveInfinity, 1) },
                    new[] { clips });
            }
            else if (loading.Mixed.TryGetValue(cue.Name, out var mixed))
            {
                library.Cues[cue.Name] = new CueHandle(library, cue, bus, mixed.Profiles, mixed.Clips);
            }
        }
        // A network name appearing twice is reported, and the later cue is not published
        foreach (CueHandle handle in library.Cues.Values)
        {
            ulong key = SyncKey.Of(handle.Definition.Name);
            // The first handle seen for a network key keeps that key.
            if (library.CueKeys.TryGetValue(key, out CueHandle? existing))
            {
                AudioLog.Report(AudioError.InvalidSettings,
                    $"{library.Identity}: cues '{existing.Definition.Name}' and '{handle.Definition.Name}' have the same network name; "
                    + $"'{handle.Definition.Name}' is not played for other players.");
            }
            else
            {
                library.CueKeys[key] = handle;
            }
        }
        FreePcm(loading);
        library.IsLoaded = true;
        _active = null;
        loading.Cancel.Dispose();
    }

    private static void Abort(Loading loading)
    {
        // Cancelling first stops the workers. IsLoaded is set so the library reads as finished.
        loading.Cancel.Cancel();
        FreePcm(loading);
        if (ReferenceEquals(_active, loading))
        {
            _active = null;
        }
        loading.Library.IsLoaded = true;
    }

    internal static void ReleaseLibrary(AudioLibrary library)
    {
        if (ReferenceEquals(_active?.Library, library))
        {
            Abort(_active!);
        }
        foreach (ClipLease lease in library.Assets)
        {
            Release(lease);
        }
        library.Assets.Clear();
        library.Cues.Clear();
        library.CueKeys.Clear();
        Libraries.Remove(library);
        // A library that failed in Load never entered ByIdentity, so only a mapping to this exact
        // library is removed. A loaded library with the same identity stays in place.
        if (ByIdentity.TryGetValue(library.Identity, out AudioLibrary? mapped) && ReferenceEquals(mapped, library))
        {
            ByIdentity.Remove(library.Identity);
        }

        SyncPlays.Forget(library);
    }

    private static void Release(ClipLease lease)
    {
        if (--lease.References != 0)
        {
            return;
        }
        Cache.Remove(lease.Key);
        CompressedBytes -= lease.CompressedBytes;
        DecodedBytes -= lease.DecodedBytes;
        if (lease.Clip != null && !lease.Clip.WasCollected)
        {
            UnityEngine.Object.Destroy(lease.Clip);
        }
    }

    /// <summary>Releases every loaded library and stops all loading.</summary>
    internal static void Clear()
    {
        while (Libraries.Count > 0)
        {
            Libraries[Libraries.Count - 1].Dispose();
        }
        while (Pending.Count > 0)
        {
            Abort(Pending.Dequeue());
        }
        if (_active is not null)
        {
            Abort(_active);
        }
    }
}
