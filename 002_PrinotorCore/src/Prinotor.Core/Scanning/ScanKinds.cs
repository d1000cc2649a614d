namespace Prinotor.Core.Scanning;

/// <summary>What a found folder mostly holds; the order is the order the finder shows them in.</summary>
public enum FoundKind { Photos, Movies, Music, Documents, Downloads }

/// <summary>Full walks every folder; Quick reads only the folders whose time changed, and falls back to
/// Full when the volume can't be trusted to keep folder times; Verify does the same without that check.</summary>
public enum ScanMode { Full, Quick, Verify }
