using System.Reflection;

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
