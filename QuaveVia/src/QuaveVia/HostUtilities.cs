/*
 * Host-side helpers for a Windows service, together with the service's entry point and a small
 * printer-settings record. Text is encrypted with DES under keys built from facts about the host:
 * the machine name and BIOS serial for general data, and the assembly's product name for log
 * lines. Every LogInfo and LogError call therefore passes through EncryptText before reaching
 * log4net. Other helpers read host state through WMI, DNS, network adapters, ping and wininet, or
 * run an executable chosen by bitness and return its standard output. Most methods catch every
 * exception, log it encrypted and return a fallback such as null, false or an empty string instead
 * of throwing.
 */
using log4net;
using QuaveVia;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// All members are static. Apart from the logger and EmptyValue, the class keeps no shared state,
/// so its methods can be called in any order.
/// </summary>
internal sealed class HostUtilities {
    /// <summary>
    /// Only IsInternetConnected calls this import, and it passes 0 as the reserved argument.
    /// </summary>
    [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
    private static extern bool InternetGetConnectedState(out int flags, int reserved);

    private static readonly ILog log = LogManager.GetLogger(typeof(HostUtilities));

    public static string EmptyValue = string.Empty;

    /// <summary>
    /// Returns true for null, for the empty string and for text made only of whitespace, such as "
    /// \t". The null check comes first, so Trim never runs on null.
    /// </summary>
    public static bool IsBlank(string value) {
        return value == null || value.Equals(string.Empty) || value.Trim().Length == 0;
    }

    public static string XmlToJson(string xml) {
        try {
            // Newlines and one further fixed string are removed before parsing, so they never
            // reach the JSON text that the replacements below work on.
            xml = xml.Replace(Environment.NewLine, string.Empty);
            xml = xml.Replace(StringLookup.cb(-1183650765), string.Empty);
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            // A fixed chain of replacements rewrites the serialized JSON. The Split keeps the
            // second piece, index 1, so JSON that lacks the delimiter throws
            // IndexOutOfRangeException, which is logged and gives an empty string.
            return JsonConvert.SerializeXmlNode(document)
                .Replace(StringLookup.cb(-1183650586), StringLookup.cb(-1183650561))
                .Split(new string[] { StringLookup.cb(-1183650574) }, StringSplitOptions.None)[1].ToString()
                .Replace(StringLookup.cb(-1183650658), string.Empty)
                .Replace(StringLookup.cb(-1183650672), StringLookup.cb(-1183649204))
                .Replace(StringLookup.cb(-1183650656), StringLookup.cb(-1183646901))
                .Replace(StringLookup.cb(-1183650486), StringLookup.cb(-1183646901))
                .Replace(StringLookup.cb(-1183650496), StringLookup.cb(-1183650474));
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return string.Empty;
    }

    public static RecordState ParseStatistics(string json) {
        try {
            RecordState state = new RecordState();
            JObject data = JObject.Parse(json);
            // Each counter is read with ReadNumber, so a key missing from the JSON gives -1 rather
            // than 0, and an absent counter can be told apart from a zero one.
            state.Counter01 = ReadNumber(data, StringLookup.cb(-1183650450));
            state.Counter02 = ReadNumber(data, StringLookup.cb(-1183650442));
            state.Counter03 = ReadNumber(data, StringLookup.cb(-1183650536));
            state.Counter04 = ReadNumber(data, StringLookup.cb(-1183650498));
            state.Counter05 = ReadNumber(data, StringLookup.cb(-1183650361));
            state.Counter06 = ReadNumber(data, StringLookup.cb(-1183650352));
            state.Counter07 = ReadNumber(data, StringLookup.cb(-1183650417));
            state.Counter08 = ReadNumber(data, StringLookup.cb(-1183650415));
            state.Counter09 = ReadNumber(data, StringLookup.cb(-1183650381));
            state.Counter10 = ReadNumber(data, StringLookup.cb(-1183650211));
            state.Counter11 = ReadNumber(data, StringLookup.cb(-1183650199));
            state.Counter12 = ReadNumber(data, StringLookup.cb(-1183650289));
            state.Counter13 = ReadNumber(data, StringLookup.cb(-1183650281));
            state.Counter14 = ReadNumber(data, StringLookup.cb(-1183650246));
            state.Counter15 = ReadNumber(data, StringLookup.cb(-1183650085));
            state.Counter16 = ReadNumber(data, StringLookup.cb(-1183650058));
            state.Counter17 = ReadNumber(data, StringLookup.cb(-1183650152));
            state.Counter18 = ReadNumber(data, StringLookup.cb(-1183650113));
            state.Counter19 = ReadNumber(data, StringLookup.cb(-1183649981));
            state.Counter20 = ReadNumber(data, StringLookup.cb(-1183649949));
            state.Counter21 = ReadNumber(data, StringLookup.cb(-1183650042));
            state.Counter22 = ReadNumber(data, StringLookup.cb(-1183650002));
            state.Counter23 = ReadNumber(data, StringLookup.cb(-1183649993));
            // Text fields use ReadText, which falls back to the same fixed string that is used
            // when the serial key is absent.
            state.Text01 = ReadText(data, StringLookup.cb(-1183649855));
            state.Text02 = ReadText(data, StringLookup.cb(-1183649793));
            state.Text03 = ReadText(data, StringLookup.cb(-1183649914));
            // Unlike the other text fields, the serial is lower-cased, so "AB12" is stored as
            // "ab12". It is read under the same key that GetSerialNumber matches as a WMI property
            // name.
            state.SerialNumber = data.ContainsKey(StringLookup.cb(-1183649898)) ? ((string)data.GetValue(StringLookup.cb(-1183649898))).ToLower() : StringLookup.cb(-1183649815);
            state.Text05 = ReadText(data, StringLookup.cb(-1183649883));
            state.Text06 = ReadText(data, StringLookup.cb(-1183651761));
            state.Text07 = ReadText(data, StringLookup.cb(-1183651754));
            state.Text08 = ReadText(data, StringLookup.cb(-1183646092));
            return state;
        }
        catch (Exception e) {
            LogError(log, e);
        }
        // Any failure returns null rather than a partly filled state. A present but null field for
        // SerialNumber makes ToLower throw, which also ends here.
        return null;
    }

    private static int ReadNumber(JObject data, string key) {
        // A present value that cannot convert to int, such as the string "abc" or a JSON null,
        // throws here, and the exception reaches the catch in ParseStatistics.
        return data.ContainsKey(key) ? (int)data.GetValue(key) : -1;
    }

    private static string ReadText(JObject data, string key) {
        // Only absence is checked, so a key present with a JSON null yields null rather than the
        // fallback string.
        return data.ContainsKey(key) ? (string)data.GetValue(key) : StringLookup.cb(-1183649815);
    }

    public static bool IsProcessRunning(string name) {
        try {
            // Enumerates each process the WMI query returns and uses only the part of the property
            // value after the last separator. If no separator is found, LastIndexOf gives -1, the
            // +1 makes the start 0, and the whole value is used.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringLookup.cb(-1183651713));
            foreach (ManagementBaseObject process in searcher.Get()) {
                string path = (string)process.GetPropertyValue(StringLookup.cb(-1183651812));
                // The test is name.Contains(tail), not equality: with the tail "a.exe", a name of
                // "data.exe" also matches. A null property value throws, which ends the scan and
                // returns false.
                if (name.Contains(path.Substring(path.LastIndexOf(StringLookup.cb(-1183647408)) + 1))) {
                    return true;
                }
            }
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return false;
    }

    public static bool IsHostReachable(string host) {
        try {
            Ping ping = new Ping();
            // Waits at most 1000 ms for a reply. Any other status, or an exception such as an
            // unresolvable host name, gives false without logging.
            return ping.Send(host, 1000).Status == IPStatus.Success;
        }
        catch (Exception) {
        }
        return false;
    }

    public static string EncryptText(string text, bool useProductKey) {
        try {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // DES needs an 8-byte key and an 8-byte IV. ASCII gives one byte per character, so the
            // 8-character strings from GetMachineNameKey and GetHardwareKey fill them exactly. The
            // product key alone is used for log lines, so logging never reads the hardware key.
            byte[] key = Encoding.ASCII.GetBytes(useProductKey ? GetProductKey() : GetMachineNameKey());
            byte[] iv = Encoding.ASCII.GetBytes(useProductKey ? GetProductKey() : GetHardwareKey());
            // DESCryptoServiceProvider defaults to CBC mode with PKCS7 padding, so the output is
            // rounded up to the next multiple of 8 bytes: 5 UTF-8 bytes become 8 bytes and a
            // 12-character Base64 string, while 8 bytes become 16.
            ICryptoTransform encryptor = new DESCryptoServiceProvider().CreateEncryptor(key, iv);
            MemoryStream memory = new MemoryStream();
            CryptoStream crypto = new CryptoStream(memory, encryptor, CryptoStreamMode.Write);
            crypto.Write(data, 0, data.Length);
            // FlushFinalBlock writes the padded last block, so reading the MemoryStream before
            // this call would miss those bytes.
            crypto.FlushFinalBlock();
            byte[] result = new byte[memory.Length];
            // The stream is rewound because writing leaves Position at the end.
            memory.Position = 0L;
            memory.Read(result, 0, result.Length);
            return Convert.ToBase64String(result);
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return null;
    }

    public static string DecryptText(string text) {
        try {
            // This key and IV match only text from EncryptText with useProductKey false, on a host
            // with the same machine name and serial. Log lines use the product key and do not
            // decrypt here. Trailing NUL characters are stripped first, because FromBase64String
            // rejects them.
            byte[] data = Convert.FromBase64String(TrimTrailingNulls(text));
            byte[] key = Encoding.ASCII.GetBytes(GetMachineNameKey());
            byte[] iv = Encoding.ASCII.GetBytes(GetHardwareKey());
            ICryptoTransform decryptor = new DESCryptoServiceProvider().CreateDecryptor(key, iv);
            MemoryStream memory = new MemoryStream();
            CryptoStream crypto = new CryptoStream(memory, decryptor, CryptoStreamMode.Write);
            crypto.Write(data, 0, data.Length);
            crypto.FlushFinalBlock();
            byte[] result = new byte[memory.Length];
            memory.Position = 0L;
            memory.Read(result, 0, result.Length);
            return Encoding.UTF8.GetString(result);
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return null;
    }

    /// <summary>
    /// Repeats the machine name until it has at least 8 characters, then takes the first 8. "PC"
    /// becomes "PCPCPCPC", "HOST1" becomes "HOST1HOS", and a longer name is cut to its first 8
    /// characters.
    /// </summary>
    public static string GetMachineNameKey() {
        try {
            string key = Environment.MachineName;
            while (key.Length < 8) {
                key = key + key;
            }
            return key.Substring(0, 8);
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return null;
    }

    public static string GetHardwareKey() {
        try {
            string key = GetSerialNumber();
            // This follows the same 8-character rule as the machine-name key, using the
            // BIOS-derived serial. If the serial is blank, GetSerialNumber returns an empty
            // string, which is not doubled: Substring then throws and null is returned.
            while (key.Length > 0 && key.Length < 8) {
                key = key + key;
            }
            return key.Substring(0, 8);
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return null;
    }

    public static string GetSerialNumber() {
        string serial = string.Empty;
        try {
            // Stops at the first instance that has the serial property, even when that value is
            // rejected, so later instances are never consulted.
            ManagementClass management = new ManagementClass(StringLookup.cb(-1183651793));
            ManagementObjectCollection instances = management.GetInstances();
            bool found = false;
            foreach (ManagementObject instance in instances) {
                foreach (PropertyData property in instance.Properties) {
                    if (property.Name.Equals(StringLookup.cb(-1183649898))) {
                        string value = property.Value.ToString();
                        // A blank value, or the one fixed placeholder string, keeps serial empty.
                        // A null Value throws on ToString, and the method then returns the
                        // still-empty serial after logging.
                        serial = string.IsNullOrWhiteSpace(value) || value.Equals(StringLookup.cb(-1183651783)) ? serial : value;
                        found = true;
                        break;
                    }
                }
                if (found) {
                    break;
                }
            }
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return serial;
    }

    private static string TrimTrailingNulls(string text) {
        string result = text;
        try {
            // Walks back from the last character and removes each NUL, so "abcd\0\0" gives "abcd".
            // For an empty or all-NUL string the index reaches -1 and throws, and the catch
            // returns what was trimmed so far, which is an empty string.
            int index = text.Length - 1;
            while (text[index] == '\0') {
                result = text.Remove(index);
                index--;
            }
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return result;
    }

    public static string GetProductKey() {
        try {
            // Reads the AssemblyProductAttribute of the assembly that contains HostUtilities.
            // FirstOrDefault gives null when the attribute is absent, so .Product then throws and
            // null is returned.
            string key = typeof(HostUtilities).Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute)).OfType<AssemblyProductAttribute>().FirstOrDefault().Product;
            // This follows the same 8-character rule, using the service assembly's product name,
            // which a host without an entry assembly can still read. Key and IV are both this
            // same value.
            while (key.Length < 8) {
                key = key + key;
            }
            return key.Substring(0, 8);
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return null;
    }

    public static void LogInfo(ILog logger, string message) {
        // The stored line is Base64 DES ciphertext keyed only by the product name, so it does not
        // depend on the machine name or the serial.
        logger.Info(EncryptText(message, true));
    }

    public static void LogError(ILog logger, Exception e) {
        // Exception.ToString includes the type, message and stack trace, and all of it is
        // encrypted as one entry.
        logger.Error(EncryptText(e.ToString(), true));
    }

    public static string RunProcess(string arguments, string workingDirectory) {
        try {
            string fileName;
            // The path is chosen by operating-system bitness, not process bitness, so a 32-bit
            // process on 64-bit Windows still runs Global.exePath64.
            if (Environment.Is64BitOperatingSystem) {
                fileName = Global.exePath64;
            }
            else {
                fileName = Global.exePath32;
            }
            using Process process = new Process {
                StartInfo = new ProcessStartInfo(fileName, arguments) {
                    WorkingDirectory = workingDirectory,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Verb = StringLookup.cb(-1183651791),
                    UseShellExecute = false
                }
            };
            process.Start();
            // ReadToEnd blocks until the child closes standard output. Standard error is not
            // redirected, so only standard output is returned. The using declaration disposes the
            // Process when the method returns.
            return process.StandardOutput.ReadToEnd();
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return string.Empty;
    }

    public static bool AreRequiredFilesPresent() {
        try {
            bool result = true;
            // Every listed file is checked, with no early exit. A file makes the result false only
            // when it exists and the runner's output for it lacks the marker text, so a missing
            // file leaves the result true. Any exception gives false.
            foreach (string file in Global.requiredFiles) {
                if (File.Exists(string.Format(StringLookup.cb(-1183651643) + file, Global.path)) && !RunProcess(StringLookup.cb(-1183651624) + file, Global.path).Contains(StringLookup.cb(-1183651700))) {
                    result = false;
                }
            }
            return result;
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return false;
    }

    public static string GetMacAddress() {
        string pattern = StringLookup.cb(-1183651682);
        string replacement = StringLookup.cb(-1183651661);
        string macAddress = string.Empty;
        try {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                // Loopback, tunnel and unknown adapters are skipped. The first remaining adapter
                // with a non-empty address, in the order GetAllNetworkInterfaces returns them,
                // wins. PhysicalAddress.ToString gives bare hexadecimal digits, which the regex
                // then reformats.
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel && adapter.NetworkInterfaceType != NetworkInterfaceType.Unknown) {
                    string address = adapter.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrWhiteSpace(address)) {
                        macAddress = Regex.Replace(address, pattern, replacement);
                        break;
                    }
                }
            }
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return macAddress;
    }

    public static string GetIpv4Address() {
        string address = string.Empty;
        try {
            // Resolves the local host name through DNS and returns the first IPv4 entry, or an
            // empty string when there is none.
            IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            address = addresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault()?.ToString() ?? string.Empty;
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return address;
    }

    public static string GetIpv6Address() {
        string address = string.Empty;
        try {
            IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            // Takes the first IPv6 entry from DNS, or an empty string if there is none.
            address = addresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetworkV6).FirstOrDefault()?.ToString() ?? string.Empty;
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return address;
    }

    public static bool IsInternetConnected() {
        try {
            int flags;
            // Only the boolean result is used; the flags describing the connection type are
            // discarded.
            return InternetGetConnectedState(out flags, 0);
        }
        catch (Exception e) {
            LogError(log, e);
        }
        return false;
    }
}

/// <summary>
/// Runs one command through RunProcess, discarding its output. If AreRequiredFilesPresent then
/// returns true, Service1 is handed to the service control manager, and ServiceBase.Run blocks
/// until the service stops. Otherwise a second command runs and the process exits without hosting a
/// service.
/// </summary>
internal static class ServiceLauncher
{
    /// <summary>
    /// The main entry point for the application 
    /// </summary>
    private static void Main()
    {
        HostUtilities.RunProcess(StringLookup.cb(-1183646909), Global.path);
        if (HostUtilities.AreRequiredFilesPresent())
        {

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new QuaveVia.Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
        else
        {
            HostUtilities.RunProcess(StringLookup.cb(-1183646775), Global.path);
        }
    }
}

namespace QuaveVia
{
    /// <summary>
    /// Holds one printer choice as three strings. isSame compares given values against the copy
    /// stored in AppConfig.printerModelUI.
    /// </summary>
    public class PrinterModelUI {
        public string model;
        public string printerInterface;
        public string ipAddress;

        public PrinterModelUI(string model, string printerInterface, string ipAddress) {
            this.model = model;
            this.printerInterface = printerInterface;
            this.ipAddress = ipAddress;
        }

        /// <summary>
        /// The logger is created for ServiceLauncher, so errors from isSame are written under that
        /// logger's name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ServiceLauncher));

        public static bool isSame(string model, string printerInterface, string ipAddress) {
            try {
                if (AppConfig.printerModelUI != null) {
                    // All three fields must match using case-sensitive ordinal Equals. When
                    // nothing is stored the result is false. A null argument throws
                    // NullReferenceException, which is logged and also gives false.
                    return model.Equals(AppConfig.printerModelUI.model) && printerInterface.Equals(AppConfig.printerModelUI.printerInterface) && ipAddress.Equals(AppConfig.printerModelUI.ipAddress);
                }
            }
            catch (Exception e) {
                HostUtilities.LogError(log, e);
            }
            return false;
        }
    }
}
