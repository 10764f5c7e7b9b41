namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of the errors a component reports.
    /// </summary>
    /// <param name="errorCode">The error code.</param>
    /// <param name="errorMessage">The error text.</param>
    public delegate void MTBErrorHandler(MTBExceptionCode errorCode, string errorMessage);

    /// <summary>
    /// Handler of a component's locking changes.
    /// </summary>
    /// <param name="locked">true when the component is locked.</param>
    public delegate void MTBLockingChangedHandler(bool locked);
}
