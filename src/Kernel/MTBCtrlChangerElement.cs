using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// An element held by a changer.
    /// </summary>
    public class MTBCtrlChangerElement
    {
        /// <summary>0-based position in the changer</summary>
        protected short m_Position;

        /// <summary>
        /// Creates the element from its configuration node.
        /// </summary>
        /// <param name="position">The 0-based position in the changer.</param>
        /// <param name="node">The configuration node.</param>
        public MTBCtrlChangerElement(short position, XmlNode node)
        {
            m_Position = position;
        }

        /// <summary>
        /// 0-based position in the changer.
        /// </summary>
        public short Position
        {
            get { return m_Position; }
        }
    }

    /// <summary>
    /// An objective held by the nosepiece.
    /// </summary>
    public class MTBCtrlObjective : MTBCtrlChangerElement
    {
        /// <summary>Order number</summary>
        protected string m_OrderNumber;

        /// <summary>
        /// Creates the objective from its configuration node.
        /// </summary>
        /// <param name="position">The 0-based position in the nosepiece.</param>
        /// <param name="node">The configuration node with the OrderNumber attribute.</param>
        public MTBCtrlObjective(short position, XmlNode node)
            : base(position, node)
        {
            m_OrderNumber = MTBCtrlRoot.GetAttribute(node, "OrderNumber") ?? string.Empty;
        }

        /// <summary>
        /// Order number.
        /// </summary>
        public string OrderNumber
        {
            get { return m_OrderNumber; }
        }
    }
}
