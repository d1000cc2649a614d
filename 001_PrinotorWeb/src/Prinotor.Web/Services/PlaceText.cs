using System.Globalization;
using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>Places in words: a country's name from its two-letter code, and a photo's place as "town, country".</summary>
public static class PlaceText
{
    /// <summary>The country's English name ("FR" → "France"); the code itself when it isn't one.</summary>
    public static string CountryName(string code)
    {
        try { return new RegionInfo(code).EnglishName; }
        catch (ArgumentException) { return code; }
    }

    /// <summary>"Lyon, France"; just the country when the town isn't known.</summary>
    public static string Label(MediaPlace p) =>
        string.Join(", ", new[] { p.City, CountryName(p.Country) }.Where(s => !string.IsNullOrEmpty(s)));
}
