/*
 * Incubation fan component on a CAN29 device. It adds only message plumbing to MTBCtrlContinual
 * while implementing IMTBIncubationFan. Both the asynchronous and the synchronous receive
 * callbacks forward every field unchanged to one AnalyseMessage hook, which does nothing here. A
 * derived fan overrides that single method to react to CAN traffic from either delivery path.
 */
using System.Reflection;

using log4net;

using CZCANSRVLib;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBCtrlCan29IncubationFan : MTBCtrlContinual, IMTBIncubationFan
  {
    /// <summary>
    /// Creates the component on its device.
    /// </summary>
    public MTBCtrlCan29IncubationFan(MTBCtrlDevice device)
      : base(device)
    {
    }

    /// <summary>
    /// Empty on purpose. Overrides receive each message once per callback invocation.
    /// </summary>
    protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                          short cmdClass, short cmdNr, short cmdSubNr, short PID, object message) { }

    protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                                short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
    }

    /// <summary>
    /// Identical forwarding to OnCanMessageReceived, so subclasses need not tell the two delivery
    /// paths apart.
    /// </summary>
    protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                                    short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
    }

    private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
  }
}
