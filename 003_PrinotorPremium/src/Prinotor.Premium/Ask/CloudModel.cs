namespace Prinotor.Premium.Ask;

// A cloud model the assistant can use instead of the one that runs on
// this machine: its provider, its id, the name and blurb shown to the
// user, and its price per million input and output tokens.
public sealed record CloudModel(
    CloudProvider Provider,
    string Id,
    string Name,
    string Blurb,
    decimal InputPerMillion,
    decimal OutputPerMillion,
    bool ServerFallback = false);

// A rough cost estimate for a cloud search. It is worked out ahead of
// time, so it is a ballpark rather than a receipt.
public sealed record CloudEstimate(int Photos, int Videos, decimal Dollars, bool FromHistory);
