using System.IO.Compression;
using System.Globalization;

namespace Prinotor.Premium.Places;

/// <summary>A name for roughly where a place is, as far as it is known.</summary>
public sealed record PlaceName(string? City, string? Region, string? Country);

/// <summary>
/// Where a point on the map is, in words.
///
/// The bundled file is a list of towns with their country and region,
/// so this is a grid lookup rather than anything exotic: cells are a
/// degree across, and a point searches its own cell and the rings
/// around it, out to four.
/// </summary>
public sealed class PlaceNames
{
    // Further than this from the best town and only its country is named.
    private const double CityKm = 60;

    // No town within this and the answer is nothing.
    private const double CountryKm = 400;

    /// <summary>
    /// Weight is 1 for 5,000 people or fewer and grows by 1 for each tenfold above that.
    /// </summary>
    private sealed record Town(string Name, string? Region, string Country,
        double Lat, double Lon, double Weight);

    /// <summary>
    /// The town file is read on first use, not on construction.
    /// </summary>
    private readonly Lazy<Dictionary<(int Lat, int Lon), List<Town>>> _grid;

    public PlaceNames() : this(OpenBundled) { }

    /// <param name="open">
    /// Opens the town list as TSV; <c>null</c> if there is none.
    /// </param>
    internal PlaceNames(Func<Stream?> open)
    {
        _grid = new(() => Load(open));
    }

    /// <summary>
    /// Reading this loads the file.
    /// </summary>
    public int Count => _grid.Value.Values.Sum(l => l.Count);

    /// <summary>
    /// <c>null</c> if no town is within 400 km, and only the country if
    /// the best town is more than 60 km away.
    ///
    /// Weighted, because distance alone lets a village beat the city a
    /// point is actually in: the distance is divided by a weight that
    /// grows with the town's population.
    /// </summary>
    public PlaceName? Nearest(double lat, double lon)
    {
        var grid = _grid.Value;
        var (cy, cx) = Cell(lat, lon);
        Town? best = null;
        double bestKm = double.MaxValue;
        double bestScore = double.MaxValue;
        // A degree of longitude shrinks by cos(lat); at 60° it is about 55 km. The floor of 0.2
        // stops it reaching zero near the poles.
        var cosLat = Math.Max(0.2, Math.Cos(lat * Math.PI / 180));
        for (var ring = 0; ring <= 4; ring++)
        {
            // Nothing further out beats a town already found this closely.
            if (ring > 1 && best is not null && bestKm <= (ring - 1) * 111 * cosLat) break;

            for (var dy = -ring; dy <= ring; dy++)
            {
                for (var dx = -ring; dx <= ring; dx++)
                {
                    // Only the border cells of each square are searched; inner cells were covered
                    // by earlier rings.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                    var nx = cx + dx;
                    // Longitude wraps across the date line; latitude does not.
                    if (nx < -180) nx += 360;
                    else if (nx >= 180) nx -= 360;
                    if (!grid.TryGetValue((cy + dy, nx), out var list)) continue;
                    foreach (var t in list)
                    {
                        var km = Km(lat, lon, t.Lat, t.Lon);
                        // Bigger places reach further: a city a little
                        // further off still beats a village beside it.
                        var score = km / t.Weight;
                        // Strict less-than keeps the first town found when scores tie.
                        if (score < bestScore) { bestScore = score; bestKm = km; best = t; }
                    }
                }
            }
        }
        // bestKm belongs to the best-scoring town, which may not be the nearest one.
        if (best is null || bestKm > CountryKm) return null;
        return bestKm <= CityKm
            ? new PlaceName(best.Name, best.Region, best.Country)
            : new PlaceName(null, null, best.Country);
    }

    private static (int Lat, int Lon) Cell(double lat, double lon)
        => ((int)Math.Floor(lat), (int)Math.Floor(lon));

    internal static double Km(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
            * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Haversine distance; 12742 is twice the mean Earth radius of 6371 km. Min(1) stops
        // rounding from pushing Asin past its range.
        return 12742 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static Stream? OpenBundled()
    {
        var s = typeof(PlaceNames).Assembly.GetManifestResourceStream(
            "Prinotor.Premium.Data.towns.tsv.gz");
        return s is null ? null : new GZipStream(s, CompressionMode.Decompress);
    }

    private static Dictionary<(int, int), List<Town>> Load(Func<Stream?> open)
    {
        var grid = new Dictionary<(int, int), List<Town>>();
        using var stream = open();
        // With no file the grid stays empty and Nearest always returns null.
        if (stream is null) return grid;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var f = line.Split('\t');
            // name, region, cc, lat, lon[, population]: a row without
            // the first five names nothing worth saying.
            if (f.Length < 5 || f[2].Length != 2) continue;
            if (!double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
            if (!double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
            // With no population figure, a row weighs as little as the
            // smallest town.
            var pop = f.Length > 5 && long.TryParse(f[5], out var p) ? p : 5000;
            var t = new Town(f[0], f[1].Length == 0 ? null : f[1], f[2], lat, lon,
                1 + Math.Log10(Math.Max(1, pop / 5000.0)));
            var cell = Cell(lat, lon);
            if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = [];
            list.Add(t);
        }
        return grid;
    }
}
