// Stands in for NModbus's slave base class (the library is not served here): only what ModbusServer calls.
using System;
using Modbus.Data;

namespace Modbus.Device
{
    /// <summary>
    /// Raised once for each request a slave receives.
    /// </summary>
    public class ModbusSlaveRequestEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A slave answers masters' requests from its DataStore.
    /// </summary>
    public abstract class ModbusSlave : IDisposable
    {
        public DataStore DataStore { get; set; }

        public event EventHandler<ModbusSlaveRequestEventArgs> ModbusSlaveRequestReceived;

        /// <summary>
        /// Starts serving in the background and returns at once.
        /// </summary>
        public abstract void Listen();

        protected void OnRequestReceived()
        {
            EventHandler<ModbusSlaveRequestEventArgs> handler = ModbusSlaveRequestReceived;
            if (handler != null)
                handler(this, new ModbusSlaveRequestEventArgs());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
