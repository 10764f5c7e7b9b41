using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the UI controller of a microscope manager: the dialogs and popups the stand's user interface
    /// requests from the PC and the PC requests from it.
    /// </summary>
    public abstract class MTBUIController
    {
        /// <summary>Microscope manager the UI controller belongs to</summary>
        protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;

        private int m_DialogID;
        private int m_PopupID;

        /// <summary>
        /// Creates the UI controller of a microscope manager; the manager reaches it as its <see cref="MTBCtrlMicroscopeManager.UIController"/>.
        /// </summary>
        /// <param name="microscopeManager">The microscope manager which is the owner.</param>
        protected MTBUIController(MTBCtrlMicroscopeManager microscopeManager)
        {
            m_OwnerMicroscopeManager = microscopeManager;
            microscopeManager.UIController = this;
        }

        /// <summary>
        /// Raised when the requested dialog changes.
        /// </summary>
        public event MTBUIControllerDialogChangedHandler MTBDialogChangedEvent;

        /// <summary>
        /// Raised when the requested popup changes.
        /// </summary>
        public event MTBUIControllerPopupChangedHandler MTBPopupChangedEvent;

        #region Public API
        /// <summary>
        /// Requests a dialog.
        /// </summary>
        /// <param name="dialogID">The dialog ID.</param>
        /// <returns>false if the request failed</returns>
        public bool SetDialog(int dialogID)
        {
            m_OwnerMicroscopeManager.CheckWritable();
            return SetDialogCmd(dialogID);
        }

        /// <summary>
        /// The requested dialog; 0: no dialog.
        /// </summary>
        public int GetDialog()
        {
            m_OwnerMicroscopeManager.CheckControllable();

            if (!m_OwnerMicroscopeManager.IsMonitoring)
                UpdateDialog(ReadDialog());

            return m_DialogID;
        }

        /// <summary>
        /// Requests a popup.
        /// </summary>
        /// <param name="popupID">The popup ID.</param>
        /// <returns>false if the request failed</returns>
        public bool SetPopup(int popupID)
        {
            m_OwnerMicroscopeManager.CheckWritable();
            return SetPopupCmd(popupID);
        }

        /// <summary>
        /// The requested popup; 0: no popup.
        /// </summary>
        public int GetPopup()
        {
            m_OwnerMicroscopeManager.CheckControllable();

            if (!m_OwnerMicroscopeManager.IsMonitoring)
                UpdatePopup(ReadPopup());

            return m_PopupID;
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads the requested dialog.
        /// </summary>
        protected abstract int ReadDialog();

        /// <summary>
        /// Requests a dialog.
        /// </summary>
        protected abstract bool SetDialogCmd(int dialogID);

        /// <summary>
        /// Reads the requested popup.
        /// </summary>
        protected abstract int ReadPopup();

        /// <summary>
        /// Requests a popup.
        /// </summary>
        protected abstract bool SetPopupCmd(int popupID);
        #endregion Hardware

        #region Events
        /// <summary>
        /// Keeps the requested dialog; raises <see cref="MTBDialogChangedEvent"/> when it changed.
        /// </summary>
        protected void UpdateDialog(int dialogID)
        {
            MTBUIControllerDialogChangedHandler handler = MTBDialogChangedEvent;

            if (handler != null && dialogID != m_DialogID)
                AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, handler, dialogID);

            m_DialogID = dialogID;
        }

        /// <summary>
        /// Keeps the requested popup; raises <see cref="MTBPopupChangedEvent"/> when it changed.
        /// </summary>
        protected void UpdatePopup(int popupID)
        {
            MTBUIControllerPopupChangedHandler handler = MTBPopupChangedEvent;

            if (handler != null && popupID != m_PopupID)
                AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, handler, popupID);

            m_PopupID = popupID;
        }
        #endregion Events
    }
}
