namespace Prinotor.Premium.Notes;

/// <summary>One pending offer, same pattern as the all-or-a-search scope.</summary>
public sealed class SimilarOfferState
{
    public SimilarOffer? Offer { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Raises Changed even for null or the same offer.
    /// </summary>
    public void Set(SimilarOffer? offer) { Offer = offer; Changed?.Invoke(); }
}
