/*
 * Carries movie metadata looked up for one media item, with a found flag and the time it was
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

public sealed record MovieDetails(
    long MediaId, bool Found, string Title, int? Year,
    IReadOnlyList<string> Genres, IReadOnlyList<string> Directors, IReadOnlyList<string> Cast,
    string About, string Link, DateTime CheckedUtc)
{
    /// <summary>
    /// Joins the non-null parts with spaces. A missing Year yields null, which OfType drops, so no
    /// empty slot appears.
    /// </summary>
    public string SearchText => string.Join(' ', new[] { Title, Year?.ToString(CultureInfo.InvariantCulture), About }
        .Concat(Genres).Concat(Directors).Concat(Cast).OfType<string>());
}
