using log4net;
using System;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Basisklasse für Komponenten am CAN29-Bus.
    /// </summary>
    public class MTBCtrlCan29Component : MTBCtrlComponent
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        public MTBCtrlCan29Component(MTBCtrlDevice device) : base(device)
        {
        }

        #region Helper
        /// <summary>
        /// Event Receiver (Callback) für CAN Messages. 
        /// </summary>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
        }

        /// <summary>
        /// Event Receiver (Callback) für CAN Messages. 
        /// </summary>
        protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
            // Both callbacks forward to AnalyseMessage, which does nothing in this class. Derived
            // components override it to parse their messages, so one override covers both delivery
            // paths.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Event Sync Receiver (Callback) für CAN Messages. 
        /// </summary>
        protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
            // Synchronous delivery uses exactly the same analysis as asynchronous delivery.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }
        #endregion
    }
}
