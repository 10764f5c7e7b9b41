using System;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The generic SMCTB can29 based microscope manager class
    /// </summary>
    public class MTBCtrlCan29MicroscopeManager : MTBCtrlMicroscopeManager
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        public MTBCtrlCan29MicroscopeManager(MTBCtrlDevice device)
            : base(device)
        {
            // Every CAN29 error the device raises is reported through OnCan29Error as an MTB error
            // of this manager.
            device.OnCan29Error += OnCan29Error;
        }

        #region Fields

        private static readonly ILog log = LogManager.GetLogger(
                                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Fields

        #region Methods

        #region Communication

        /// <summary>
        /// Analyses the message
        /// </summary>
        /// <param name="msgType">Type of the MSG.</param>
        /// <param name="destAddr">The dest addr.</param>
        /// <param name="sourceAddr">The source addr.</param>
        /// <param name="cmdClass">The CMD class.</param>
        /// <param name="cmdNr">The CMD nr.</param>
        /// <param name="cmdSubNr">The CMD sub nr.</param>
        /// <param name="PID">The PID.</param>
        /// <param name="message">The message.</param>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
        }

        /// <summary>
        /// Hardware message handler (15) - MsgOut
        /// </summary>
        /// <param name="msgType">Type of the message.</param>
        /// <param name="destAddr">The destination address.</param>
        /// <param name="sourceAddr">The source address.</param>
        /// <param name="cmdClass">The command class.</param>
        /// <param name="cmdNr">The command number.</param>
        /// <param name="cmdSubNr">The command sub number.</param>
        /// <param name="PID">The process id.</param>
        /// <param name="message">The data message.
        /// (asynchronous answers, error notifications, monitoring events)</param>
        protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // Asynchronous answers and notifications take the same path as synchronous ones, so
            // overriding AnalyseMessage covers both. The base AnalyseMessage does nothing, so
            // messages are dropped unless a subclass handles them.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Hardware message handler (15)  - MsgOut
        /// </summary>
        /// <param name="msgType">Type of the message.</param>
        /// <param name="destAddr">The destination address.</param>
        /// <param name="sourceAddr">The source address.</param>
        /// <param name="cmdClass">The command class.</param>
        /// <param name="cmdNr">The command number.</param>
        /// <param name="cmdSubNr">The command sub number.</param>
        /// <param name="PID">The process ID.</param>
        /// <param name="message">The data message.
        /// (synchronous answers, error notifications, monitoring events)</param>
        protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // Synchronous answers land in the same AnalyseMessage as asynchronous ones. Once
            // inside it, the entry point used is no longer known.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Handles the <see cref="MTBCtrlDevice.OnCan29Error" /> event.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="data">The data.</param>
        public void OnCan29Error(byte errorCode, object data)
        {
            // Any exception from the resource lookup, the formatting or OnMTBError is swallowed,
            // so nothing propagates back into the device's event invocation.
            try
            {
                // The code is shown as two uppercase hex digits, e.g. 10 becomes "0A" and 255
                // becomes "FF".
                string lErrorMessage = string.Format(MTBResource.Instance.GetResString("errCan29"), errorCode.ToString("X2"));
                // Every CAN29 error code is reported with SpecificCommandNotSupported, whatever
                // its value.
                OnMTBError(MTBExceptionCode.SpecificCommandNotSupported, lErrorMessage);
            }
            catch
            {
            }
        }
        #endregion Communication

        #endregion Methods
    }
}
