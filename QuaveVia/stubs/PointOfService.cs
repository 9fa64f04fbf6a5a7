// Stand-in for POS for .NET (Microsoft.PointOfService), which no package registry serves: one
// simulated receipt printer with the members the service calls. It keeps its own open, claimed and
// enabled state, refuses what the UnifiedPOS contract refuses, appends what it prints to a text
// file in the temp folder and answers statistics from its own counts.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.PointOfService
{
    public static class DeviceType
    {
        public const string PosPrinter = "PosPrinter";
    }

    public enum ControlState { Closed, Idle, Busy, Error }

    public enum MapMode { Dots, Twips, English, Metric }

    public enum PrinterStation { None, Journal, Receipt, Slip }

    public enum HealthCheckLevel { Internal, External, Interactive }

    public enum StatisticCategories { All, Upos, Manufacturer }

    public enum ErrorCode { Closed, Claimed, NotClaimed, Disabled, Illegal, NoHardware }

    public class PosControlException : Exception
    {
        public ErrorCode ErrorCode { get; private set; }

        public PosControlException(string message, ErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// One installed device with the counts it keeps across opens.
    /// </summary>
    public sealed class DeviceInfo
    {
        public string Type { get; private set; }
        public string[] LogicalNames { get; private set; }
        internal readonly string OutputFile;
        /// <summary>
        /// This starts when the device entry is created, not at Open, and HoursPoweredCount reads
        /// whole hours from it.
        /// </summary>
        internal readonly Stopwatch PoweredFor = Stopwatch.StartNew();
        internal object ClaimedBy;
        internal int LinesPrinted;
        internal int CharactersPrinted;
        internal int HealthChecks;

        internal DeviceInfo(string type, string logicalName)
        {
            Type = type;
            LogicalNames = new[] { logicalName };
            // Every instance of this device appends to this one file, named after the logical
            // name.
            OutputFile = Path.Combine(Path.GetTempPath(), logicalName + ".txt");
        }
    }

    public sealed class PosExplorer
    {
        /// <summary>
        /// One shared entry for all explorers, so separate PosPrinter instances contend for the
        /// same claim and add to the same counters.
        /// </summary>
        private static readonly DeviceInfo[] installed = { new DeviceInfo(DeviceType.PosPrinter, DeviceType.PosPrinter) };
        /// <summary>
        /// This stays empty until Refresh, so GetDevice returns null before it.
        /// </summary>
        private DeviceInfo[] devices = new DeviceInfo[0];

        public void Refresh()
        {
            devices = installed;
        }

        /// <summary>
        /// Null when no device of that type has that logical name.
        /// </summary>
        public DeviceInfo GetDevice(string type, string logicalName)
        {
            return devices.FirstOrDefault(d => d.Type == type && d.LogicalNames.Contains(logicalName));
        }

        public PosPrinter CreateInstance(DeviceInfo device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            return new PosPrinter(device);
        }
    }

    public class PosPrinter
    {
        private readonly DeviceInfo device;
        private bool enabled;

        internal PosPrinter(DeviceInfo device)
        {
            this.device = device;
        }

        public ControlState State { get; private set; } = ControlState.Closed;

        public bool Claimed
        {
            // Only the instance holding the claim reads as claimed, and only while it is open.
            get { return State != ControlState.Closed && device.ClaimedBy == this; }
        }

        public bool DeviceEnabled
        {
            get { return enabled; }
            set
            {
                // Enabling or disabling needs the claim, and Release sets enabled back to false.
                RequireClaimed();
                enabled = value;
            }
        }

        public bool RecLetterQuality { get; set; }

        public MapMode MapMode { get; set; }

        public void Open()
        {
            if (State != ControlState.Closed)
            {
                throw new PosControlException("Device is already open", ErrorCode.Illegal);
            }
            State = ControlState.Idle;
        }

        /// <summary>
        /// Waits up to timeout milliseconds for another instance to release the device.
        /// </summary>
        public void Claim(int timeout)
        {
            RequireOpen();
            // The deadline is taken before locking. With a timeout of 0 or less, Claim throws
            // Claimed at once while another instance holds the device.
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (device)
            {
                // This loops because PulseAll wakes every waiter and another may claim first, and
                // because Wait also returns when time runs out.
                while (device.ClaimedBy != null && device.ClaimedBy != this)
                {
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new PosControlException("Device is claimed by another instance", ErrorCode.Claimed);
                    }
                    Monitor.Wait(device, left);
                }
                // A repeat claim by the holder succeeds without waiting.
                device.ClaimedBy = this;
            }
        }

        public void Release()
        {
            RequireClaimed();
            enabled = false;
            lock (device)
            {
                device.ClaimedBy = null;
                Monitor.PulseAll(device);
            }
        }

        public void Close()
        {
            RequireOpen();
            if (Claimed)
            {
                // Release runs before State changes, because it needs the device open and claimed.
                Release();
            }
            State = ControlState.Closed;
        }

        public void PrintNormal(PrinterStation station, string data)
        {
            RequireEnabled();
            // Journal, Slip and None all throw Illegal.
            if (station != PrinterStation.Receipt)
            {
                throw new PosControlException("Only the receipt station is present", ErrorCode.Illegal);
            }
            Print(data);
        }

        /// <summary>
        /// An external check prints a test page; every level is counted.
        /// </summary>
        public string CheckHealth(HealthCheckLevel level)
        {
            RequireEnabled();
            device.HealthChecks++;
            if (level == HealthCheckLevel.External)
            {
                // The test page goes through Print, so its three lines and its characters add to
                // the statistics.
                Print("*** Test page ***\n" + device.LogicalNames[0] + "\n" + DateTime.Now + "\n");
            }
            return level + " health check: successful";
        }

        public string RetrieveStatistics(StatisticCategories category)
        {
            RequireEnabled();
            XElement equipment = new XElement("Equipment",
                new XElement("UnifiedPOSVersion", "1.14"),
                new XElement("DeviceCategory", new XAttribute("UPOS", "POSPrinter")),
                new XElement("ManufacturerName", "Simulated"),
                new XElement("ModelName", device.LogicalNames[0]),
                new XElement("SerialNumber", device.LogicalNames[0] + "-" + Environment.MachineName),
                new XElement("Interface", "Simulated"));
            XElement statistics = new XElement("UPOSStat", new XAttribute("version", "1.14"), equipment,
                Parameter("HoursPoweredCount", (int)device.PoweredFor.Elapsed.TotalHours),
                Parameter("ReceiptLinePrintedCount", device.LinesPrinted),
                Parameter("ReceiptCharacterPrintedCount", device.CharactersPrinted),
                Parameter("HealthCheckCount", device.HealthChecks));
            // The declaration is joined as text because the element's own ToString leaves it out.
            return new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + statistics;
        }

        private static XElement Parameter(string name, int value)
        {
            return new XElement("Parameter", new XElement("Name", name), new XElement("Value", value));
        }

        private void Print(string data)
        {
            File.AppendAllText(device.OutputFile, data);
            // This counts string characters, not bytes, and counts lines by '\n' only. Example:
            // "a\nbc" adds 4 characters and 1 line.
            device.CharactersPrinted += data.Length;
            device.LinesPrinted += data.Count(c => c == '\n');
        }

        private void RequireOpen()
        {
            if (State == ControlState.Closed)
            {
                throw new PosControlException("Device is closed", ErrorCode.Closed);
            }
        }

        /// <summary>
        /// Each check calls the one below it: enabled needs claimed, and claimed needs open. The
        /// first state that is missing decides the error code.
        /// </summary>
        private void RequireClaimed()
        {
            RequireOpen();
            if (!Claimed)
            {
                throw new PosControlException("Device is not claimed", ErrorCode.NotClaimed);
            }
        }

        private void RequireEnabled()
        {
            RequireClaimed();
            if (!enabled)
            {
                throw new PosControlException("Device is not enabled", ErrorCode.Disabled);
            }
        }
    }
}
