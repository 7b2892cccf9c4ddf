// Stand-in for ChironLibrary, the driver library of the Chiron USB module (a PAN1026 Bluetooth
// Low Energy chip behind a UART), and for the module itself; neither can be had here. It simulates
// one module on the serial port named by the environment variable CHIRON_PORT (COM3 when unset),
// answering at 115200 baud only, and holds only the members that EasyBLE calls. Every command it
// takes is reported through Logger: a prefix, the command's name, p the values sent, g the values
// the module gives back, and u (empty here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChironLibrary
{
    public class ChironError
    {
        public bool Code { get; private set; }
        public string Msg { get; private set; }

        internal ChironError(bool code, string msg)
        {
            Code = code;
            Msg = msg;
        }
        internal static ChironError Ok() { return new ChironError(true, ""); }
        internal static ChironError Fail(string msg) { return new ChironError(false, msg); }
    }

    public class BdAddress
    {
        private readonly byte[] bytes;

        public BdAddress() : this(new byte[6]) { }
        internal BdAddress(byte[] bytes) { this.bytes = bytes; }

        public override string ToString()
        {
            return string.Join(":", Module.Hex(bytes));
        }
    }

    public class le_conn_evt_st { }
    public class le_disconnect_st { }

    public class ChironDevice
    {
        public string Name { get; set; }
        public int DeviceAddress { get; set; }
        public int NumberOfWritableInWriteCycle { get; set; }
        public int MaximumBytesPerWriteCycle { get; set; }
        public int AddressBitLength { get; set; }
    }

    /// <summary>
    /// The simulated module: where it answers and what it tells.
    /// </summary>
    internal static class Module
    {
        public const int Rate = 115200;
        public const string Version = "PAN1026 (simulated)";
        public static readonly BdAddress Address = new BdAddress(new byte[] { 0x02, 0x80, 0x25, 0x00, 0x10, 0x26 });

        public static string Port
        {
            get { return Environment.GetEnvironmentVariable("CHIRON_PORT") ?? "COM3"; }
        }
        public static List<string> Hex(byte[] bytes)
        {
            return bytes.Select(b => b.ToString("X2")).ToList();
        }
        public static List<string> Values(params object[] values)
        {
            return values.Select(v => Convert.ToString(v)).ToList();
        }
    }

    public class ChironUart
    {
        internal bool IsOpen { get; private set; }

        public ChironError Check(string port, int rate)
        {
            if (port == Module.Port && rate == Module.Rate) return ChironError.Ok();
            return ChironError.Fail("No Chiron answers on " + port + " at " + rate + " baud.");
        }
        public ChironError Init(string port, int rate)
        {
            ChironError ce = Check(port, rate);
            IsOpen = ce.Code;
            return ce;
        }
        public void Close()
        {
            IsOpen = false;
        }
    }

    public class ChironHci
    {
        public delegate void fLogger(string prefix, string name, List<string> p, List<string> g, List<string> u);
        public event fLogger Logger;

        private readonly ChironDevice device;
        private ChironUart uart = null;

        public bool SupportsBle { get; private set; }

        public ChironHci(ChironDevice device)
        {
            this.device = device;
        }

        private bool Selected
        {
            get { return uart != null && uart.IsOpen; }
        }
        private void Log(string name, List<string> p, List<string> g)
        {
            if (Logger != null) Logger(device.Name, name, p, g, new List<string>());
        }

        public ChironError Select(ChironUart uart, out string version, out BdAddress address)
        {
            version = "";
            address = new BdAddress();
            if (uart == null || uart.IsOpen == false) return ChironError.Fail("Select: the UART is not open.");
            this.uart = uart;
            version = Module.Version;
            address = Module.Address;
            SupportsBle = true;
            Log("Select", Module.Values(device.Name), Module.Values(version, address));
            return ChironError.Ok();
        }
        public ChironError Init(BdAddress address)
        {
            if (Selected == false) return ChironError.Fail("HCI Init: no module is selected.");
            Log("Init", Module.Values(address), new List<string>());
            return ChironError.Ok();
        }
        public ChironError TCU_HCI_CUSTOM_COMMAND(byte[] command)
        {
            if (command == null || command.Length == 0) return ChironError.Fail("TCU_HCI_CUSTOM_COMMAND: the command is empty.");
            if (Selected == false) return ChironError.Fail("TCU_HCI_CUSTOM_COMMAND: no module is selected.");
            Log("TCU_HCI_CUSTOM_COMMAND", Module.Hex(command), new List<string>());
            return ChironError.Ok();
        }
    }

    public class ChironBle
    {
        public delegate void fLogger(string prefix, string name, List<string> p, List<string> g, List<string> u);
        public delegate void ConnectHandlerFunction(le_conn_evt_st e);
        public delegate void DisconnectHandlerFunction(le_disconnect_st e);
        public delegate void fError(string msg);
        public event fLogger Logger;
        public event ConnectHandlerFunction ConnectHandler;
        public event DisconnectHandlerFunction DisconnectHandler;
        public event fError ErrorHandler;

        private ChironUart uart = null;
        private bool connected = false;

        private bool Initialised
        {
            get { return uart != null && uart.IsOpen; }
        }
        private void Log(string name, List<string> p)
        {
            if (Logger != null) Logger("BLE", name, p, new List<string>(), new List<string>());
        }

        public ChironError Init(ChironUart uart, string manufacturerName, string deviceName)
        {
            if (uart == null || uart.IsOpen == false) return ChironError.Fail("BLE Init: the UART is not open.");
            this.uart = uart;
            Log("Init", Module.Values(manufacturerName, deviceName));
            return ChironError.Ok();
        }
        public ChironError TCU_MNG_CUSTOM_COMMAND(byte[] command)
        {
            if (command == null || command.Length == 0) return ChironError.Fail("TCU_MNG_CUSTOM_COMMAND: the command is empty.");
            if (Initialised == false) return ChironError.Fail("TCU_MNG_CUSTOM_COMMAND: the module is not initialised.");
            Log("TCU_MNG_CUSTOM_COMMAND", Module.Hex(command));
            return ChironError.Ok();
        }
        /// <summary>
        /// A simulated central connects as soon as advertising is on, and the link drops when
        /// advertising is switched off; both handlers run on the calling thread.
        /// </summary>
        public ChironError Advertise(bool enable, string name)
        {
            if (Initialised == false)
            {
                ChironError ce = ChironError.Fail("Advertise: the module is not initialised.");
                if (ErrorHandler != null) ErrorHandler(ce.Msg);
                return ce;
            }
            Log("Advertise", Module.Values(enable, name));
            if (enable && connected == false)
            {
                connected = true;
                if (ConnectHandler != null) ConnectHandler(new le_conn_evt_st());
            }
            else if (enable == false && connected)
            {
                connected = false;
                if (DisconnectHandler != null) DisconnectHandler(new le_disconnect_st());
            }
            return ChironError.Ok();
        }
    }
}
