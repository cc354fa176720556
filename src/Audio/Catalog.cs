/*
 * Holds what a library build produces: buses and cues keyed by case-insensitive name, a per-cue
 * failure map and one library-wide error. The clip sets are rebuilt from the cues each time they
 * are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeAudio;

internal sealed class Catalog
{
	internal readonly Dictionary<string, CueDefinition> Cues = new(StringComparer.OrdinalIgnoreCase);
	internal readonly Dictionary<string, BusDefinition> Buses = new(StringComparer.OrdinalIgnoreCase);

	/// Every clip of every cue, once each, in name order.
	internal string[] Files => Cues.Values.SelectMany(cue => cue.Clips).Distinct(StringComparer.OrdinalIgnoreCase)
		.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();

	internal HashSet<string> DirectFiles => new(Cues.Values.Where(cue => cue.IsDirect).SelectMany(cue => cue.Clips),
		StringComparer.OrdinalIgnoreCase);

	internal HashSet<string> MixedFiles => new(Cues.Values.Where(cue => !cue.IsDirect).SelectMany(cue => cue.Clips),
		StringComparer.OrdinalIgnoreCase);

	internal readonly Dictionary<string, AudioFailure> Failures = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Set when the whole settings text or a bus fails; whatever was added before that failure
	/// stays in the dictionaries.
	/// </summary>
	internal AudioFailure? Error;
}
