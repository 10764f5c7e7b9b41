namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of a position change.
    /// </summary>
    /// <param name="position">The position.</param>
    public delegate void MTBPositionChangedHandler(int position);

    /// <summary>
    /// Handler of a hardware limit reached or left.
    /// </summary>
    /// <param name="reached">true when the limit is reached, false when it is left.</param>
    /// <param name="limit">The limit.</param>
    public delegate void MTBHWLimitReachedHandler(bool reached, MTBLimits limit);
}
