namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of a change of the applied state of the objective correction.
    /// </summary>
    /// <param name="isApplied">true when the parameters of the current mode are applied.</param>
    public delegate void MTBIsAppliedChangedHandler(bool isApplied);

    /// <summary>
    /// Handler of a change of the working distance of the objective.
    /// </summary>
    /// <param name="workingDistance">The working distance in µm.</param>
    public delegate void MTBWorkingDistanceChangedHandler(double workingDistance);
}
