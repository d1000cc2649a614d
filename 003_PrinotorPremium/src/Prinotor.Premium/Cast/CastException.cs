namespace Prinotor.Premium.Cast;

/// Why a cast couldn't start or go on, in words for the menu.
public sealed class CastException(string message, Exception? inner = null) : Exception(message, inner);
