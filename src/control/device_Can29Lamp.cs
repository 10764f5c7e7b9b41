/*
 * Lamp component on a CAN29 device. It routes both receive callbacks into one empty AnalyseMessage
 * hook. After the base class records a new position, UpdatePosition compares the reading with two
 * AD reference values and raises a limit event whenever the lamp enters or leaves a limit band.
 * m_IsOnLimit remembers the last band, so events fire only on transitions.
 */
using System.Reflection;

using log4net;

using CZCANSRVLib;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBCtrlCan29Lamp : MTBCtrlLamp
  {
    /// <summary>
    /// Creates the component on its device.
    /// </summary>
    public MTBCtrlCan29Lamp(MTBCtrlDevice device)
      : base(device)
    {
    }

    /// <summary>
    /// Empty on purpose. Subclasses override it to handle lamp messages from either delivery path.
    /// </summary>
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

    public override void UpdatePosition(int position)
    {
      base.UpdatePosition(position);

      // A reading within m_MaxADDeviation of m_MaxPositionADValue is recorded as LIMIT_MIN_POS.
      // Because this test runs first, it wins if the two bands overlap.
      if(MTBTool.IsInRange(position, m_MaxPositionADValue, m_MaxADDeviation))
      {
        if(m_IsOnLimit != MTBLimits.LIMIT_MIN_POS)
          OnHWLimitReached(true, MTBLimits.LIMIT_MIN_POS);

        m_IsOnLimit = MTBLimits.LIMIT_MIN_POS;
      }
      else if(MTBTool.IsInRange(position, m_MinPositionADValue, m_MaxADDeviation))
      {
        if(m_IsOnLimit != MTBLimits.LIMIT_MAX_POS)
          OnHWLimitReached(true, MTBLimits.LIMIT_MAX_POS);

        m_IsOnLimit = MTBLimits.LIMIT_MAX_POS;
      }
      else
      {
        // Leaving a band reports false together with the limit that was just left, before the
        // state resets to LIMIT_NONE.
        if(m_IsOnLimit != MTBLimits.LIMIT_NONE)
          OnHWLimitReached(false, m_IsOnLimit);

        m_IsOnLimit = MTBLimits.LIMIT_NONE;
      }
    }

    private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
  }
}
