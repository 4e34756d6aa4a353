using System;
using System.Runtime.Serialization;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance
{
    /// <summary>
    /// The exception raised by the audit trail subsystem.
    /// </summary>
    [Serializable()]
    public class AuditTrailException : Exception
    {
        /// <summary>
        /// Constructs the exception.
        /// </summary>
        public AuditTrailException()
        { }
        /// <summary>
        /// Constructs the exception.
        /// </summary>
        /// <param name="msg"></param>
        public AuditTrailException(string msg)
            : base(msg)
        { }
        /// <summary>
        /// Constructs the exception.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="innerException"></param>
        public AuditTrailException(string msg, Exception innerException)
            : base(msg, innerException)
        { }
        /// <summary>
        /// Constructs the exception.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected AuditTrailException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
