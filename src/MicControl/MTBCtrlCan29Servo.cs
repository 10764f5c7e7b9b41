using System;
using System.Reflection;
using System.Xml;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The generic can29 based SMCTB servo class
    /// </summary>
    public class MTBCtrlCan29Servo : MTBCtrlServo
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        public MTBCtrlCan29Servo(MTBCtrlDevice device)
            : base(device)
        {
        }

        #region Fields

        private static readonly ILog log = LogManager.GetLogger(
                                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The command number of the servo
        /// </summary>
        private short m_CmdNr;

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
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }
        #endregion Communication

        #region Moving

        /// <summary>
        /// Inits the component from the given xml data node: the command number (CmdNr).
        /// </summary>
        /// <param name="node">The xml node.</param>
        /// <param name="toCompare">The identifier with that to compare.</param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // Base initialisation runs first. When the CmdNr attribute is absent, the current
            // m_CmdNr is kept as the default, which is 0 on a new instance.
            base.InitFromXML(node, toCompare);
            m_CmdNr = (short)MTBCtrlRoot.GetNumberAttribute(node, "CmdNr", m_CmdNr);
        }

        /// <summary>
        /// Sets the position; the node answers when it is reached.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="mode">The set mode.</param>
        /// <param name="timeout">The timeout in ms.</param>
        /// <returns>If the position was reached.</returns>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            // If the base rejects the request, nothing is sent on the bus.
            if (!base.SetPositionCmd(position, mode, timeout))
                return false;
            // The position is cast to a 16-bit signed value. Values outside -32768..32767 wrap,
            // e.g. 40000 is sent as -25536.
            byte[] lSendData = MTBTool.ConvertCan29Data((byte)m_CanID, (short)position);
            // Sub-number 0x12 is sent while the component is locked and 0x02 otherwise. The rest
            // of the frame is identical.
            return SendPositioning(position, m_CmdNr, (short)(m_IsLocked ? 0x12 : 0x02), lSendData, mode, timeout);
        }

        /// <summary>
        /// Reads the position.
        /// </summary>
        /// <returns>The position, the last one if the position could not be read.</returns>
        public override int ReadPosition()
        {
            object data;
            // A read uses class 0x18 with the same command number, and the request carries only
            // the CAN id. On failure the cached m_Position is returned unchanged.
            if (!SendReadMessage(0x18, m_CmdNr, 0x02, new byte[] { (byte)m_CanID }, out data))
                return m_Position;
            // The position starts at offset 1 of the reply. The value is returned but not stored
            // in m_Position here.
            return MTBTool.ConvertCan29Short((byte[])data, 1);
        }

        /// <summary>
        /// Updates the current position
        /// </summary>
        /// <param name="position">The position.</param>
        public override void UpdatePosition(int position)
        {
            // The base update runs before the limit check. The max AD value is tested first, so if
            // the two tolerance windows overlap, that branch wins.
            base.UpdatePosition(position);
            //check limits
            //update on limit state
            if (MTBTool.IsInRange(position, m_MaxPositionADValue, m_MaxADDeviation))
            {
                // OnHWLimitReached fires only on a transition into a limit. Staying at the same
                // limit raises nothing.
                if (m_IsOnLimit != MTBLimits.Min) OnHWLimitReached(true, MTBLimits.Min);
                m_IsOnLimit = MTBLimits.Min;
            }
            else if (MTBTool.IsInRange(position, m_MinPositionADValue, m_MaxADDeviation))
            {
                if (m_IsOnLimit != MTBLimits.Max) OnHWLimitReached(true, MTBLimits.Max);
                m_IsOnLimit = MTBLimits.Max;
            }
            else
            {
                // Leaving a limit reports false together with the limit that was left, before the
                // state is cleared.
                if (m_IsOnLimit != MTBLimits.None) OnHWLimitReached(false, m_IsOnLimit);
                m_IsOnLimit = MTBLimits.None;
            }
        }

        #endregion Moving

        #endregion Methods
    }
}
