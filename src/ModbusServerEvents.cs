/*
 * Handler signature for NexusClient's event, which passes the 64-bit value from each read.
 */
namespace Synolio.NexusModbus
{
    public delegate void ModbusReadEventHandler(object sender, ulong rwatthour);
}
