/*
 * Models a person with an optional relation. Relations maps relation names to display labels and
 * decides family membership.
 */
using System;
using System.Linq;

namespace Prinotor.Core.Catalog;

public sealed record Person(long Id, string Name, int References, string? Relation = null, DateTime? CreatedUtc = null);

/// <summary>The values a person's relation can take.</summary>
public static class Relations
{
    /// <summary>
    /// Label and IsFamily compare against these names by exact, case-sensitive equality.
    /// </summary>
    public const string Me = "Me", Partner = "Partner", Child = "Child", Parent = "Parent", Sibling = "Sibling",
        Grandparent = "Grandparent", Grandchild = "Grandchild", Family = "Family", Friend = "Friend";

    public static readonly (string Name, string Label)[] All =
    {
        (Me, "This is me"), (Partner, "My partner"), (Child, "My child"), (Parent, "My parent"),
        (Sibling, "My brother or sister"), (Grandparent, "My grandparent"), (Grandchild, "My grandchild"),
        (Family, "Other family"), (Friend, "A friend"),
    };

    /// <summary>
    /// Returns null for a null or unknown relation, because FirstOrDefault gives a default tuple
    /// whose Label is null.
    /// </summary>
    public static string? Label(string? relation) => All.FirstOrDefault(r => r.Name == relation).Label;

    /// <summary>Every set relation but Friend counts as family.</summary>
    public static bool IsFamily(string? relation) => relation is not null && relation != Friend;
}
