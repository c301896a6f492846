/*
 * Hosts a Modbus TCP slave through the Modbus.Device library and exposes holding registers that
 * another thread fills. Start runs Run on a dedicated thread. Run reads ModbusServerMap.xml,
 * derives the first and last register addresses from it, creates the data store and opens the
 * listener, then sleeps until Stop interrupts it. The Registers property connects the two threads:
 * the client writes through it, and readers copy out the mapped range, both under the store's
 * SyncRoot. A single lazily created instance is shared through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Resources;
using System.Configuration;

using Modbus.Device;
using Modbus.Data;
using Synolio.NexusModbus;

public sealed class ModbusServer : IDisposable
{
    /// <summary>
    /// The unit identifier this slave answers to.
    /// </summary>
    public const byte UnitId = 1;
    public const int RWTimeout = 15;
    public const string MapRootNode = "/ModbusServerMap";
    /// <summary>
    /// Modbus function codes. ModBusReader sends ReadHoldingRegisters and matches replies against
    /// it.
    /// </summary>
    public const byte ReadCoils = 1;
    public const byte ReadInputs = 2;
    public const byte ReadHoldingRegisters = 3;
    public const byte ReadInputRegisters = 4;
    public const byte WriteSingleCoil = 5;
    public const byte WriteSingleRegister = 6;
    public const byte Diagnostics = 8;
    public const ushort DiagnosticsReturnQueryData = 0x0000;
    public const byte WriteMultipleCoils = 15;
    public const byte WriteMultipleRegisters = 16;
    public const byte ReadWriteMultipleRegisters = 23;
    /// <summary>
    /// On each slave start attempt, the ModbusPort app setting replaces this value when it parses.
    /// </summary>
    public int ModbusPort = 502;
    /// <summary>
    /// The map is read from the application's base directory, so its location does not depend on
    /// the current directory.
    /// </summary>
    public readonly string MapFile = AppDomain.CurrentDomain.BaseDirectory + "/" + "ModbusServerMap.xml";
    // Singleton instance of the ModbusServer object
    static ModbusServer _instance;

    private Thread _thread;
    private bool _running = false;
    private TcpListener _tcpListener;
    private ModbusSlave _modbusSlave;
    /// <summary>
    /// Volatile because Run's thread assigns it while the client thread reads it in the Registers
    /// setter; it stays null until the map loads.
    /// </summary>
    private volatile DataStore _data;

    /// <summary>
    /// The Registers getter reads back this range of store indices. The first is the lowest map
    /// address without its leading '4', and the last is the highest address plus its object's child
    /// count.
    /// </summary>
    private ushort _firstAddress;
    private ushort _lastAddress;

    /// <summary>
    /// The leading '4' of a map address, its unit number, is dropped, so "40100" parses as 100
    /// and "44000" as 4000.
    /// </summary>
    private char[] _unitNumber = new char[] { '4' };

    private ModbusServer()
    {

    }

    public static ModbusServer Instance
    {
        get
        {
            // Created on first access; the service, Program and NexusClient all reach the same
            // object.
            if (_instance == null)
            {
                _instance = new ModbusServer();
            }
            return _instance;
        }
    }

    public bool IsRunning
    {
        get
        {
            return _running;
        }
    }

    /// <summary>
    /// Start the server running.
    /// </summary>
    public void Start()
    {
        // Each call builds a new thread running Run; Run, not Start, sets IsRunning once the store
        // exists.
        _thread = new Thread(new ThreadStart(Run));
        _thread.Name = "Win.ModbusServer";
        _thread.Start();
    }

    /// <summary>
    /// Stops the server running.
    /// </summary>
    public void Stop()
    {
        // Interrupt wakes Run from its infinite sleep. Join waits at most 2 seconds, and the slave
        // is torn down afterwards in any case. Called from Run's own thread, Stop neither
        // interrupts nor joins that thread.
        _running = false;
        if (Thread.CurrentThread != _thread)
        {
            _thread.Interrupt();

            _thread.Join(2000);
        }

        StopSlave();
    }

    private void Run()
    {
        try
        {
            // GetXMLMap throws if the file is missing, and that reaches the catch below just as a
            // map that fails to load does.
            if (!LoadXMLMap(GetXMLMap()))
            {
                Helper.WriteToLog("Synolio.NexusModbus.Modbus Server - XML Map could not be loaded", EventLogEntryType.Error);
                throw new Exception("Map could not be loaded.");
            }

            // The store is created only after the map has loaded. Until then _data is null, and
            // the Registers setter drops its values.
            _data = DataStoreFactory.CreateDefaultDataStore();
            _running = true;
            StartSlave();

            // Parks this thread while the slave serves requests on its own; only an Interrupt from
            // Stop ends the sleep.
            Thread.Sleep(Timeout.Infinite);
        }
        catch (Exception e)
        {
            // Stop's interrupt arrives here as ThreadInterruptedException. A normal stop is
            // therefore also logged as an error, and Stop runs again on this thread, where it only
            // tears down the slave.
            Helper.WriteToLog(String.Format("{0} - Exception: {1}", e.Message, e.StackTrace), EventLogEntryType.Error);
            this.Stop();
        }
    }

    private void StartSlave()
    {
        // Any listener left from an earlier start is stopped before a new one binds the port.
        if (_tcpListener != null) _tcpListener.Stop();

        // Retries every 500 ms until the slave starts or Stop clears _running, for example while
        // the port is held by another listener.
        while (_running)
        {
            try
            {
                // A missing or unparsable setting keeps the current port, 502 by default.
                int port;
                if (int.TryParse(ConfigurationManager.AppSettings.Get("ModbusPort"), out port))
                    ModbusPort = port;
                _tcpListener = new TcpListener(IPAddress.Any, ModbusPort);
                _tcpListener.Start();

                _modbusSlave = ModbusTcpSlave.CreateTcp(UnitId, _tcpListener);
                // The slave serves the same store object that Registers locks and writes.
                _modbusSlave.DataStore = _data;
                _modbusSlave.Listen();
                _modbusSlave.ModbusSlaveRequestReceived += new EventHandler<ModbusSlaveRequestEventArgs>(ModbusSlaveRequestReceived);
                break;
            }
            catch (Exception e)
            {
                Helper.WriteToLog(String.Format("Starting ModbusSlave Exception. {0} - Exception: {1}", e.Message, e.StackTrace), EventLogEntryType.Error);
                StopSlave();
                Thread.Sleep(500);
            }
        }
    }

    void ModbusSlaveRequestReceived(object sender, ModbusSlaveRequestEventArgs e)
    {
    }

    private void ParseSingleWriteMessage(byte[] msgContent, ref ushort addressToWrite, ref ushort valueToWrite)
    {
        if (msgContent.Length >= 4)
            addressToWrite = BitConverter.ToUInt16(new byte[2] { msgContent[3], msgContent[2] }, 0);
        if (msgContent.Length >= 6)
            valueToWrite = BitConverter.ToUInt16(new byte[2] { msgContent[5], msgContent[4] }, 0);
    }

    private void ParseMultipleWriteMessage(byte[] msgContent, ref ushort startingAddress, ref ushort numberOfRegistries, ref ushort byteCount, ref Dictionary<ushort,ushort> addressValues)
    {
        try
        {
            if (msgContent.Length >= 4)
                startingAddress = BitConverter.ToUInt16(new byte[2] { msgContent[3], msgContent[2] }, 0); // Starting Address
            if (msgContent.Length >= 6)
                numberOfRegistries = BitConverter.ToUInt16(new byte[2] { msgContent[5], msgContent[4] }, 0); // Quantity of Registers
            if (msgContent.Length > 7)
            {
                byteCount = Convert.ToUInt16(msgContent[6]);
                ushort iniIndex = 0;
                ushort lastIndex = 8;
                while (iniIndex + 2 <= byteCount)
                {
                    addressValues.Add(startingAddress, BitConverter.ToUInt16(new byte[2] { msgContent[lastIndex], msgContent[lastIndex - 1] }, 0));
                    lastIndex += 2;
                    startingAddress++;
                    iniIndex += 2;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Stop the slave interface.
    /// </summary>
    void StopSlave()
    {
        if (_modbusSlave != null)
        {
            // Each connected master's socket is closed before the slave is disposed. A failure on
            // one client is ignored, so the remaining clients are still closed.
            foreach (TcpClient client in ((ModbusTcpSlave) _modbusSlave).Masters)
            {
                try
                {
                    client.Client.Close();
                    client.Close();
                }
                catch { }
            }
            _modbusSlave.Dispose();
            _modbusSlave = null;
        }

        // Clearing the listener lets a later StartSlave bind the port from scratch.
        if (_tcpListener != null) _tcpListener.Stop();
        _tcpListener = null;
    }

    /// <summary>
    /// Gets or sets the values of the holding registers.
    /// </summary>
    public UInt16[] Registers
    {
        get
        {
            // With map addresses 40100 to 40104 and four fields in the last object, _firstAddress
            // is 100 and _lastAddress is 108, so 8 values are copied from store indices 100 to
            // 107.
            int size = _lastAddress - _firstAddress;
            UInt16[] values = new UInt16[size];

            try
            {
                // Until Run creates the store, this returns zeros of the mapped size.
                if (_data != null)
                {
                    lock (_data.SyncRoot)
                    {
                        UInt16[] allValues = new UInt16[_data.HoldingRegisters.Count];
                        _data.HoldingRegisters.CopyTo(allValues, 0);
                        Array.Copy(allValues, _firstAddress, values, 0, size);
                    }
                }
            }
            catch (Exception e)
            {
                // A copy error, such as a range past the store's end, is logged, and the zero
                // array is still returned.
                try { Helper.WriteToLog("Exception: " + e.StackTrace, EventLogEntryType.Error); }
                catch { }
            }
            return values;

        }
        set
        {
            if (_data == null)
                return;
            // value[0] goes to index 1, value[1] to index 2 and so on, so NexusClient's four words
            // occupy indices 1 to 4.
            lock (_data.SyncRoot)
            {
                for (int i = 1; i <= value.Length; i++)
                    _data.HoldingRegisters[i] = value[i - 1];
            }
        }
    }

    private bool LoadXMLMap(string xmlMap)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlMap);
            XPathNavigator nav = doc.CreateNavigator();
            nav = nav.SelectSingleNode(MapRootNode);

            // Selects the object whose startAddress is lower than every sibling's. The comparisons
            // are numeric, so "40100" is compared as a number. If two objects share the lowest
            // address, none matches, the null result throws, and the method returns false.
            string queryExp = "object[string-length(@startAddress)>0]" +
                                "[not(@startAddress >= preceding-sibling::object/@startAddress)" +
                                " and not(@startAddress >= following-sibling::object/@startAddress)]";
            string minAddress = nav.SelectSingleNode(queryExp).GetAttribute("startAddress", string.Empty);
            // A leading '4' is removed before parsing, so "40100" becomes 100; an address without
            // it parses as written.
            _firstAddress = UInt16.Parse(minAddress.Substring(minAddress.IndexOfAny(_unitNumber) == 0 ? 1 : 0), CultureInfo.InvariantCulture);

            // The same test with <= selects the single highest address.
            queryExp = "object[string-length(@startAddress)>0]" +
                        "[not(@startAddress <= preceding-sibling::object/@startAddress)" +
                        " and not(@startAddress <= following-sibling::object/@startAddress)]";
            XPathNavigator maxObject = nav.SelectSingleNode(queryExp);
            string maxAddress = maxObject.GetAttribute("startAddress", string.Empty);
            _lastAddress = UInt16.Parse(maxAddress.Substring(maxAddress.IndexOfAny(_unitNumber) == 0 ? 1 : 0), CultureInfo.InvariantCulture);
            // Every child node of that object counts, so an object at 40104 with four field
            // elements sets _lastAddress to 108.
            int childrenCount = maxObject.SelectChildren(XPathNodeType.All).Count;
            _lastAddress += (ushort)childrenCount;

            queryExp = "//object/field";
            XPathNodeIterator fields = nav.Select(queryExp);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including a missing root node or an address that does not fit a ushort,
            // is logged and reported as false, and Run then stops.
            Helper.WriteToLog("Exception: " + ex.StackTrace, EventLogEntryType.Error);
            return false;
        }
    }

    public string GetXMLMap()
    {
        return File.ReadAllText(MapFile);
    }

    #region IDisposable

    bool disposed = false;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposal releases only the slave.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                if (_modbusSlave != null)
                {
                    _modbusSlave.Dispose();
                    _modbusSlave = null;
                }
            }
        }
    }
    #endregion
}
