using System.Runtime.CompilerServices;

namespace Prinotor.Core.Profiles;

/// <summary>
/// Who the current work is for. A null context is the owner, who sees everything; a profile's
/// context carries its filter. The scope flows with async calls, and a Blazor circuit binds its
/// viewer to its synchronization context so every callback on it is scoped too.
/// </summary>
public static class ViewerScope
{
    private sealed record Holder(ViewerContext? Context);

    private static readonly AsyncLocal<Holder?> Local = new();
    private static readonly ConditionalWeakTable<SynchronizationContext, Func<ViewerContext?>> Bound = new();

    /// <summary>The viewer of this work; null for the owner.</summary>
    public static ViewerContext? Current
    {
        get
        {
            if (Local.Value is { } held) return held.Context;
            return SynchronizationContext.Current is { } sync && Bound.TryGetValue(sync, out var of) ? of() : null;
        }
    }

    public static ViewerFilter? Filter => Current?.Filter;
    public static ProfileRole Role => Current?.Role ?? ProfileRole.Owner;
    public static bool IsKids => Role == ProfileRole.Kids;

    /// <summary>The key that per-profile rows (favorites, watch later, progress) are stored under: 0 for the owner.</summary>
    public static long ProfileKey => Current?.ProfileId ?? 0;

    /// <summary>Refuses unless the owner is asking.</summary>
    public static void OwnerOnly(string what)
    {
        if (Role != ProfileRole.Owner || Current?.ViewOnly == true)
            throw new KidsProfileException($"Only the owner can {what}.");
    }

    /// <summary>Refuses a Kids profile, and a view-only session.</summary>
    public static void DenyKids(string what)
    {
        if (IsKids || Role == ProfileRole.Nobody) throw new KidsProfileException($"A Kids profile can't {what}.");
        if (Current?.ViewOnly == true) throw new KidsProfileException($"View only: this device can't {what}.");
    }

    /// <summary>Runs the rest of this flow as the owner, until disposed.</summary>
    public static IDisposable AsOwner() => Use((ViewerContext?)null);

    public static Scope Use(ViewerContext? context)
    {
        var before = Local.Value;
        Local.Value = new Holder(context);
        return new Scope(before);
    }

    public static Scope Use(Func<ViewerContext?> context) => Use(context());

    /// <summary>Scopes every callback on this synchronization context (a circuit's) to the viewer.</summary>
    public static void Bind(SynchronizationContext sync, Func<ViewerContext?> context) => Bound.AddOrUpdate(sync, context);

    /// <summary>Runs work on the thread pool under the caller's scope.</summary>
    public static Task<T> Run<T>(Func<T> work)
    {
        var who = Current;
        return Task.Run(() => { using var _ = Use(who); return work(); });
    }

    public static Task Run(Action work)
    {
        var who = Current;
        return Task.Run(() => { using var _ = Use(who); work(); });
    }

    /// <summary>Puts back the scope that was in force before.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly Holder? _before;
        internal Scope(object? before) => _before = (Holder?)before;
        public void Dispose() => Local.Value = _before;
    }
}
