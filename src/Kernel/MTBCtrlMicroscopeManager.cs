using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the microscope managers: the component of the stand's control that handles its user interface
    /// and its settings.
    /// </summary>
    public abstract class MTBCtrlMicroscopeManager : MTBCtrlComponent
    {
        private readonly HashSet<int> m_ObjectiveCorrFocusCorrectionPositions = new HashSet<int>();

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlMicroscopeManager(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Reads the objective positions that allow a focus correction (ObjectiveCorrFocusCorrection="1,3") from the configuration node.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            string positions = MTBCtrlRoot.GetAttribute(node, "ObjectiveCorrFocusCorrection");

            if (positions == null)
                return;

            foreach (string position in positions.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                m_ObjectiveCorrFocusCorrectionPositions.Add(int.Parse(position, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Tells whether the objective correction may correct the focus for the objective at a position.
        /// </summary>
        /// <param name="objectivePosition">The 1-based position of the objective.</param>
        public bool ObjectiveCorrFocusCorrectionAllowed(int objectivePosition)
        {
            return m_ObjectiveCorrFocusCorrectionPositions.Contains(objectivePosition);
        }

        /// <summary>
        /// UI controller of the microscope manager; null if it has none.
        /// </summary>
        public MTBUIController UIController { get; internal set; }
    }
}
