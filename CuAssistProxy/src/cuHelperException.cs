/*
 * Exception type whose only payload is a message string.
 */
using System;

namespace CuAssistProxy
{
    public class CuHelperException: Exception
    {
        /// <summary>
        /// Passes the message unchanged to Exception, with no inner exception.
        /// </summary>
        public CuHelperException(string msg) : base(msg)
        { }
    }
}
