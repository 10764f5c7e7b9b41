using System;

using ZENLELIO.MTB.Api;
using log4net;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Representation of an MTB-UIController with CAN29 communication.
	/// </summary>
	public class MTBCan29UIController : MTBUIController
	{	
		/// <summary>
        /// Default constructor.
		/// </summary>
        /// <param name="microscopeManager">The microscope manager which is the owner.</param>
        public MTBCan29UIController(MTBCtrlMicroscopeManager microscopeManager)
            : base(microscopeManager)
		{
		}

        /// <summary>
        /// This accepts only non-empty, spontaneous messages from the manager device's node with
        /// cmdNr 0xA0. The dialog (0x70) or popup (0x71) ID is taken from the first two bytes.
        /// </summary>
        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] msgBytes = null;
            if (message != DBNull.Value)
                msgBytes = (byte[])message;

            if (msgBytes == null || msgBytes.Length == 0)
                return;

            if ((msgType != CZCom_MessageType.MSG_SPONTANEOUS) || ((m_OwnerMicroscopeManager.Device as MTBCtrlCanPortDevice).CanNodeAddress != sourceAddr) || (cmdNr != 0xA0))
                return;

            switch (cmdClass)
            {
                case 0x07:
                    switch (cmdSubNr)
                    {
                        case 0x70:
                            UInt16 dialogID = MTBTool.ConvertCan29UShort(msgBytes, 0);
                            UpdateDialog(dialogID);																			
                            break;
                        case 0x71:
                            UInt16 popupID = MTBTool.ConvertCan29UShort(msgBytes, 0);
                            UpdatePopup(popupID);
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }

        #region MTBUIController implementation for CAN 2.0

		/// <summary>
		/// Reads UI component to display the current Dialog.
		/// </summary>
		/// <returns>-Zero: no Dialog is requested. -Greater than Zero: Dialog is requested.
		/// </returns>		
        protected override int ReadDialog()
        {
            object msgAnswer;
            byte[] data = null;

            // A failed read returns 0, which callers take as "no dialog requested".
            if (!m_OwnerMicroscopeManager.SendReadMessage(0x18, /*cmdClass:7=ctrl.*/0xa0, 0x70, data, out msgAnswer))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])msgAnswer, 0);
        }

		/// <summary>
		/// Try to request a new Dialog.
		/// </summary>
		/// <param name="dialogID">Requested Dialog ID.</param>
		/// <returns>-True: Successful request. -False: No successful request.
		/// </returns>
		protected override bool SetDialogCmd(int dialogID)
        {
            object msgAnswer;
            // The ID is cut to 16 bits. For example, 70000 is sent as 4464.
            byte[] data = MTBTool.ConvertCan29Data(new object[]{(ushort)dialogID});

            if (!m_OwnerMicroscopeManager.SendReadMessage(0x19,/*cmdClass:7=ctrl.*/0xa0, 0x70, data, out msgAnswer))
            {
                return false;
            }
            byte[] answerBytes = (byte[])msgAnswer;
            // An answer of at least 4 bytes with nonzero byte 3 is a device error. Its code at
            // offset 2 is reported through OnMTBError and false is returned. Shorter answers count
            // as success.
            if ((answerBytes.Length >= 4) && (answerBytes[3] != 0))
            {
                UInt16 errorCode = MTBTool.ConvertCan29UShort((byte[])msgAnswer, 2);
                m_OwnerMicroscopeManager.OnMTBError(MTBExceptionCode.CPL_CAN_COMMAND_FAILED, string.Format(MTBResource.Instance.GetResString("errCan29"), errorCode));
                return false;
            }
             return true;
        }

		/// <summary>
		/// Reads UI component to display the current Popup.
		/// </summary>
		/// <returns>-Zero: no Popup is requested. -Greater than Zero: Popup is requested.
		/// </returns>
        protected override int ReadPopup()
        {
            object msgAnswer;
            byte[] data = null;
            // As with ReadDialog, a failed read returns 0, which means "no popup requested".
            if (!m_OwnerMicroscopeManager.SendReadMessage(0x18, 0xa0/*cmdClass:7*/, 0x71, data, out msgAnswer))
            {
                return 0;
            }

            return MTBTool.ConvertCan29UShort((byte[])msgAnswer, 0);
        }

		/// <summary>
		/// Try to request a new Popup.
		/// </summary>
		/// <param name="popupID">Requested PopupID.</param>
		/// <returns>-True: Successful request. -False: No successful request.
		/// </returns>
        protected override bool SetPopupCmd(int popupID)
        {			
            object msgAnswer;

            // The ID is cut to 16 bits and errors are handled the same way as in SetDialogCmd.
            byte[] data = MTBTool.ConvertCan29Data(new object[]{ (ushort)popupID });
            if (!m_OwnerMicroscopeManager.SendReadMessage(0x19,/*cmdClass:7*/0xa0, 0x71, data, out msgAnswer))
            {
                return false;
            }
            byte[] answerBytes = (byte[])msgAnswer;
            if ((answerBytes.Length >= 4) && (answerBytes[3] != 0))
            {
                UInt16 errorCode = MTBTool.ConvertCan29UShort((byte[])msgAnswer, 2);
                m_OwnerMicroscopeManager.OnMTBError(MTBExceptionCode.CPL_CAN_COMMAND_FAILED, String.Format(MTBResource.Instance.GetResString("errCan29"), errorCode));
                return false;
            }
			return true;
        }

		#endregion
	}
}
