using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the objective correction controllers: drives the correction rings of an objective to the
    /// positions of a correction mode that the objective's correction XML describes.
    /// </summary>
    public abstract class MTBCtrlObjectiveCorrController : MTBCtrlComponent
    {
        /// <summary>Correction ring 1</summary>
        protected MTBCtrlServo m_CorrectionServo1;
        /// <summary>Correction ring 2, null if the objective has none</summary>
        protected MTBCtrlServo m_CorrectionServo2;
        /// <summary>Correction modes by ID</summary>
        protected Dictionary<int, MTBObjectiveCorrMode> m_ModeStorage = new Dictionary<int, MTBObjectiveCorrMode>();
        /// <summary>ID of the mode applied last</summary>
        protected int m_CurrentModeID;

        private string m_CorrectionServo1ID;
        private string m_CorrectionServo2ID;
        private string m_ObjectiveChangerID;
        private int m_ObjectivePosition;
        private MTBCtrlObjective m_Objective;
        private int m_CalibrationValue1 = 1;
        private int? m_CalibrationValue2;
        private bool m_IsApplied;

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlObjectiveCorrController(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the parameters of the current mode become applied or not applied.
        /// </summary>
        public event MTBIsAppliedChangedHandler MTBIsAppliedChangedEvent;

        /// <summary>
        /// Raised when the working distance changes.
        /// </summary>
        public event MTBWorkingDistanceChangedHandler MTBWorkingDistanceChangedEvent;

        #region Properties
        /// <summary>
        /// The corrected objective.
        /// </summary>
        public MTBCtrlObjective Objective
        {
            get { return m_Objective; }
        }

        /// <summary>
        /// The parameters of the current mode are applied.
        /// </summary>
        public bool IsApplied
        {
            get { return m_IsApplied; }
        }
        #endregion Properties

        #region Initialization
        /// <summary>
        /// Reads the correction rings (CorrectionServo1, CorrectionServo2) and the objective (ObjectiveChanger,
        /// 1-based ObjectivePosition) from the configuration node.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            m_CorrectionServo1ID = MTBCtrlRoot.GetAttribute(node, "CorrectionServo1");
            m_CorrectionServo2ID = MTBCtrlRoot.GetAttribute(node, "CorrectionServo2");
            m_ObjectiveChangerID = MTBCtrlRoot.GetAttribute(node, "ObjectiveChanger");
            m_ObjectivePosition = MTBCtrlRoot.GetNumberAttribute(node, "ObjectivePosition", m_ObjectivePosition);
        }

        /// <summary>
        /// Looks up the correction rings and the objective.
        /// </summary>
        public override void Init()
        {
            base.Init();

            MTBCtrlRoot root = m_Device.Root;
            MTBCtrlChanger changer = root.GetComponentFullConfig(m_ObjectiveChangerID) as MTBCtrlChanger;

            m_CorrectionServo1 = root.GetComponentFullConfig(m_CorrectionServo1ID) as MTBCtrlServo;
            m_CorrectionServo2 = root.GetComponentFullConfig(m_CorrectionServo2ID) as MTBCtrlServo;
            m_Objective = changer == null ? null : changer.GetElement((short)(m_ObjectivePosition - 1)) as MTBCtrlObjective;
        }

        /// <summary>
        /// Keeps the correction modes of a correction XML:
        /// &lt;Modes&gt;&lt;Mode ID="1" WorkingDistance="170" Correction1="0.5" Correction2="0.2"/&gt;...&lt;/Modes&gt;
        /// (working distance in µm, Correction2 optional).
        /// </summary>
        /// <returns>false if the XML is invalid or holds no mode; the modes are kept then</returns>
        protected bool SetCorrXML(string xml)
        {
            Dictionary<int, MTBObjectiveCorrMode> modes = new Dictionary<int, MTBObjectiveCorrMode>();

            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(xml);

                foreach (XmlNode node in document.DocumentElement.SelectNodes("Mode"))
                {
                    string correction2 = MTBCtrlRoot.GetAttribute(node, "Correction2");

                    modes.Add(int.Parse(MTBCtrlRoot.GetAttribute(node, "ID"), CultureInfo.InvariantCulture),
                              new MTBObjectiveCorrMode(ParseDouble(MTBCtrlRoot.GetAttribute(node, "WorkingDistance")),
                                                       ParseDouble(MTBCtrlRoot.GetAttribute(node, "Correction1")),
                                                       correction2 == null ? double.NaN : ParseDouble(correction2)));
                }
            }
            catch (Exception)
            {
                return false;
            }

            if (modes.Count == 0)
                return false;

            m_ModeStorage = modes;
            return true;
        }

        private static double ParseDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the calibration values of the rings: a ring's position is the correction times its calibration value.
        /// </summary>
        /// <param name="calCorr1">The calibration value of ring 1.</param>
        /// <param name="calCorr2">The calibration value of ring 2, null if there is no ring 2.</param>
        protected void SetCorrCalibrationValues(int calCorr1, int? calCorr2)
        {
            m_CalibrationValue1 = calCorr1;
            m_CalibrationValue2 = calCorr2;
        }
        #endregion Initialization

        #region Public API
        /// <summary>
        /// Applies a correction mode: drives the rings to the mode's corrections.
        /// </summary>
        /// <param name="modeID">The ID of the mode.</param>
        /// <param name="cmdSetMode">Synchronous to wait until the rings are settled.</param>
        /// <returns>false if the mode is unknown or the parameters could not be applied</returns>
        public bool ApplyParameters(int modeID, MTBCmdSetModes cmdSetMode)
        {
            CheckWritable();

            MTBObjectiveCorrMode mode;

            if (!m_ModeStorage.TryGetValue(modeID, out mode))
                return false;

            m_CurrentModeID = modeID;
            return ApplyParametersCmd(cmdSetMode, mode.Correction1 * m_CalibrationValue1, mode.Correction2 * (m_CalibrationValue2 ?? double.NaN));
        }

        /// <summary>
        /// Drives the rings to their positions; the parameters are not applied until the rings are settled.
        /// </summary>
        /// <param name="cmdSetMode">Synchronous to wait until the rings are settled.</param>
        /// <param name="correction1">The position of ring 1.</param>
        /// <param name="correction2">The position of ring 2, NaN to leave it.</param>
        /// <returns>false if the parameters could not be applied</returns>
        protected virtual bool ApplyParametersCmd(MTBCmdSetModes cmdSetMode, double correction1, double correction2)
        {
            UpdateIsApplied(false);
            return true;
        }
        #endregion Public API

        #region Events
        /// <summary>
        /// Keeps the applied state; raises <see cref="MTBIsAppliedChangedEvent"/> when it changed.
        /// </summary>
        protected void UpdateIsApplied(bool isApplied)
        {
            if (isApplied != m_IsApplied)
                OnIsApplied(isApplied);
        }

        /// <summary>
        /// Keeps the applied state and raises <see cref="MTBIsAppliedChangedEvent"/>.
        /// </summary>
        protected void OnIsApplied(bool isApplied)
        {
            MTBIsAppliedChangedHandler handler = MTBIsAppliedChangedEvent;

            m_IsApplied = isApplied;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, isApplied);
        }

        /// <summary>
        /// Raises <see cref="MTBWorkingDistanceChangedEvent"/>.
        /// </summary>
        protected void OnWorkingDistanceChanged(double workingDistance)
        {
            MTBWorkingDistanceChangedHandler handler = MTBWorkingDistanceChangedEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, workingDistance);
        }
        #endregion Events
    }
}
