namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of the start or end of a fluorescence lamp's warm-up.
    /// </summary>
    /// <param name="isWarmingUp">true while the lamp warms up.</param>
    public delegate void MTBFluorescenceLampWarmingUpChangedHandler(bool isWarmingUp);

    /// <summary>
    /// Handler of a change of a fluorescence lamp's level.
    /// </summary>
    /// <param name="level">The level (1 or 2).</param>
    public delegate void MTBFluorescenceLampLevelChangedHandler(int level);

    /// <summary>
    /// Handler of a change of the position of a fluorescence lamp's level.
    /// </summary>
    /// <param name="position">The position of the level.</param>
    /// <param name="level">The level (1 or 2).</param>
    public delegate void MTBFluorescenceLampLevelPositionChangedHandler(int position, int level);
}
