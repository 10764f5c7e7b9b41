/*
 * Device type for a CAN29 node that keeps all MTBCtrlCan29Device behaviour and only presets
 * m_ApplicationNameDefine to "OBJ".
 */
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBCtrlCorrObjectiveDevice : MTBCtrlCan29Device
  {
    public MTBCtrlCorrObjectiveDevice(MTBCtrlRoot root) : base(root)
    {
      m_ApplicationNameDefine = "OBJ";
    }
  }
}
