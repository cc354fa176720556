using System;

namespace ForgeAudio;

/// <summary>One top-level key of a cue or bus block.</summary>
/// <remarks>
/// Nested keys are written dotted ("duck.categories").
/// </remarks>
internal sealed record Field(
    string Name,
    FieldKind Kind,
    string Summary,
    double Min = 0,
    double Max = 0,
    object? Default = null,
    string[]? Values = null,
    string Unit = "",
    bool Required = false)
{
    /// <summary>The key name without its nesting path.</summary>
    internal string Key => Name[(Name.LastIndexOf('.') + 1)..];

    /// <summary>
    /// The int casts truncate toward zero, so a Max of 2.7 gives MaxI 2. With the defaults, both
    /// bounds are 0.
    /// </summary>
    internal float MinF => (float)Min;
    internal float MaxF => (float)Max;
    internal int MinI => (int)Min;
    internal int MaxI => (int)Max;
}
