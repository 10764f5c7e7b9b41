namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of a dialog the stand's user interface requests.
    /// </summary>
    /// <param name="dialogID">The dialog ID; 0: no dialog.</param>
    public delegate void MTBUIControllerDialogChangedHandler(int dialogID);

    /// <summary>
    /// Handler of a popup the stand's user interface requests.
    /// </summary>
    /// <param name="popupID">The popup ID; 0: no popup.</param>
    public delegate void MTBUIControllerPopupChangedHandler(int popupID);
}
