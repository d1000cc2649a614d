using Prinotor.Core.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;

namespace Prinotor.Web.Modules;

/// <summary>What a module gets when it's started: the configuration, and a few facts about how this instance was started.</summary>
public sealed record ModuleContext(IConfiguration Configuration, bool IsTesting, bool IsPrivate);

/// <summary>
/// Places for modules' components to be drawn: the name of the place, and the types of the components in it. A type added to a place
/// has to be a component; that is checked here, where it's added.
/// </summary>
public sealed class ModuleSlots
{
    /// <summary>
    /// Ordinal comparer: slot names match case-sensitively, so only names spelled exactly alike
    /// share a place.
    /// </summary>
    private readonly Dictionary<string, List<Type>> _slots = new(StringComparer.Ordinal);

    /// <summary>The name of the place for a feature.</summary>
    public static string Feature(Feature feature) => "feature:" + feature;

    /// <summary>
    /// Adding the same type twice keeps both entries; the order of adding is the drawing order.
    /// </summary>
    public void Add(string slot, Type component)
    {
        // Checked when the module registers, so a wrong type fails at startup rather than when the
        // place is drawn.
        if (!typeof(IComponent).IsAssignableFrom(component)) throw new ArgumentException($"{component} is not a component.", nameof(component));
        (_slots[slot] = _slots.TryGetValue(slot, out var added) ? added : new List<Type>()).Add(component);
    }

    /// <summary>
    /// Get(Feature) returns only the first component added here, so later modules can't replace an
    /// earlier one.
    /// </summary>
    public void Add(Feature feature, Type component) => Add(Feature(feature), component);

    /// <summary>The components drawn in a place, in the order the modules put them there.</summary>
    public IReadOnlyList<Type> Get(string slot) => _slots.TryGetValue(slot, out var components) ? components : new List<Type>();

    /// <summary>A feature's component, if a module provides it.</summary>
    public Type? Get(Feature feature) => Get(Feature(feature)) is [var first, ..] ? first : null;
}

/// <summary>A Prinotor module: an optional piece of the app, loaded from its own file.</summary>
public interface IPrinotorModule
{
    /// <summary>Shown in the log.</summary>
    string Name { get; }

    /// <summary>Adds its services to the app's collection, before the app is built.</summary>
    void ConfigureServices(IServiceCollection services, ModuleContext context, ModuleSlots slots);

    /// <summary>Once the app is built: maps the module's endpoints. Does nothing unless a module provides it.</summary>
    void Configure(WebApplication app, ModuleContext context) { }
}
