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
                    string[] sub = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                        .Select(path => Path.GetRelativePath(root, path)).ToArray();
                    string cuesFile = Path.Combine(root, "cues.forge");
                    library.Catalog = CueCatalog.Build(sub, File.Exists(cuesFile) ? File.ReadAllText(cuesFile) : null);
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
            library.Error = new AudioFailure(error.Code, $"{identity}: {error.Detail} No sounds will play.");
            library.IsLoaded = true;
            AudioLog.Report(library.Error.Value);
            return library;
        }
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
        _active ??= Pending.Count > 0 ? Pending.Dequeue() : null;
        Loading? r = _active;
        if (r is null)
        {
            return;
        }
        // A disposed library stops loading.
        if (r.Library.IsDisposed)
        {
            Abort(r);
            return;
        }
        if (r.Index == r.Files.Length)
        {
            // every file is read: build the mixes, then hand out the cues
            if (BuildNext(r))
            {
                Complete(r);
            }
            return;
        }
        string file = r.File;
        try
        {
            // Both flags: a file used by mixes and by a direct cue is decoded once.
            bool mix = r.MixedFiles.Contains(file);
            bool direct = r.DirectFiles.Contains(file);
            if (r.Ready is null)
            {
                if (r.Preparing is null)
                {
                    r.Preparing = Task.Run(() => Prepare(r.Library.PathOf(file), r.Cancel.Token));
                }
                if (!r.Preparing.IsCompleted)
                {
                    return; // reading and checking the file, elsewhere (the next frame)
                }
                r.Ready = r.Preparing.GetAwaiter().GetResult();
                r.Preparing = null;
                if (r.Ready.Failure is AudioFailure readFailure)
                {
                    Fail(r, readFailure);
                    return;
                }

                // A file only a direct cue uses, already loaded by a library: share its clip.
                if (direct && !mix && Cache.TryGetValue(r.Ready.Hash, out ClipLease? cached))
                {
                    cached.References++;
                    Accept(r, cached); // no decode, renewal or budget check
                    return;
                }

                // The budget: the PCM the mixes and the clip will each hold, beside everything
                // loaded earlier.
                OggInfo info = r.Ready.Info;
                int needed = (mix ? 1 : 0) + (direct && !Cache.ContainsKey(r.Ready.Hash) ? 1 : 0);
                if (DecodedBytes + needed * info.DecodedBytes > MaxDecodedBytes
                    || CompressedBytes + r.Ready.Data.Length > MaxCompressedBytes)
                {
                    Fail(r, new AudioFailure(AudioError.AssetLimit,
                        $"the audio cache is full ({MaxDecodedBytes / (1024 * 1024)} MiB decoded / "
                        + $"{MaxCompressedBytes / (1024 * 1024)} MiB compressed in total)."));
                    return;
                }
            }
            if (r.Decoding is null)
            {
                Prepared prepared = r.Ready;
                CancellationToken token = r.Cancel.Token;
                r.Decoding = Task.Run(() => VorbisDecode.Decode(prepared.Data, prepared.Info, token));
                return;
            }
            if (!r.Decoding.IsCompleted)
            {
                return;
            }
            DecodedAudio audio = r.Decoding.GetAwaiter().GetResult();
            r.Decoding = null;
            if (mix)
            {
                r.Pcm[file] = audio;
                DecodedBytes += audio.Samples.Length * 4L;
            }
            if (!direct)
            {
                Next(r); // only used by mixes: no clip of its own
                return;
            }

            // A library that read an identical file first: share its clip instead of uploading
            // a second copy.
            if (Cache.TryGetValue(r.Ready.Hash, out ClipLease? shared))
            {
                shared.References++;
                Accept(r, shared);
                return;
            }
            AudioClip clip = MakeClip(r.Library.Identity + "/" + CueCatalog.CueName(file), audio);
            ClipLease lease = new(r.Ready.Hash, clip, r.Ready.Data.Length, (long)audio.Frames * audio.Channels * 4L) { References = 1 };
            Cache.Add(lease.Key, lease);
            CompressedBytes += lease.CompressedBytes;
            DecodedBytes += lease.DecodedBytes;
            Accept(r, lease);
        }
        catch (OperationCanceledException)
        {
            Abort(r); // the library went while this file was being read or decoded
        }
        catch (Exception e)
        {
            Fail(r, new AudioFailure(AudioError.DecodeFailed, e.ToString()));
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
    private static bool BuildNext(Loading r)
    {
        AudioLibrary library = r.Library;
        if (r.Todo is null)
        {
            r.Todo = new Queue<CueDefinition>(
                library.Catalog.Cues.Values
                    .Where(candidate => !candidate.IsDirect && !candidate.Clips.Any(r.Failed.ContainsKey))
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase));
            // every file a mixed cue uses, counted, so its PCM is released after the last mix of
            // the last use is built
            foreach (string file in r.Todo.SelectMany(cue => cue.Clips))
            {
                r.PcmUsers[file] = r.PcmUsers.GetValueOrDefault(file) + 1;
            }
        }
        CueDefinition? cue = r.MixCue;
        try
        {
            if (cue is null)
            {
                if (r.Todo.Count == 0)
                {
                    return true; // every mixed cue of this catalogue is built
                }
                cue = r.MixCue = r.Todo.Dequeue();
                r.MixProfiles = CueMix.Profiles(cue);
                r.MixVariants = CueMix.Variants(cue);
                r.MixClips = new ClipLease[r.MixProfiles.Length][];
                r.MixProfile = r.MixVariant = 0;
            }
            // profiles no weight reaches get no mix
            while (r.MixProfile < r.MixProfiles.Length && r.MixProfiles[r.MixProfile].Silent)
            {
                r.MixProfile++;
            }
            if (r.MixProfile == r.MixProfiles.Length)
            {
                r.Mixed[cue.Name] = (r.MixProfiles, r.MixClips);
                EndMix(r);
                return false;
            }
            // One mix is rendered off the main thread; only its clip is made here.
            if (r.Mixing is null)
            {
                MixProfile profile = r.MixProfiles[r.MixProfile];
                int variant = r.MixVariant;
                Dictionary<string, DecodedAudio> pcm = r.Pcm; // captured: released before the task
                r.Mixing = Task.Run(() => CueMix.Render(
                    cue, profile, variant,
                    file => pcm[file]));
                return false;
            }
            if (!r.Mixing.IsCompleted)
            {
                return false;
            }
            Task<MixedAudio> mixing = r.Mixing;
            r.Mixing = null;
            MixedAudio mixed = mixing.GetAwaiter().GetResult();
            if (!CueMix.Fits(DecodedBytes, mixed, MaxDecodedBytes))
            {
                // one cue's mixes may not take all of the others' memory
                Report(library, cue, new AudioFailure(AudioError.AssetLimit,
                    $"the mix would exceed the audio cache ({MaxDecodedBytes / (1024 * 1024)} MiB decoded in total)."));
                DropMixed(r);
                EndMix(r);
                return false;
            }
            DecodedAudio audio = new(mixed.Samples, mixed.Channels, mixed.SampleRate);
            string cueName = cue.Name + "#" + r.MixProfile + "." + r.MixVariant;
            AudioClip clip = MakeClip(library.Identity + "/" + cueName, audio);
            ClipLease lease = new("mix:" + library.Identity + "/" + cueName, clip,
                compressed: 0, decoded: audio.Samples.Length * 4L)
            { References = 1 };
            DecodedBytes += lease.DecodedBytes;
            library.Assets.Add(lease);
            r.MixClips[r.MixProfile] ??= new ClipLease[r.MixVariants];
            r.MixClips[r.MixProfile][r.MixVariant] = lease;
            if (++r.MixVariant == r.MixVariants)
            {
                r.MixVariant = 0;
                r.MixProfile++;
            }
        }
        catch (Exception e)
        {
            // a file invalid at even one of a cue's profiles fails the cue
            Report(library, cue!, new AudioFailure(AudioError.DecodeFailed,
                $"{library.Identity}: cue '{cue!.Name}' cannot be mixed: {e}"));
            DropMixed(r);
            EndMix(r);
        }
        return false;
    }

    /// Releases the clips a part-mixed cue kept: the catalogue refers to a cue only whole.
    private static void DropMixed(Loading r)
    {
        foreach (ClipLease[]? variants in r.MixClips)
        {
            if (variants is null)
            {
                continue;
            }
            foreach (ClipLease? lease in variants)
            {
                if (lease is not null)
                {
                    r.Library.Assets.Remove(lease);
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

    private static void EndMix(Loading r)
    {
        foreach (string file in r.MixCue!.Clips)
        {
            if (--r.PcmUsers[file] == 0 && r.Pcm.Remove(file, out DecodedAudio audio))
            {
                DecodedBytes -= audio.Samples.Length * 4L;
            }
        }
        r.MixCue = null;
        r.MixClips = Array.Empty<ClipLease[]>();
    }

    private static void FreePcm(Loading r)
    {
        foreach (DecodedAudio audio in r.Pcm.Values)
        {
            DecodedBytes -= audio.Samples.Length * 4L;
        }
        r.Pcm = new Dictionary<string, DecodedAudio>(StringComparer.OrdinalIgnoreCase);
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
    private static void Accept(Loading r, ClipLease lease)
    {
        r.Clips[r.File] = lease;
        r.Library.Assets.Add(lease);
        Next(r);
    }

    private static void Fail(Loading r, AudioFailure failure)
    {
        r.Failed[r.File] = new AudioFailure(failure.Code, $"{r.File}: {failure.Detail}");
        Next(r);
    }

    private static void Next(Loading r)
    {
        r.Ready = null;
        r.Preparing = null;
        r.Decoding = null;
        r.Index++;
    }

    private static void Complete(Loading r)
    {
        AudioLibrary library = r.Library;
        foreach (CueDefinition cue in library.Catalog.Cues.Values.ToArray())
        {
            if (library.Catalog.Failures.ContainsKey(cue.Name))
            {
                continue;
            }

            // One file failing one cue downgrades the cue rather than the library
            string? missing = cue.Clips.FirstOrDefault(r.Failed.ContainsKey);
            if (missing is not null)
            {
                AudioFailure failure = r.Failed[missing];
                library.Catalog.Failures[cue.Name] = failure;
                AudioLog.Report(failure.Code, $"{library.Identity}: cue '{cue.Name}' unavailable, {failure.Detail}");
                continue;
            }

            BusDefinition bus = library.Catalog.Buses[cue.Bus];
            if (cue.IsDirect)
            {
                // A direct cue's files have a clip each, in declaration order
                ClipLease[] clips = cue.Layers[0].Clips
                    .Select(file => r.Clips[file])
                    .ToArray();
                library.Cues[cue.Name] = new CueHandle(library, cue, bus,
                    new[] { new MixProfile(0, float.PositiveInfinity, 1) },
                    new[] { clips });
            }
            else if (r.Mixed.TryGetValue(cue.Name, out var mixed))
            {
                library.Cues[cue.Name] = new CueHandle(library, cue, bus, mixed.Profiles, mixed.Clips);
            }
        }
        // A network name appearing twice is reported, and the later cue is not published
        foreach (CueHandle handle in library.Cues.Values)
        {
            ulong key = SyncKey.Of(handle.Definition.Name);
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
        FreePcm(r);
        library.IsLoaded = true;
        _active = null;
        r.Cancel.Dispose();
    }

    private static void Abort(Loading r)
    {
        r.Cancel.Cancel();
        FreePcm(r);
        if (ReferenceEquals(_active, r))
        {
            _active = null;
        }
        r.Library.IsLoaded = true;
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
