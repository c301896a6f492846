using System;

namespace Synolio.NexusModbus
{
    /// <summary>
    /// This class defines a block of uint16 values in a Modbus device.
    /// </summary>
    public struct ModBusBlock
    {
        /// <summary>
        /// Register address sent unchanged in the read request.
        /// </summary>
        private ushort _reference;
        /// <summary>
        /// Length is in bytes, not registers; ModBusReader requests Length / 2 registers starting
        /// at Reference.
        /// </summary>
        private ushort _length;

        /// <summary>
        /// The start address of the Modbus block. 	 
        /// </summary>
        [CLSCompliant(false)]
        public ushort Reference
        {
            get
            {
                return _reference;
            }
            set
            {
                _reference = value;
            }
        }

        /// <summary>
        /// The length of the Modbus block.
        /// </summary>
        [CLSCompliant(false)]
        public ushort Length
        {
            get
            {
                return _length;
            }
            set
            {
                _length = value;
            }
        }
    }   
}
