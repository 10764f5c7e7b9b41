using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Reflection;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;
using log4net;


namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Representation of a FW-ObjectiveCorrectionController with CAN29 communication.
    /// </summary>
    public class MTBCtrlCan29ObjCorrController : MTBCtrlObjectiveCorrController
    {
        #region Member
        /// <summary>
        /// This pool callback ID is registered once in the constructor and reused for every apply.
        /// </summary>
        private int m_ApplyCompletionThreadID;
        private MTBCtrlMicroscopeManager m_MicroscopeManager;
        private IMTBFocus m_Focus;
        /// <summary>
        /// This stays NaN until the first successful apply. While it is NaN, ApplyParametersCmd
        /// makes no focus compensation.
        /// </summary>
        private double m_LastWorkingDistance;
        /// <summary>
        /// This is set only when ApplyParametersCmd issued a focus move. The completion thread
        /// consumes it and resets it to null.
        /// </summary>
        private double? m_WorkingDistanceSet;
        #endregion

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        public MTBCtrlCan29ObjCorrController(MTBCtrlDevice device)
            : base(device)
        {
            m_ApplyCompletionThreadID = MTBThreadPool.RegisterCallback(HandleApplyCmdCompletion);
            m_LastWorkingDistance = double.NaN;
        }

        #region Message Dispatching

        /// <summary>
        /// This is an empty hook. Both the asynchronous and the synchronous receive paths route
        /// here.
        /// </summary>
        protected virtual void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass,
                    short cmdNr, short cmdSubNr, short PID, object message)
        {
        }

        protected virtual void OnCanMessageReceived(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass,
                    short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }
        
		protected virtual void OnCanMessageReceivedSync(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass,
					short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        #endregion

        #region MTBCtrlObjectiveCorrController implementation for CAN29

        protected virtual void ReadCorrCalibrationValues(out int calCorr1, out int? calCorr2)
        {
            // Servo 1 falls back to 1 when the descriptor read returns null. Servo 2 uses
            // ReadDescriptorCmd without that fallback. Both read descriptor 0x0016 at 0x2000 plus
            // the servo's CanID.
            calCorr1 = 1;
            object data;

            if ((data = (m_Device as MTBCtrlCan29Device).TryReadDescriptorCmd(true, true,
                (ushort)(0x2000 + m_CorrectionServo1.CanID), 0x0016, typeof(int))) != null)
            {
                calCorr1 = (int)data;
            }

            if (m_CorrectionServo2 != null)
            {
                calCorr2 = (int)(m_Device as MTBCtrlCan29Device).ReadDescriptorCmd(true, (ushort)(0x2000 + m_CorrectionServo2.CanID),
                    0x0016, typeof(int));
            }
            else
            {
                calCorr2 = null;
            }       
        }

		/// <summary>
		/// Called when the thread for setting the correction ring positions has finished.
		/// Sends an event on whose completion Wait can wait and change the component state from busy to non-busy.
		/// </summary>
		private void OnApplyParametersCompleted()
		{
			// The busy state is cleared before the event is set, so code released by
			// m_SettledEvent already sees NotBusy.
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.NotBusy);
			m_SettledEvent.Set();
		}
		/// <summary>
		/// Called when the thread for setting the correction ring positions is started.
		/// Waits until both correction rings reach their target positions.
		/// </summary>
		/// <param name="param">Target positions of both correction drives.</param>
		private void HandleApplyCmdCompletion(Object param)
		{
            // This runs on a pool thread. param is the two-element target array, where NaN marks a
            // ring that was not requested or whose command failed.
            List<System.Threading.WaitHandle> waitHandles = new List<System.Threading.WaitHandle>();

            double[] correction = (double[])param;
						
            bool ready1 = (m_CorrectionServo1 != null) && !double.IsNaN(correction[0]);
            bool ready2 = (m_CorrectionServo2 != null) && !double.IsNaN(correction[1]);

			//wait for both correction rings to reach their target positions
            if (ready1)
            {            
                waitHandles.Add(m_CorrectionServo1.SettledEvent);
            }

            if (ready2)
            {             
                waitHandles.Add(m_CorrectionServo2.SettledEvent);
            }

            // With nothing to wait for, the apply is reported as successful and completes at once.
            // This happens even when both targets are NaN.
            if (waitHandles.Count == 0)
            {
                OnIsApplied(true);
                OnApplyParametersCompleted();
                return;
            }

            // The timeout is twice servo 1's SyncTimeout. The WaitAll result is ignored, and the
            // LastErrorCode checks below decide the outcome.
            System.Threading.WaitHandle.WaitAll(waitHandles.ToArray(), m_CorrectionServo1.SyncTimeout * 2, false);

            bool parametersAreApplied = true;
            // A ring with an error gets one blocking retry. Ring 2 is retried only if ring 1 did
            // not fail its retry.
            if (ready1 && m_CorrectionServo1.LastErrorCode != MTBExceptionCode.CPL_OK)
            {
                parametersAreApplied = m_CorrectionServo1.SetPositionCmd((int)Math.Round(correction[0]), MTBCmdSetModes.Cmd, -1);
            }

            if (ready2 && m_CorrectionServo2.LastErrorCode != MTBExceptionCode.CPL_OK && parametersAreApplied)
            {
                parametersAreApplied = m_CorrectionServo2.SetPositionCmd((int)Math.Round(correction[1]), MTBCmdSetModes.Cmd, -1);
            }

            if (parametersAreApplied)
            {
                double newWorkingDistance;
                // If ApplyParametersCmd moved focus, this waits up to 1000 ms for focus and
                // publishes the distance stored then, not the current mode's.
                if( m_WorkingDistanceSet.HasValue ){
                    newWorkingDistance = m_WorkingDistanceSet.Value;
                    m_Focus.WaitReady( 1000 );
                    m_WorkingDistanceSet = null;
                }else{
                    newWorkingDistance = m_ModeStorage[m_CurrentModeID].GetWorkingDistance();
                }
                m_LastWorkingDistance = newWorkingDistance;
                OnWorkingDistanceChanged(newWorkingDistance);
                UpdateIsApplied(true);
            }
			
			// This is reached on every path after the wait, including failed retries, so the busy
			// state and settled event are always released.
			OnApplyParametersCompleted();
		}

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Explicit casts throw if these components have other types. The null checks before use
        /// rely on this order of Init before apply.
        /// </summary>
        public override void Init()
        {
            base.Init();
            m_MicroscopeManager = (MTBCtrlMicroscopeManager)Device.Root.GetComponentFullConfig("MTBMicroscopeManager");
            m_Focus = (IMTBFocus)Device.Root.GetComponentFullConfig("MTBFocus");
        }

        /// <summary>
        /// Read necessary objective correction data from HW device.
        /// </summary>
        /// <returns>True, if successful.</returns>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;

            try
            {
                object answer;
                // The correction XML for this objective's order number arrives in several packets,
                // which are joined in order.
                byte[] data = MTBTool.ConvertCan29Data(new object[] { Objective.OrderNumber });

                if (!(m_Device as MTBCtrlCan29Device).SendReadMultipleCan29Msg(((MTBCtrlCan29Device)m_Device).CanNodeAddress,
                     0x10, /* cmdClass:Device */ (short)MTBCmdClass.READ, 0xA5, /* cmdNr: objective */ 0x10, data, out answer, ((MTBCtrlCan29Device)m_Device).CanProcID))
                {
                    return false;
                }

                if ((answer == null) || !(answer is object[]) || ((object[])answer).Length == 0)
                {
                    log.Error("Correction XML not possible to read - no valid answer");
                    return false;
                }

                object[] objects = (object[])answer;
                System.Text.StringBuilder xmlDoc = new System.Text.StringBuilder();
             
                foreach (object o in objects)
                {
                    xmlDoc.Append(MTBTool.ByteArrayToString((byte[])o));
                }

                if (!SetCorrXML(xmlDoc.ToString()))
                {
                    log.Error("Correction XML not valid");
                    return false;
                }

                int calCorr1;
                int? calCorr2;
                ReadCorrCalibrationValues(out	calCorr1, out calCorr2);
                SetCorrCalibrationValues(calCorr1, calCorr2);
            }
            catch (Exception ex)
            {
                // Any exception marks the configuration as changed and is rethrown as
                // CPL_INIT_FROM_HW_FAILED. Plain false returns leave the flag untouched.
                ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.CPL_INIT_FROM_HW_FAILED, ex);
            }
			return true;
        }
        /// <summary>
        /// Implementation of the hardware specific code for setting the drive positions of both correction drives.
        /// Starts a thread that monitors the target positions of both correction drives.
        /// Changes the busy state of this component from busy to non-busy when both correction
        /// rings have reached their target positions.
        /// </summary>
        /// <param name="cmdSetMode">Lets the caller decide whether to wait for the correction drives to reach their position or not.</param>
        /// <param name="correction1">New position for the main correction drive.</param>
        /// <param name="correction2">New position for the secondary correction drive.</param>
        /// <returns>True if commands were issued to the correction drives, and neither correction drive signalled
        /// a soft limit violation.</returns>
        protected override bool ApplyParametersCmd(MTBCmdSetModes cmdSetMode, double correction1, double correction2)
        {
			if (!base.ApplyParametersCmd(cmdSetMode,  correction1, correction2))
                return false;

            // Busy is set and the settled event reset before any command is sent, so waiters block
            // until OnApplyParametersCompleted runs.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.IsBusy);
            m_SettledEvent.Reset();
            double[] target = new double[] { correction1, correction2 };

            bool parametersAreApplied1 = true;
            bool parametersAreApplied2 = true;

            if (!double.IsNaN(correction1))
            {
                // Don't return immediately when the corr. drive signals sth.
                // We must set the rings to NaN in the wait thread instead.
                m_CorrectionServo1.LastErrorCode = MTBExceptionCode.CPL_OK;
                parametersAreApplied1 = m_CorrectionServo1.SetPositionCmd((int)Math.Round(correction1), MTBCmdSetModes.NoWait, -1);
                if (!parametersAreApplied1)
                {
                    // A failed ring becomes NaN so the completion thread does not wait on it or
                    // retry it.
                    target[0] = double.NaN;
                }
            }

            if (!double.IsNaN(correction2))
            {
                m_CorrectionServo2.LastErrorCode = MTBExceptionCode.CPL_OK;
                parametersAreApplied2 = m_CorrectionServo2.SetPositionCmd((int)Math.Round(correction2), MTBCmdSetModes.NoWait, -1);
                if (!parametersAreApplied2)
                {
                    target[1] = double.NaN;
                }
            }

            // This returns false only when ring 1 failed and ring 2 also failed or was not
            // requested. A failure of ring 2 alone still continues.
            if (!parametersAreApplied1 && (!parametersAreApplied2 || double.IsNaN(correction2)))
            {
                UpdateIsApplied(false);
                OnApplyParametersCompleted();
                return false;
            }
            
            // Do not move nosepiece if objective corr rings have not moved
            double newWorkingDistance = m_ModeStorage[m_CurrentModeID].GetWorkingDistance();            
            // Focus compensation requires the manager and focus, permission for Objective.Position
            // + 1, and a known previous distance. For example, last 200 and new 150 give diff 50,
            // so focus is told -50 µm.
            if (m_MicroscopeManager != null
                    && m_MicroscopeManager.ObjectiveCorrFocusCorrectionAllowed( Objective.Position + 1 )
                    && m_Focus != null && !Double.IsNaN(m_LastWorkingDistance)) 
            {
                // adapt scope to new working distance
                // get the distance
                double diff = m_LastWorkingDistance - newWorkingDistance;
                // If focus is not ready within 1000 ms, no move is made and m_WorkingDistanceSet
                // stays null.
                if (m_Focus.WaitReady(1000))
                {
                    // Delayed correction prevents correction rings from crashing into nosepiece.
                    // May take some time, for longer focus distance blocked until corr rings are in position.
                   m_Focus.SetPosition(-diff, "µm", MTBCmdSetModes.NoWaitDelayed);
                   m_WorkingDistanceSet = newWorkingDistance;              
                }
            }
			
			// The thread is started after the focus command so that it sees m_WorkingDistanceSet.
			MTBThreadPool.StartThread(m_ApplyCompletionThreadID, target);

            // A DoSynchronous failure returns false while the completion thread keeps running and
            // still releases the busy state.
            if (!DoSynchronous( cmdSetMode, m_SyncTimeout ))
                return false;
                
            return true;
        }		
        #endregion
    }
}
