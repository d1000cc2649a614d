namespace Prinotor.Core.Model;

/// <summary>What a file is. Stored in the catalog by name (media.kind).</summary>
public enum MediaKind { Photo, Video, Audio, Document, Other, Folder }

/// <summary>What a library root holds. Stored in the catalog by name (roots.kind).</summary>
public enum LibraryKind { PersonalMedia, Movies, Music, Documents, Downloads, Custom, Reserved }

/// <summary>How an album-like collection orders and labels its items. Stored by name (collections.kind).</summary>
public enum CollectionKind { Album, Season, Playlist, DocFolder }

/// <summary>Where a track's genre came from. Stored by name (media_info.genre_source).</summary>
public enum GenreSource { None, File, You, Ai, Web }

/// <summary>Which kinds of items a custom library shows. Stored by name (custom_libraries.content).</summary>
public enum LibraryContent { Everything, Videos, Music, Photos, PhotosOnly, Documents }

/// <summary>How a backup run ended. Stored by name (backup_runs.state).</summary>
public enum RunState { Running, Succeeded, CompletedWithErrors, Failed, Cancelled, Interrupted }

/// <summary>What one backup operation did to a file. Stored by name (backup_ops.action).</summary>
public enum BackupAction { Copy, Update, Archive }

/// <summary>How one backup operation ended. Stored by name (backup_ops.state).</summary>
public enum OpState { Pending, Done, Failed }
