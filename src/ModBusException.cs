namespace Synolio.NexusModbus
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    /// <summary>
    /// A ModBus exception, created as a result of exceptions reported by
    /// a ModBus device.
    /// </summary>
    [Serializable]
    public class ModBusException : Exception
    {
        /// <summary>
        /// Modbus exception code from the device. ModBusReader passes 0 when the reply carried an
        /// unexpected function code.
        /// </summary>
        private byte _error;

        /// <summary>
        /// Constructor. Initializes a new instance of this Exception class.
        /// </summary>
        public ModBusException() {}

        /// <summary>
        /// Constructor. Initializes a new instance of this Exception class 
        /// with a specified error message.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        public ModBusException(string message) : base(message) {}

        /// <summary>
        /// Constructor. Initializes a new instance of this Exception class 
        /// with a specified error message and a reference to the inner exception 
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception. If the 
        /// innerException parameter is not a null reference, the current exception 
        /// is raised in a catch block that handles the inner exception.
        /// </param>
        public ModBusException(string message, Exception innerException) :
            base(message, innerException) {}

        /// <summary>
        /// Constructor. Initializes a new instance of this Exception class 
        /// with a specified error message.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        /// <param name="error">
        /// The error code possibly returned by the ModBus device.
        /// </param>
        public ModBusException(string message, byte error)
            : base(message)
        {
            _error = error;
        }

        /// <summary>
        /// Initializes a new instance of this Exception class with serialized data.
        /// </summary>
        /// <param name="info">
        /// The System.Runtime.Serialization.SerializationInfo that holds the serialized 
        /// object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The System.Runtime.Serialization.StreamingContext that contains contextual 
        /// information about the source or destination.
        /// </param>
        protected ModBusException(SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            // Reads the key written by GetObjectData; both must use "error", or deserialization
            // throws on the missing key.
            _error = info.GetByte("error");
        }

        /// <summary>
        /// When overridden in a derived class, sets the 
        /// System.Runtime.Serialization.SerializationInfo with information about the exception.
        /// </summary>
        /// <param name="info">
        /// The System.Runtime.Serialization.SerializationInfo that holds 
        /// the serialized object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The System.Runtime.Serialization.StreamingContext that contains
        /// contextual information about the source or destination.
        /// </param>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info,
            StreamingContext context)
        {
            // Checked first because GetObjectData is public and can be called directly with a null
            // info.
            if (info == null)
                throw new ArgumentNullException("info");

            // Stored under the same key that the serialization constructor reads back.
            info.AddValue("error", _error);

            // Let the base class look for its extra data members
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// The error code possibly returned by the ModBus device.
        /// </summary>
        public byte Error
        {
            get
            {
                return _error;
            }
        }
    }
}
