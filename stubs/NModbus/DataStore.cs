// Stands in for NModbus's data store (the library is not served here): only what ModbusServer calls.
using System.Collections.Generic;

namespace Modbus.Data
{
    /// <summary>
    /// The registers a slave serves. Index 0 is unused: wire address A is index A + 1.
    /// </summary>
    public class DataStore
    {
        private readonly object _syncRoot = new object();
        private readonly List<ushort> _holdingRegisters = new List<ushort>(new ushort[ushort.MaxValue + 1]);

        /// <summary>
        /// Readers and writers of the registers lock on this.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return _syncRoot;
            }
        }

        /// <summary>
        /// Holding registers at indices 0 to 65535, all 0 at first.
        /// </summary>
        public List<ushort> HoldingRegisters
        {
            get
            {
                return _holdingRegisters;
            }
        }
    }

    public static class DataStoreFactory
    {
        public static DataStore CreateDefaultDataStore()
        {
            return new DataStore();
        }
    }
}
