using ZENLELIO.MTB.Api;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;
using System.Runtime.Remoting.Lifetime;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// CAN 29 bit version of the coupled zoom
    /// </summary>
    public class MTBCtrlCan29CoupledZoom : MTBCtrlCoupledZoom
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        public MTBCtrlCan29CoupledZoom(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>Reference to log system</summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region private/protetced member
        /// <summary>
        /// analyses the received message and sets the new values
        /// </summary>
        /// <param name="msgType">type of message</param>
        /// <param name="destAddr">destination address</param>
        /// <param name="sourceAddr">source address</param>
        /// <param name="cmdClass">command class</param>
        /// <param name="cmdNr">command number</param>
        /// <param name="cmdSubNr">command subnumber</param>
        /// <param name="PID">node ID</param>
        /// <param name="message">message data</param>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        { }

        /// <summary>
        /// Called when a new CAN data message is received
        /// </summary>
        /// <param name="msgType">type of message</param>
        /// <param name="destAddr">destination address</param>
        /// <param name="sourceAddr">source address</param>
        /// <param name="cmdClass">command class</param>
        /// <param name="cmdNr">command number</param>
        /// <param name="cmdSubNr">command subnumber</param>
        /// <param name="PID">node ID</param>
        /// <param name="message">message data</param>
        protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // Both receive paths end in AnalyseMessage, so a subclass needs to override only that
            // one method to handle incoming data. Here AnalyseMessage is empty, so every message
            // is discarded unless a subclass overrides it.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Called when a new CAN data message is received
        /// </summary>
        /// <param name="msgType">type of message</param>
        /// <param name="destAddr">destination address</param>
        /// <param name="sourceAddr">source address</param>
        /// <param name="cmdClass">command class</param>
        /// <param name="cmdNr">command number</param>
        /// <param name="cmdSubNr">command subnumber</param>
        /// <param name="PID">node ID</param>
        /// <param name="message">message data</param>
        protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // The synchronous path goes through the same AnalyseMessage as the asynchronous one,
            // so both kinds of message are handled identically. Handling logic should not be split
            // between the two callbacks.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }
        #endregion private/protetced member        
    }
}
