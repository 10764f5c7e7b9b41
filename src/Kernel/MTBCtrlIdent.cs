using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Identity of a configured device or component: its ID and name.
    /// </summary>
    public class MTBCtrlIdent
    {
        private readonly string m_ID;
        private readonly string m_Name;

        /// <summary>
        /// Creates the identity from the ID and Name attributes of a configuration node.
        /// </summary>
        public MTBCtrlIdent(XmlNode node)
        {
            m_ID = MTBCtrlRoot.GetAttribute(node, "ID");
            m_Name = MTBCtrlRoot.GetAttribute(node, "Name");
        }

        /// <summary>
        /// ID.
        /// </summary>
        public string ID
        {
            get { return m_ID; }
        }

        /// <summary>
        /// Name.
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }
    }
}
