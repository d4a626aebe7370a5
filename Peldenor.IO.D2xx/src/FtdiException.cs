/*
 * Carries an FTStatus code alongside the exception message. The internal constructors set the
 * code, and when no message is given they use the status name as the message. The public
 * constructors leave FtdiStatus at its default value.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// The exception that is thrown when an FTDI D2XX error occurs.
    /// </summary>
    [Serializable]
    public class FtdiException : Exception
    {
        private FTStatus _ftdiStatus;

        public FtdiException()
        {
        }

        public FtdiException(string message)
            : base(message)
        {
        }

        public FtdiException(string message, Exception inner)
            : base(message, inner)
        {
        }

        internal FtdiException(FTStatus status)
       : base(status.ToString())
        {
            FtdiStatus = status;
        }

        internal FtdiException(FTStatus status, string message)
       : base(message)
        {
            FtdiStatus = status;
        }

        /// <summary>
        /// Restores only the base exception data. The status is not read from info, so FtdiStatus
        /// keeps its default value after deserialization.
        /// </summary>
        protected FtdiException(SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the underlying <see cref="FTStatus"/> error code.
        /// </summary>
        public FTStatus FtdiStatus
        {
            get { return _ftdiStatus; }
            private set { _ftdiStatus = value; }
        }
    }
}
