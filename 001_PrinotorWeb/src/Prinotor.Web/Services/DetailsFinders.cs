namespace Prinotor.Web.Services;

/// <summary>Looks up details online for the files that need them (Premium's finders).</summary>
public interface IDetailsFinder
{
    /// <summary>Looks up every file not asked about yet, reporting (done, total, title).
    /// Returns how many got details.</summary>
    Task<int> LookUpPendingAsync(Action<int, int, string> progress, CancellationToken ct);
}

/// <summary>Finds a movie's details (genres, year, director, cast) for MovieLookup.</summary>
public interface IMovieFinder : IDetailsFinder { }

/// <summary>Finds a song's details (album, year, genre) for MusicLookup.</summary>
public interface ISongFinder : IDetailsFinder { }
