/*
 * Turns an audio folder's file list and its cues.forge JSON text into a Catalog. Build first
 * indexes the .ogg files by posix name, then rejects missing or oversized text, then parses every
 * bus before any cue, because each cue must name a bus that already exists. A top-level or bus
 * error sets the catalog's single Error and stops. A cue error is caught for that cue alone and
 * recorded in Failures, so the other cues still load. The helper methods check each value against
 * CueSchema limits and throw FormatException, and Build adds the cue name or file name to the
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ForgeAudio;

internal static class CueCatalog
{
	internal const string SettingsFile = "cues.forge";
	/// <summary>
	/// Compared with the UTF-8 byte count of the text, not its character count; 1,048,576 is 1024 ×
	/// 1024.
	/// </summary>
	internal const int MaxSettingsBytes = 1_048_576;

	/// <summary>
	/// Audio formats that cannot be played; files in these formats never become clips and only
	/// produce UnsupportedCodec failures at the end of Build.
	/// </summary>
	private static readonly string[] OtherAudio = [ ".wav", ".mp3", ".flac", ".m4a", ".aac", ".opus", ".wma", ".aif", ".aiff" ];
	/// <summary>
	/// Allowed property names for each kind of object, passed to CheckFields so that any other key
	/// is rejected.
	/// </summary>
	private static readonly string[] CueFields = CueSchema.Names(CueSchema.Cue.All);
	private static readonly string[] LayerFields = CueSchema.Names(CueSchema.Layer.All);
	private static readonly string[] SpaceFields = CueSchema.Names(CueSchema.Space.All);
	private static readonly string[] BusFields = CueSchema.Names(CueSchema.Bus.All);

	/// A file's cue name: its path with forward slashes, without the extension.
	internal static string CueName(string relativeFile)
	{
		var posix = ForgeCore.PosixPath.ToPosix(relativeFile);

		// Drops as many characters as the extension has, dot included: "music/theme.ogg" loses
		// ".ogg" and becomes "music/theme". A name without an extension comes back whole.
		return posix[..^Path.GetExtension(posix).Length];
	}

	internal static bool IsOgg(string file) => string.Equals(Path.GetExtension(file), ".ogg", StringComparison.OrdinalIgnoreCase);

	/// The library's buses and cues from its files (relative names) and its cues.forge text (null when there is none).
	/// A bad text or bus fails the library (Error); a bad cue fails that cue alone (Failures).
	internal static Catalog Build(IEnumerable<string> files, string? cues)
	{
		var catalog = new Catalog();

		// The clip pool: each .ogg file's posix name, mapped to the name the loader reads it by.
		var oggs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Files that are not .ogg but are in a known audio format, kept only for the codec
		// failures reported after parsing.
		var others = new List<string>();

		foreach (var file in files)
		{
			// The key is the posix name that clips are looked up by and the value is the name as
			// given. TryAdd keeps the first file when two names collide ignoring case.
			if (IsOgg(file)) oggs.TryAdd(ForgeCore.PosixPath.ToPosix(file), file);
			else if (OtherAudio.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) others.Add(file);
		}

		if (cues is null)
		{
			catalog.Error = new AudioFailure(AudioError.InvalidSettings, $"there is no {SettingsFile}; it must define the buses and cues.");

			return catalog;
		}

		// Checked before parsing, so oversized text is never handed to the JSON parser.
		if (Encoding.UTF8.GetByteCount(cues) > MaxSettingsBytes)
		{
			catalog.Error = new AudioFailure(AudioError.InvalidSettings, $"{SettingsFile} is larger than {MaxSettingsBytes} bytes.");

			return catalog;
		}

		try
		{
			// Parse throws JsonException on malformed text, caught below; the using statement
			// returns the document's pooled memory.
			using var document = JsonDocument.Parse(cues);
			var root = document.RootElement;

			// Both sections are optional here, but with no "buses" every cue later fails its bus
			// lookup.
			CheckFields(root, ["buses", "cues"], "top-level");

			if (root.TryGetProperty("buses", out var buses))
			{
				if (buses.ValueKind != JsonValueKind.Object) throw new FormatException("\"buses\" must be an object of bus name to bus.");

				foreach (var bus in buses.EnumerateObject())
				{
					// ParseBus runs before the add, so an invalid bus fails before any duplicate
					// check. The dictionary ignores case, so "Music" and "music" count as the same
					// bus.
					if (!catalog.Buses.TryAdd(bus.Name, ParseBus(bus.Name, bus.Value)))
						throw new FormatException($"bus '{bus.Name}' is defined twice.");
				}
			}

			if (root.TryGetProperty("cues", out var list))
			{
				if (list.ValueKind != JsonValueKind.Object) throw new FormatException("\"cues\" must be an object of cue name to cue.");

				foreach (var cue in list.EnumerateObject())
				{
					try
					{
						// On a repeated name, the first good definition is removed and the name
						// ends up in Failures, so neither copy loads. A name that has already
						// failed stays failed. Names are compared ignoring case.
						if (catalog.Cues.Remove(cue.Name) || catalog.Failures.ContainsKey(cue.Name))
							throw new FormatException("it is defined twice.");

						catalog.Cues.Add(cue.Name, ParseCue(cue.Name, cue.Value, oggs, catalog.Buses));
					}
					catch (Exception error) when (error is FormatException or InvalidOperationException)
					{
						// InvalidOperationException comes from JsonElement getters used on the
						// wrong kind of value, such as a string inside a pitch array.
						catalog.Failures[cue.Name] = new AudioFailure(AudioError.InvalidSettings, $"cue '{cue.Name}': {error.Message}");
					}
				}
			}
		}
		catch (JsonException error)
		{
			catalog.Error = new AudioFailure(AudioError.InvalidSettings, $"{SettingsFile} is not valid JSON: {error.Message}");

			return catalog;
		}
		catch (Exception error) when (error is FormatException or InvalidOperationException)
		{
			// Top-level and bus errors end up here; ParseBus has already put the bus name in the
			// message.
			catalog.Error = new AudioFailure(AudioError.InvalidSettings, $"{SettingsFile}: {error.Message}");

			return catalog;
		}

		// A sound in another format is the reason its cue is missing.
		foreach (var file in others)
		{
			// When the cue failed to parse, this codec message replaces its settings failure. Of
			// two unplayable files with the same cue name, the later one is reported.
			var name = CueName(file);

			if (!catalog.Cues.ContainsKey(name))
				catalog.Failures[name] = new AudioFailure(AudioError.UnsupportedCodec,
					$"'{ForgeCore.PosixPath.ToPosix(file)}' is {Path.GetExtension(file)}, which cannot be played; convert it to .ogg (Ogg Vorbis).");
		}

		return catalog;
	}

	/// <summary>
	/// Key names are compared ordinally, so case matters here, unlike cue and bus names. JSON
	/// allows a key to repeat and TryGetProperty would see only one copy, so the seen set turns a
	/// repeated key into an error.
	/// </summary>
	private static void CheckFields(JsonElement value, string[] known, string what)
	{
		if (value.ValueKind != JsonValueKind.Object) throw new FormatException($"{what} must be an object.");

		var seen = new HashSet<string>(StringComparer.Ordinal);

		foreach (var property in value.EnumerateObject())
		{
			if (Array.IndexOf(known, property.Name) < 0)
				throw new FormatException($"unknown {what} setting '{property.Name}' (known: {string.Join(", ", known)}).");

			if (!seen.Add(property.Name))
				throw new FormatException($"{what} setting '{property.Name}' appears twice.");
		}
	}

	/// <summary>
	/// Any FormatException from inside is thrown again with "bus 'name': " in front. Gain defaults
	/// to 1 and seats default to 0.
	/// </summary>
	private static BusDefinition ParseBus(string name, JsonElement value)
	{
		try
		{
			CheckFields(value, BusFields, "bus");

			var bus = new BusDefinition
			{
				Name = name,

				Category = CategoryOf(value, CueSchema.Bus.Category.Name, "category"),
				Gain = GainOf(value, CueSchema.Bus.Gain, CueSchema.Bus.GainDb, 1),
				Seats = Integer(value, CueSchema.Bus.Seats, 0),
			};

			if (value.TryGetProperty(CueSchema.Bus.Duck.Name, out var duck))
			{
				CheckFields(duck, new[] { "categories", "db" }, "duck");

				var categoriesField = CueSchema.Bus.DuckCategories;

				// Categories must be a JSON array whose length is within the schema's bounds.
				if (!duck.TryGetProperty("categories", out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() < categoriesField.MinI || list.GetArrayLength() > categoriesField.MaxI)
					throw new FormatException("duck.categories must list " + categoriesField.MinI + " to " + categoriesField.MaxI + " categories (" + AudioCategories.Known + ").");

				// Repeated categories collapse here, after the length check, so ["music","music"]
				// counts as two entries for the bound. DuckMask then gets one bit per distinct
				// category.
				bus.Duck = list.EnumerateArray().Select(entry => CategoryOf(entry, "duck.categories")).Distinct().ToArray();

				foreach (var category in bus.Duck) bus.DuckMask |= AudioCategories.Bit(category);

				// Keeps BusDefinition's own DuckDb when "db" is absent.
				bus.DuckDb = Number(duck, CueSchema.Bus.DuckDb, bus.DuckDb);
			}

			return bus;
		}
		catch (FormatException error)
		{
			throw new FormatException($"bus '{name}': {error.Message}");
		}
	}

	private static CueDefinition ParseCue(string name, JsonElement value, Dictionary<string, string> oggs, Dictionary<string, BusDefinition> buses)
	{
		CheckFields(value, CueFields, "cue");

		var cue = new CueDefinition { Name = name };

		// A cue names its clips, or a single file <name>.ogg is the cue.
		if (value.TryGetProperty("layers", out var layers))
		{
			var layerField = CueSchema.Cue.Layers;

			if (layers.ValueKind != JsonValueKind.Array || layers.GetArrayLength() < layerField.MinI || layers.GetArrayLength() > layerField.MaxI)
				throw new FormatException("layers must list " + layerField.MinI + " to " + layerField.MaxI + " layers.");

			cue.Layers = layers.EnumerateArray().Select(layer => ParseLayer(layer, oggs)).ToArray();
		}
		else
		{
			// With no "layers", the cue uses the .ogg file whose name without its extension
			// matches the cue name, ignoring case. When nothing matches, FirstOrDefault yields a
			// pair with a null Value, which triggers the throw.
			var single = oggs.FirstOrDefault(file => string.Equals(CueName(file.Key), name, StringComparison.OrdinalIgnoreCase)).Value
				?? throw new FormatException("there is no file " + name + ".ogg and no layers list.");

			// The one layer holds only that clip; all its other settings keep LayerDefinition
			// defaults.
			cue.Layers = [ new LayerDefinition { Clips = [ single ] } ];
		}

		(cue.GainMin, cue.Gain) = GainRange(value);

		if (value.TryGetProperty("pitch", out var pitch)) (cue.PitchMin, cue.PitchMax) = PitchRange(pitch);

		// Each absent key keeps the CueDefinition default already in the field.
		cue.Loop = Flag(value, CueSchema.Cue.Loop.Key, cue.Loop);
		cue.Priority = Integer(value, CueSchema.Cue.Priority, cue.Priority);
		cue.MaxVoices = Integer(value, CueSchema.Cue.MaxVoices, cue.MaxVoices);
		// Must follow the MaxVoices line: maxVoices both caps and defaults this value, so with
		// maxVoices 4 an absent maxPerEmitter becomes 4 and 5 is rejected.
		cue.MaxPerEmitter = Integer(value, CueSchema.Cue.MaxPerEmitter, cue.MaxVoices, cue.MaxVoices);
		cue.MinInterval = Number(value, CueSchema.Cue.MinInterval, cue.MinInterval);
		cue.Environment = Flag(value, CueSchema.Cue.Environment.Key, cue.Environment);
		cue.MaxSeconds = Number(value, CueSchema.Cue.MaxSeconds, 0);

		if (!value.TryGetProperty(CueSchema.Cue.BusName.Key, out var busName))
			throw new FormatException("a cue needs a bus (the bus names its category: " + AudioCategories.Known + ").");

		// A bus given as anything but a string becomes an empty label, so the lookup fails unless
		// a bus has an empty name. Surrounding whitespace is trimmed and the lookup ignores case.
		var busLabel = busName.ValueKind == JsonValueKind.String ? busName.GetString()!.Trim() : "";

		if (!buses.ContainsKey(busLabel)) throw new FormatException("bus '" + busLabel + "' is not defined in \"buses\".");

		// Stores the name as it is written under "buses", so "MUSIC" in a cue becomes "music" if
		// that is how the bus was declared.
		cue.Bus = buses[busLabel].Name;

		if (value.TryGetProperty("place", out var place))
		{
			// A single string sets the placement for both self and other; the object form sets
			// either one and leaves the other at its default.
			if (place.ValueKind == JsonValueKind.String)
			{
				cue.SelfPlace = cue.OtherPlace = PlaceOf(place);
			}
			else
			{
				CheckFields(place, new[] { "self", "other" }, "place");

				if (place.TryGetProperty("self", out var mine)) cue.SelfPlace = PlaceOf(mine);
				if (place.TryGetProperty("other", out var theirs)) cue.OtherPlace = PlaceOf(theirs);
			}
		}

		if (value.TryGetProperty("space", out var space)) cue.Space = ParseSpace(space);

		if (cue.Loop)
		{
			// A loop must have exactly one layer, and that layer's offset, range, fades, pitch,
			// distance and lowpass must all be unset or neutral. Cue-level settings such as pitch
			// and space are not checked here.
			if (cue.Layers.Length != 1 || cue.Layers[0].OffsetMs != 0 || cue.Layers[0].RangeStart != 0 || cue.Layers[0].RangeEnd >= 0 || cue.Layers[0].FadeInMs != 0 || cue.Layers[0].FadeOutMs != 0 || cue.Layers[0].PitchMin != 1 || cue.Layers[0].PitchMax != 1 || cue.Layers[0].DistanceMin != 0 || !float.IsPositiveInfinity(cue.Layers[0].DistanceMax) || cue.Layers[0].LowpassHz != 0)
				throw new FormatException("a loop has exactly one layer with only clips and gain; its sample-exact loop point cannot be shaped.");

			if (cue.MaxSeconds != 0) throw new FormatException("a loop has no maxSeconds.");
		}

		return cue;
	}

	private static LayerDefinition ParseLayer(JsonElement value, Dictionary<string, string> oggs)
	{
		CheckFields(value, LayerFields, "layer");

		var layer = new LayerDefinition();
		var clipsField = CueSchema.Layer.Clips;

		// The clips array is required and its length must be within the schema's bounds.
		if (!value.TryGetProperty(clipsField.Key, out var clips) || clips.ValueKind != JsonValueKind.Array || clips.GetArrayLength() < clipsField.MinI || clips.GetArrayLength() > clipsField.MaxI)
			throw new FormatException("a layer's clips must list " + clipsField.MinI + " to " + clipsField.MaxI + " .ogg files.");

		var resolved = new List<string>();

		foreach (var clip in clips.EnumerateArray())
		{
			var given = (clip.ValueKind == JsonValueKind.String ? clip.GetString() : null)

				?? throw new FormatException("clips entries must be file names.");

			// The posix form is used for the safety checks, the lookup and the messages.
			var file = ForgeCore.PosixPath.ToPosix(given);

			// Rejects paths that are not .ogg, rooted paths and any ".." segment, so "../x.ogg"
			// fails before the lookup.
			if (!IsOgg(file) || Path.IsPathRooted(file) || file.Split('/').Contains(".."))

				throw new FormatException($"clip '{file}' must be a .ogg file inside the audio folder.");

			// Only files passed to Build resolve; the name must equal a posix key, ignoring case.
			if (!oggs.TryGetValue(file, out var path))
				throw new FormatException($"clip file '{file}' was not found.");

			// Duplicates are found by comparing resolved file names ignoring case, so two
			// spellings of the same file are caught.
			if (resolved.Contains(path, StringComparer.OrdinalIgnoreCase))
				throw new FormatException($"clip '{file}' is listed twice.");

			resolved.Add(path);
		}

		layer.Clips = [ .. resolved ];
		layer.OffsetMs = Number(value, CueSchema.Layer.OffsetMs, 0);
		layer.Gain = GainOf(value, CueSchema.Layer.Gain, CueSchema.Layer.GainDb, 1);

		if (value.TryGetProperty(CueSchema.Layer.Range.Key, out var range))
		{
			var rangeField = CueSchema.Layer.Range;

			if (range.ValueKind != JsonValueKind.Array || range.GetArrayLength() != 2
				|| range[0].ValueKind != JsonValueKind.Number || range[1].ValueKind != JsonValueKind.Number)
				throw new FormatException("range must be [startSeconds, endSeconds].");

			layer.RangeStart = Range(range[0].GetSingle(), rangeField.MinF, rangeField.MaxF, "range start");
			// The end must be at least 0.001 s after the start: a start of 1.5 needs an end of at
			// least 1.501.
			layer.RangeEnd = Range(range[1].GetSingle(), layer.RangeStart + 0.001F, rangeField.MaxF, "range end");
		}

		layer.FadeInMs = Number(value, CueSchema.Layer.FadeInMs, 0);
		layer.FadeOutMs = Number(value, CueSchema.Layer.FadeOutMs, 0);

		if (value.TryGetProperty(CueSchema.Layer.Pitch.Key, out var layerPitch))
			(layer.PitchMin, layer.PitchMax) = PitchRange(layerPitch);

		if (value.TryGetProperty(CueSchema.Layer.Distance.Key, out var distance))
		{
			CheckFields(distance, ["min", "max"], "distance");

			layer.DistanceMin = Number(distance, CueSchema.Layer.DistanceMin, 0);
			// The key "max" is used directly and needs at least min + 0.01, so min 5 needs max ≥
			// 5.01. When it is absent the distance has no upper limit.
			layer.DistanceMax = Number(distance, "max", layer.DistanceMin + 0.01F, CueSchema.Layer.DistanceMax.MaxF, float.PositiveInfinity);
		}

		layer.LowpassHz = Number(value, CueSchema.Layer.LowpassHz, 0);

		return layer;
	}

	private static SpaceDefinition ParseSpace(JsonElement value)
	{
		CheckFields(value, SpaceFields, "space");

		// Defaults are near 2, far 30, blend 1, spread 0, doppler 0 and cull on.
		var space = new SpaceDefinition
		{
			Near = Number(value, CueSchema.Space.Near, 2),
			Far = Number(value, CueSchema.Space.Far, 30),
			Blend = Number(value, CueSchema.Space.Blend, 1),
			Spread = Number(value, CueSchema.Space.Spread, 0),
			Doppler = Number(value, CueSchema.Space.Doppler, 0),
			Cull = Flag(value, CueSchema.Space.Cull.Key, true),
		};

		// Checked after the defaults are applied, so setting only far to 1 fails against the
		// default near of 2.
		if (space.Far <= space.Near) throw new FormatException("far must be greater than near.");

		if (value.TryGetProperty(CueSchema.Space.Curve.Key, out var curve))
		{
			if (curve.ValueKind == JsonValueKind.String)
			{
				// The names are matched case-sensitively.
				space.Curve.Shape = curve.GetString() switch
				{
					"linear" => DistanceCurve.Kind.Linear,
					"log" => DistanceCurve.Kind.Log,

					_ => throw new FormatException("curve must be \"linear\", \"log\" or a list of [metres, gain] points."),
				};
			}
			else if (curve.ValueKind == JsonValueKind.Array && curve.GetArrayLength() is >= 2 and <= 32)
			{
				var distances = new List<float>();
				var gains = new List<float>();

				foreach (var point in curve.EnumerateArray())
				{
					if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2
						|| point[0].ValueKind != JsonValueKind.Number || point[1].ValueKind != JsonValueKind.Number)
						throw new FormatException("curve points must be [metres, gain] pairs.");

					var metres = Range(point[0].GetSingle(), 0, CueSchema.CurveMetresMax, "curve metres");

					// Metres must rise strictly: [[0,1],[0,0.5]] fails on its second point.
					if (distances.Count > 0 && metres <= distances[^1])
						throw new FormatException("curve metres must increase.");

					distances.Add(metres);
					gains.Add(Range(point[1].GetSingle(), 0, CueSchema.CurveGainMax, "curve gain"));
				}

				// Replaces the whole curve, so any shape set earlier is discarded.
				space.Curve = new DistanceCurve { Shape = DistanceCurve.Kind.Points, Distances = [ .. distances ], Gains = [ .. gains ] };
			}
			else
			{
				throw new FormatException("curve must be \"linear\", \"log\" or 2 to 32 [metres, gain] points.");
			}
		}

		return space;
	}

	/// <summary>
	/// The cue's pitch limits are also used for layer pitch. A single number gives equal bounds,
	/// and the upper bound of a pair must be at least its lower bound. The array elements are not
	/// kind-checked, so a non-number makes GetSingle throw InvalidOperationException.
	/// </summary>
	private static (float Minimum, float Maximum) PitchRange(JsonElement pitch)
	{
		var field = CueSchema.Cue.Pitch;

		if (pitch.ValueKind == JsonValueKind.Number)
		{
			var value = Range(pitch.GetSingle(), field.MinF, field.MaxF, "pitch");

			return (value, value);
		}

		if (pitch.ValueKind == JsonValueKind.Array && pitch.GetArrayLength() == 2)
		{
			var minimum = Range(pitch[0].GetSingle(), field.MinF, field.MaxF, "pitch");

			return (minimum, Range(pitch[1].GetSingle(), minimum, field.MaxF, "pitch"));
		}

		throw new FormatException("pitch must be a number or [min, max].");
	}

	private static AudioCategory CategoryOf(JsonElement owner, string key, string what)
	{
		if (!owner.TryGetProperty(key, out var value)) throw new FormatException("needs a " + what + " (" + AudioCategories.Known + ").");

		return CategoryOf(value, what);
	}

	private static AudioCategory CategoryOf(JsonElement value, string what)
	{
		// Fails for a non-string value and for any name that AudioCategories.TryParse does not
		// accept.
		if (value.ValueKind != JsonValueKind.String || !AudioCategories.TryParse(value.GetString(), out var category))
			throw new FormatException(what + " must be one of " + AudioCategories.Known + ".");

		return category;
	}

	/// <summary>
	/// The match is case-sensitive, so "2D" is rejected.
	/// </summary>
	private static Place PlaceOf(JsonElement e) => e.ValueKind == JsonValueKind.String
		? e.GetString() switch
		{
			"auto" => Place.Auto,
			"2d" => Place.TwoD,
			"world" => Place.World,
			"follow" => Place.Follow,

			_ => throw new FormatException("place must be \"2d\", \"world\", \"follow\" or \"auto\"."),
		}
		: throw new FormatException("place must be \"2d\", \"world\", \"follow\" or \"auto\".");

	/// "gain" is linear; "gainDb" is decibels.
	private static float GainOf(JsonElement e, Field linear, Field decibels, float fallback)
	{
		// Setting both keys is an error. Decibels are converted as 10^(dB/20): −6 dB gives about
		// 0.501 and 0 dB gives 1.
		if (e.TryGetProperty(linear.Key, out _) && e.TryGetProperty(decibels.Key, out _))
			throw new FormatException(linear.Key + " and " + decibels.Key + " cannot both be set.");

		if (!e.TryGetProperty(decibels.Key, out _)) return Number(e, linear, fallback);

		// The decibel key is known to be present here, so the fallback of 0 is never used.
		return MathF.Pow(10, Number(e, decibels, 0) / 20);
	}

	private static (float Minimum, float Maximum) GainRange(JsonElement e)
	{
		var hasLinear = e.TryGetProperty("gain", out var linear);
		var hasDb = e.TryGetProperty("gainDb", out var db);

		if (hasLinear && hasDb) throw new FormatException("gain and gainDb cannot both be set.");

		if (!hasLinear && !hasDb) return (1, 1);

		// Range checks apply in the units that were given, and the conversion comes afterwards:
		// gainDb [−12, −6] passes the check in dB and becomes about (0.251, 0.501).
		static float From(float g, bool db) => db ? MathF.Pow(10, g / 20) : g;

		var field = hasDb ? CueSchema.Cue.GainDb : CueSchema.Cue.Gain;
		var value = hasDb ? db : linear;

		if (value.ValueKind == JsonValueKind.Number)
		{
			var g = From(Range(value.GetSingle(), field.MinF, field.MaxF, field.Key), hasDb);

			return (g, g);
		}

		if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 2 && value[0].ValueKind == JsonValueKind.Number && value[1].ValueKind == JsonValueKind.Number)
		{
			var low = Range(value[0].GetSingle(), field.MinF, field.MaxF, field.Key);

			return (From(low, hasDb), From(Range(value[1].GetSingle(), low, field.MaxF, field.Key), hasDb));
		}

		throw new FormatException(field.Key + " must be a number or [min, max].");
	}

	/// <summary>
	/// Only JSON true or false is accepted; the string "true" throws.
	/// </summary>
	private static bool Flag(JsonElement e, string key, bool fallback)
	{
		if (!e.TryGetProperty(key, out var value)) return fallback;

		return value.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,

			_ => throw new FormatException(key + " must be true or false."),
		};
	}

	private static int Integer(JsonElement e, Field field, int fallback) => Integer(e, field.Key, field.MinI, field.MaxI, fallback);
	/// <summary>
	/// Replaces the schema maximum with a cap from the caller, for settings bounded by another
	/// setting.
	/// </summary>
	private static int Integer(JsonElement e, Field field, int max, int fallback) => Integer(e, field.Key, field.MinI, max, fallback);

	private static float Number(JsonElement e, Field field, float fallback) => Number(e, field.Key, field.MinF, field.MaxF, fallback);

	private static int Integer(JsonElement e, string key, int min, int max, int fallback)
	{
		if (!e.TryGetProperty(key, out var value)) return fallback;

		// TryGetInt32 fails for fractions such as 2.5 and for values outside the Int32 range, so
		// both get the same message.
		if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var n) || n < min || n > max)
			throw new FormatException(key + " must be a whole number from " + min + " to " + max + ".");

		return n;
	}

	private static float Number(JsonElement e, string key, float min, float max, float fallback)
	{
		if (!e.TryGetProperty(key, out var value)) return fallback;

		if (value.ValueKind != JsonValueKind.Number) throw new FormatException(key + " must be a number.");

		return Range(value.GetSingle(), min, max, key);
	}

	private static float Range(float n, float min, float max, string key)
	{
		// float.IsFinite rejects NaN, which would otherwise pass both comparisons, and it also
		// rejects infinities.
		if (!float.IsFinite(n) || n < min || n > max) throw new FormatException(key + " must be from " + min + " to " + max + ".");

		return n;
	}
}
