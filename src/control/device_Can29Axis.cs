/*
 * Drives a positioning axis over CAN29. A command number read from XML selects the node command
 * used both for moving and for reading, and the axis's CAN ID byte leads each payload.
 * SetPositionCmd lets the base class validate first, folds the set mode into a move-mode byte and
 * passes the encoded request to SendPositioning. ReadPosition falls back to the cached position
 * when the read fails. Incoming CAN messages, whether delivered asynchronously or synchronously,
 * go to one AnalyseMessage hook, which is empty here so that subclasses can override it.
 */
using System.Reflection;
using System.Xml;

using log4net;

using CZCANSRVLib;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBCtrlCan29Axis : MTBCtrlAxis
  {
    /// <summary>
    /// Creates the component on its device.
    /// </summary>
    public MTBCtrlCan29Axis(MTBCtrlDevice device)
      : base(device)
    {
    }

    /// <summary>
    /// Command number for both position messages. It is 0 until InitFromXML finds a CmdNr
    /// attribute.
    /// </summary>
    private short m_CmdNr;

    public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
    {
      base.InitFromXML(node, toCompare);
      // The current value is passed as the default, so a node without CmdNr keeps the previous
      // number.
      m_CmdNr = (short)MTBCtrlRoot.GetNumberAttribute(node, "CmdNr", m_CmdNr);
    }

    public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
    {
      // If the base class rejects the request, nothing is sent on the bus.
      if (!base.SetPositionCmd(position, mode, timeout))
        return false;

      return SendPositioning(position, m_CmdNr, 0x01, MTBTool.ConvertCan29Data((byte)m_CanID, GetPositionMoveMode(mode), position), mode, timeout);
    }

    public override int ReadPosition()
    {
      object data;

      // The request payload is the single CAN ID byte. On failure the caller gets the last cached
      // m_Position instead of an error.
      if (!SendReadMessage(0x18, m_CmdNr, 0x01, new byte[] { (byte)m_CanID }, out data))
        return m_Position;

      // The position is decoded from the reply starting at index 1, so the first reply byte is
      // skipped.
      return MTBTool.ConvertCan29Long((byte[])data, 1);
    }

    protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                          short cmdClass, short cmdNr, short cmdSubNr, short PID, object message) { }

    protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                                short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
    }

    protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                                    short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
    }

    /// <summary>
    /// The result packs two things. The low value holds one timing mode, chosen by priority:
    /// IMMEDIATE=1, then NO_CHANGE=2, then AFTER_USER=3, or 0 if none is set. Bits 0x4 and 0x8 are
    /// independent flags on top of that. Example: IMMEDIATE|AFTER_USER|TEST_ON_EVENT gives 1, then
    /// 1|0x8 = 9.
    /// </summary>
    protected virtual byte GetPositionMoveMode(MTBCmdSetModes mode)
    {
      byte ret = 0;

      if ((mode & MTBCmdSetModes.IMMEDIATE) == MTBCmdSetModes.IMMEDIATE)
        ret = 1;
      else if ((mode & MTBCmdSetModes.NO_CHANGE) == MTBCmdSetModes.NO_CHANGE)
        ret = 2;
      else if ((mode & MTBCmdSetModes.AFTER_USER) == MTBCmdSetModes.AFTER_USER)
        ret = 3;

      // Contains the second bit "BP": remote axis doesn't wait for motor stop
      if ((mode & MTBCmdSetModes.SKIP_TEST_REMOTE_MOVE) == MTBCmdSetModes.SKIP_TEST_REMOTE_MOVE)
        ret |= 0x4;
      // test on remote event is possible
      if ((mode & MTBCmdSetModes.TEST_ON_EVENT) == MTBCmdSetModes.TEST_ON_EVENT)
        ret |= 0x8;

      return ret;
    }

    private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
  }
}
