using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>One stop on the tour: the page it opens, what it points at, how it looks and who may see it.</summary>
public sealed record TourStop(string Href, string Target, string Icon, string Color, string Title, string Text,
    TourFor For = TourFor.Everyone)
{
    /// <summary>Stops not for kids skip children, owner stops show only to owners, the rest show to everyone.</summary>
    public bool IsFor(ProfileRole role) => For switch
    {
        TourFor.NotKids => role != ProfileRole.Kids,
        TourFor.Owner => role == ProfileRole.Owner,
        _ => true
    };
}

/// <summary>Who a tour stop is for: everyone, everyone but kids, or only the owner.</summary>
public enum TourFor { Everyone, NotKids, Owner }
