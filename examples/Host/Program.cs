// The example host: plays BepInEx's and the game's part around the plug-in, then plays a library's cues as a mod would.
// Usage: dotnet run --project examples/Host -- <folder> <cue>...
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeAudio;
using StandIn;
using UnityEngine;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Host <folder> <cue>...");
    return 2;
}

// BepInEx: find the plug-in class in its assembly, create it and load it.
Type pluginType = typeof(AudioKit).Assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
BasePlugin plugin = (BasePlugin)Activator.CreateInstance(pluginType, nonPublic: true);
plugin.Load();

// The game: its settings, a level, and the local player whose camera carries the listener.
Host.LoadGameSettings();
Host.EnterLevel();
Host.PlaceLocalPlayer(Vector3.zero);
Host.Step();

// A mod: load the library and play each cue named.
AudioLibrary library = AudioKit.Load("Example.Library", Path.GetFullPath(args[0]));
while (!library.IsLoaded) Host.Run(0.05);
Console.WriteLine(library.Error is { } error ? "library: " + error : "library loaded: " + library.Identity);

List<AudioHandle> handles = new();
foreach (string cue in args.Skip(1))
{
    PlayResult result = library.Play(cue);
    Console.WriteLine($"play {cue}: {result.Status}" + (result.Error.Code != AudioError.None ? " (" + result.Error + ")" : ""));
    if (result.Handle is not { } handle) continue;
    handle.Ended += reason => Console.WriteLine($"{cue} ended: {reason}");
    handles.Add(handle);
}

for (int frame = 0; handles.Any(h => h.State != PlaybackState.Ended) && frame < 600; frame++)
{
    Host.Run(0.05);
    foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
        Console.WriteLine($"  voice {source.name}: clip {source.clip.name}, volume {source.volume:F2}, pan {source.panStereo:F2}, pitch {source.pitch:F2}");
}
Host.Step();

plugin.Unload();
return 0;
