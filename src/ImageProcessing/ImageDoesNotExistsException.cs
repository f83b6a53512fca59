/*
 * Exception type with the usual constructor set, forwarding messages and inner exceptions to
 * Exception.
 */
using System;

namespace ImageProcessing
{
    [Serializable]
    public class ImageDoesNotExistsException : Exception
    {
        public ImageDoesNotExistsException()
        {
        }

        public ImageDoesNotExistsException(string message)
            : base(message)
        {
        }

        public ImageDoesNotExistsException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from SerializationInfo, matching the Serializable attribute.
        /// </summary>
        protected ImageDoesNotExistsException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
