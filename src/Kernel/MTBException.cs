using System;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Exception of the MTB with its error code.
    /// </summary>
    [Serializable]
    public class MTBException : Exception
    {
        private readonly MTBExceptionCode m_ErrorCode;

        /// <summary>
        /// Creates the exception; the message is formatted with the arguments.
        /// </summary>
        public MTBException(string message, MTBExceptionCode errorCode, params object[] args)
            : base(args == null || args.Length == 0 ? message : string.Format(message, args))
        {
            m_ErrorCode = errorCode;
        }

        /// <summary>
        /// Creates the exception with the exception that caused it; the message is formatted with the arguments.
        /// </summary>
        public MTBException(string message, MTBExceptionCode errorCode, Exception innerException, params object[] args)
            : base(args == null || args.Length == 0 ? message : string.Format(message, args), innerException)
        {
            m_ErrorCode = errorCode;
        }

        /// <summary>
        /// Error code.
        /// </summary>
        public MTBExceptionCode ErrorCode
        {
            get { return m_ErrorCode; }
        }
    }
}
