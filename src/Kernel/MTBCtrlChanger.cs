using System.Collections.Generic;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the changers (nosepiece, reflector turret, filter wheel): a component with numbered positions
    /// that hold the configured elements.
    /// </summary>
    public abstract class MTBCtrlChanger : MTBCtrlComponent
    {
        /// <summary>Current position, 1-based</summary>
        protected int m_Position;

        private readonly List<MTBCtrlChangerElement> m_Elements = new List<MTBCtrlChangerElement>();

        /// <summary>
        /// Creates the changer on its device.
        /// </summary>
        protected MTBCtrlChanger(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the position changes.
        /// </summary>
        public event MTBPositionChangedHandler MTBPositionChangedEvent;

        /// <summary>
        /// Current position, 1-based.
        /// </summary>
        public int Position
        {
            get { return m_Position; }
        }

        /// <summary>
        /// Trigger of the changer; null if it has none.
        /// </summary>
        public MTBChangerTrigger Trigger { get; internal set; }

        /// <summary>
        /// Reads the elements from the configuration node: each &lt;Element/&gt; or &lt;Objective/&gt; child holds the next position.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            foreach (XmlNode element in node.SelectNodes("Element|Objective"))
            {
                short position = (short)m_Elements.Count;

                m_Elements.Add(element.Name == "Objective" ? new MTBCtrlObjective(position, element) : new MTBCtrlChangerElement(position, element));
            }
        }

        /// <summary>
        /// The element at a position.
        /// </summary>
        /// <param name="index">The 0-based position.</param>
        /// <returns>The element, null if no element is configured there</returns>
        public MTBCtrlChangerElement GetElement(short index)
        {
            return index >= 0 && index < m_Elements.Count ? m_Elements[index] : null;
        }

        /// <summary>
        /// Reads the position from the hardware; a changer that can't read it keeps its last position.
        /// </summary>
        public virtual int ReadPosition()
        {
            return m_Position;
        }

        /// <summary>
        /// Keeps the position; raises <see cref="MTBPositionChangedEvent"/> when it changed.
        /// </summary>
        public virtual void UpdatePosition(int position)
        {
            MTBPositionChangedHandler handler = MTBPositionChangedEvent;

            if (position != m_Position && handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, position);

            m_Position = position;
        }
    }
}
