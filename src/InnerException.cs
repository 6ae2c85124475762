/*
 * An exception type that can be serialized and rebuilt with its message across remoting
 * boundaries. The protected constructor is what deserialization calls, and GetObjectData adds no
 * fields of its own.
 */
using System;
using System.Runtime.Serialization;

namespace PublicSphere
{
    [Serializable]
    public class InnerException : Exception
    {
        public InnerException()
        {
        }
        public InnerException(string message) : base(message)
        {
        }
        protected InnerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
