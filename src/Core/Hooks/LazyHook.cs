namespace ForgeAudio;

/// <summary>Marks a patch class for one hook group; <see cref="Plugin.InstallHooks"/> installs it.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class LazyHookAttribute(HookGroup group) : Attribute
{
    /// <summary>
    /// Read by Plugin's Groups selector. A class belongs to a group only with exactly one of these.
    /// </summary>
    internal HookGroup Group { get; } = group;
}
