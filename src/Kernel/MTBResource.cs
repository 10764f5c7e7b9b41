using System.Resources;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Gives the texts of the kernel's messages from the embedded resource MTBResource.resx.
    /// </summary>
    public class MTBResource
    {
        private static readonly MTBResource m_Instance = new MTBResource();

        private readonly ResourceManager m_ResourceManager =
            new ResourceManager("ZENLELIO.MTB.MicControl.MTBResource", typeof(MTBResource).Assembly);

        private MTBResource()
        {
        }

        /// <summary>
        /// Exception codes that have a text of their own in the resource; they are cast to MTBExceptionCode.
        /// </summary>
        public enum XException
        {
            /// <summary>
            /// A descriptor of a CAN node could not be read or written.
            /// </summary>
            errDescriptor = 0x3001
        }

        /// <summary>
        /// The one instance.
        /// </summary>
        public static MTBResource Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Returns the text stored under a key.
        /// </summary>
        /// <param name="key">The resource key.</param>
        /// <returns>The text, or the key itself when the resource has no such key.</returns>
        public string GetResString(string key)
        {
            return m_ResourceManager.GetString(key) ?? key;
        }
    }
}
