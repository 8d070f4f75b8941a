namespace WcfLib
{
    using System;

    /// <summary>
    /// An exception thrown by WCF Channel in failure cases
    /// </summary>
    public class WcfException : Exception
    {
        /// <summary>
        /// Exception causes for our different wrappers to throw if failure
        /// to connect to redundant servers
        /// </summary>
        public enum ExceptionCause
        {
            /// <summary>
            /// no cause - should never be used
            /// </summary>
            None,
            /// <summary>
            /// There are no servers available
            /// </summary>
            NoServersAvailable,
            /// <summary>
            /// All server attempts were made but there were a combination of failures
            /// </summary>
            FailedToSendToAnyServer
        }

        /// <summary>
        /// Gets or sets the cause.
        /// </summary>
        /// <value>The cause.</value>
        public ExceptionCause Cause { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WcfException"/> class.
        /// </summary>
        /// <param name="cause">The cause.</param>
        /// <param name="message">The message.</param>
        public WcfException(ExceptionCause cause, string message = null) : 
            base(buildMessage(cause, message))
        {
            Cause = cause;
        }

        private static string buildMessage(ExceptionCause cause, string message)
        {
            string outcome = cause.ToString();

            if (!string.IsNullOrWhiteSpace(message))
                outcome += ": " + message;

            return outcome;
        }
    }
}
