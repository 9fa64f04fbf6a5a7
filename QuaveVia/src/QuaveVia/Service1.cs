/*
 * Runs as a Windows service that waits for network connectivity and then loads the saved service
 * and printer settings. It writes an XML device profile for the configured printer, fetches key
 * data over HTTP, opens the printer through PosExplorer, registers its statistics record with
 * MqttClientManager and starts a watcher thread for it. All state is static and shared: m_Printer
 * is opened and closed under printerLock, and the keepRunning flags, detailsChanged and
 * invalidPassword are read and written by init, the watcher threads and other classes. Control
 * enters at OnStart and reaches init through a retry thread; watcher threads call init again when
 * the printer comes back, and OnStop clears the loop flags and closes everything. PrintText and
 * TestPrint each open the printer, use it and close it again.
 */
using log4net;
using System.Xml;

using Microsoft.PointOfService;
using Microsoft.CSharp.RuntimeBinder;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace QuaveVia
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Lets the static StopService reach the service instance; each construction overwrites it,
        /// and before any construction it is null, so StopService then throws a
        /// NullReferenceException that its own catch logs.
        /// </summary>
        private static Service1 singleton;
        public Service1()
        {
            InitializeComponent();
            singleton = this;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(Service1));

        /// <summary>
        /// The open POS printer, or null when none is open. connectToPrinter and closePrinter set
        /// and clear it while holding printerLock.
        /// </summary>
        public static PosPrinter m_Printer = null;
        /// <summary>
        /// Each watcher thread sets its own reference back to null when its loop ends, so a
        /// non-null value means a watcher is still alive and blocks starting a second one.
        /// </summary>
        private static Thread networkMonitorThread;
        private static Thread usbMonitorThread;
        private static Thread backgroundThread;
        /// <summary>
        /// Monitor locks are re-entrant, so PrintText and TestPrint can hold this lock and still
        /// call connectToPrinter and closePrinter, which take it again on the same thread.
        /// </summary>
        private static readonly object printerLock = new object();
        /// <summary>
        /// Loop conditions for the USB and network watchers, checked once per pass; OnStop clears
        /// both, and init clears the flag of whichever interface it is not watching.
        /// </summary>
        public static bool keepRunningUSBMT = true;
        public static bool keepRunningNetworkMT = true;
        /// <summary>
        /// When true, HTTPRequestAsync sends a new request even if key data is already cached; it
        /// is reset to false just before the request.
        /// </summary>
        public static bool detailsChanged = false;
        /// <summary>
        /// Set when the server answers with one of the two rejection strings; while it stays set
        /// and detailsChanged is false, HTTPRequestAsync returns false without contacting the
        /// server.
        /// </summary>
        public static bool invalidPassword = false;
        private static bool running = true;
        /// <summary>
        /// Gives static code, such as other classes, a way to stop the service; any exception from
        /// Stop is logged instead of propagating.
        /// </summary>
        public static void StopService()
        {
            try
            {
                singleton.Stop();
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
        }
        protected override void OnStart(string[] args)
        {
            // Applies process-wide, so every HttpClient created later in HTTPRequestAsync
            // negotiates TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; 
            // log4net has to be configured before the first log call, which comes on the next
            // line.
            log4net.Config.XmlConfigurator.Configure();
            HostUtilities.LogInfo(log, "Starting POS Printer Service 1.0.11");
            // The pipe listener starts before init, so commands and status messages can pass while
            // the service is still waiting for connectivity.
            PipeCommandService.StartListening();
            // init runs on a separate thread so OnStart returns promptly, as the service control
            // manager expects.
            startInitThread();
        }
        private void startInitThread()
        {
            // Only network connectivity is tested here; the printer itself is opened later inside
            // init. After a logged exception the loop retries immediately, without the 5-second
            // sleep.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        if (HostUtilities.IsInternetConnected())
                        {
                            HostUtilities.LogInfo(log, "Printer Connected, Init Service...");
                            // init is async void, so this call returns at init's first await and
                            // the loop breaks then; exceptions inside init are caught by init
                            // itself, not by this catch.
                            Service1.init();
                            break;
                        }
                        else
                        {
                            HostUtilities.LogInfo(log, "Printer Not Connected, retrying in 5 secs");
                            Thread.Sleep(5000);
                        }
                    }
                    catch (Exception e)
                    {
                        HostUtilities.LogError(log, e);
                    }
                }
            }).Start();
        }
        /// <summary>
        /// The watcher loops see the cleared flags only at their next check, up to about 5 seconds
        /// later, so they can still be inside a pass while the pipe, log connection and printer are
        /// shut down below.
        /// </summary>
        protected override void OnStop()
        {
            HostUtilities.LogInfo(log, "Service Stopping..");
            MqttClientManager.StopClient(null);
            keepRunningNetworkMT = false;
            keepRunningUSBMT = false;
            PipeCommandService.StopListening();
            LogHelper.CloseConnection();
            closePrinter();
        }
        /// <summary>
        /// Releases the claim only when the device is open and claimed, always attempts Close, and
        /// nulls m_Printer in finally even when Release or Close throws, so the next
        /// connectToPrinter starts from scratch. Does nothing when m_Printer is already null.
        /// </summary>
        public static void closePrinter()
        {
            lock (printerLock)
            {
                HostUtilities.LogInfo(log, "Closing Printer");
                if (m_Printer != null)
                {
                    try
                    {
                        if (m_Printer.State != ControlState.Closed)
                        {
                            if (m_Printer.Claimed)
                            {
                                m_Printer.Release();
                            }
                        }
                        m_Printer.Close();
                    }
                    catch (Exception e)
                    {
                        HostUtilities.LogError(log, e);
                    }
                    finally
                    {
                        m_Printer = null;
                    }
                }
            }
        }
        /// <summary>
        /// The logical name looked up here is DeviceType.PosPrinter, the same value
        /// writePrinterConfig writes as the device's logical name, so the profile it produces is
        /// the one found. Returns false after logging on any failure.
        /// </summary>
        public static bool connectToPrinter()
        {
            lock (printerLock)
            {
                string PrinterName = DeviceType.PosPrinter;
                try
                {
                    if (m_Printer != null)
                    {
                        // An instance left over from an earlier connection is closed first, so two
                        // opens of the same device never overlap.
                        closePrinter();
                    }
                    HostUtilities.LogInfo(log, "Connecting to Printer: ");
                    PosExplorer posExplorer = new PosExplorer();
                    // Re-enumerates the installed devices before the lookup, so a profile
                    // rewritten since the explorer last looked is picked up.
                    posExplorer.Refresh();
                    DeviceInfo deviceInfo = posExplorer.GetDevice(DeviceType.PosPrinter, PrinterName);
                    m_Printer = (PosPrinter)posExplorer.CreateInstance(deviceInfo);
                    m_Printer.Open();
                    // Waits up to 5000 ms for exclusive access. If the claim fails or anything
                    // before it throws, m_Printer may still hold a partly opened instance; the
                    // next connectToPrinter or closePrinter closes it.
                    m_Printer.Claim(5000);
                    m_Printer.DeviceEnabled = true;
                    m_Printer.RecLetterQuality = true;
                    // Metric map mode gives dimension properties and arguments in hundredths of a
                    // millimetre.
                    m_Printer.MapMode = MapMode.Metric;
                    return true;
                }
                catch (Exception e)
                {
                    HostUtilities.LogError(log, e);
                }
                return false;
            }
        }
        /// <summary>
        /// Runs the whole start-up path: storage folder, saved settings, device profile, HTTP key
        /// check, printer connection, MQTT registration and watcher start. Every exit, including
        /// the early returns and exceptions, ends in the finally that closes the printer. It is
        /// called by the start-up thread and again by each watcher when the printer reappears.
        /// </summary>
        public static async void init()
        {
            try
            {
                HostUtilities.LogInfo(log, StringLookup.Get(-1183652530));
                bool storageReady = false;
                // Up to three immediate attempts with no delay between them; if all fail, init
                // returns and the finally still runs.
                for (int i = 0; i < 3; i++)
                {
                    if (LogHelper.InitStorageFolder())
                    {
                        storageReady = true;
                        break;
                    }
                }
                if (!storageReady)
                {
                    HostUtilities.LogInfo(log, "Failed to create Temp folder for logs!!");
                    return;
                }
                // Copied into AppConfig only when no service config is saved yet, so a saved
                // config always takes precedence. Members are read by name at run time; a missing
                // member throws a RuntimeBinderException, which the outer catch logs.
                object serviceData = LogHelper.ReadRecNumber();
                if (serviceData != null && AppConfig.GetServiceConfig() == null)
                {
                    AppConfig.SaveServiceDetails(
                        Convert.ToString(readMember(serviceData, StringLookup.Get(-1183648139))),
                        Convert.ToString(readMember(serviceData, "password")),
                        Convert.ToString(readMember(serviceData, StringLookup.Get(-1183648209))),
                        Convert.ToString(readMember(serviceData, StringLookup.Get(-1183648224))),
                        Convert.ToString(readMember(serviceData, StringLookup.Get(-1183648051))),
                        Convert.ToString(readMember(serviceData, StringLookup.Get(-1183648038))));
                    AppConfig.SaveServiceData(Convert.ToString(readMember(serviceData, StringLookup.Get(-1183648038))));
                    PipeCommandService.SendServiceDetails();
                }
                object printerSettings = LogHelper.ReadSession();
                // Printer settings are taken from the session only when none are loaded yet, so
                // settings already in AppConfig are kept.
                if (printerSettings != null && AppConfig.printerModelUI == null)
                {
                    AppConfig.printerModelUI = new PrinterModelUI(
                        Convert.ToString(readMember(printerSettings, StringLookup.Get(-1183647857))),
                        Convert.ToString(readMember(printerSettings, StringLookup.Get(-1183647869))),
                        Convert.ToString(readMember(printerSettings, StringLookup.Get(-1183647830))));
                }
                // Both the service config and the printer settings are required for everything
                // below; without either, init logs and stops here.
                if (AppConfig.printerModelUI == null || AppConfig.GetServiceConfig() == null)
                {
                    HostUtilities.LogInfo(log, StringLookup.Get(-1183652496));
                    return;
                }
                // The && short-circuits: the profile is written only if the address check passes,
                // and the HTTP step below runs only if both succeed.
                bool httpSuccess = checkPrinterAddress() && writePrinterConfig();
                if (httpSuccess)
                {
                    // Callers do not wait for this await, since init is async void; the rest of
                    // init, including the finally, runs once the request finishes.
                    httpSuccess = await HTTPRequestAsync();
                }
                if (httpSuccess)
                {
                    // One background thread is enough, however often init runs, and it does not
                    // keep the process alive after the service stops.
                    if (backgroundThread == null)
                    {
                        backgroundThread = new Thread(keepRunningInBackground) { IsBackground = true };
                        backgroundThread.Start();
                    }
                    // The statistics come back as XML, are converted to JSON and parsed into a
                    // RecordState whose lower-cased serial number is the key for the MQTT device
                    // table and the watcher.
                    if (connectToPrinter())
                    {
                        var status = m_Printer.RetrieveStatistics(StatisticCategories.All);
                        HostUtilities.LogInfo(log, "Printer Status: " + status.ToString());
                        RecordState printerRecord = HostUtilities.ParseStatistics(HostUtilities.XmlToJson(status));
                        // Removing an existing entry first means a repeated init, for example
                        // after a reconnect, replaces the record for this serial instead of adding
                        // a second one.
                        if (MqttClientManager.Devices.ContainsKey(printerRecord.SerialNumber.ToLower()))
                        {
                            MqttClientManager.Devices.Remove(printerRecord.SerialNumber.ToLower());
                        }
                        MqttClientManager.Devices.Add(printerRecord.SerialNumber.ToLower(), printerRecord);
                        MqttClientManager.ConnectClient(printerRecord.SerialNumber.ToLower());
                        // The interface is compared with the same lookup value that
                        // writePrinterConfig treats as USB; a match starts the USB watcher and
                        // stops the network one, anything else does the reverse.
                        if (AppConfig.printerModelUI.printerInterface.ToLower().Equals(StringLookup.Get(-1183652844)))
                        {
                            startUsbMonitor(printerRecord.SerialNumber.ToLower());
                            keepRunningNetworkMT = false;
                        }
                        else
                        {
                            startNetworkMonitor(printerRecord.SerialNumber.ToLower());
                            keepRunningUSBMT = false;
                        }
                    }
                }
                else
                {
                    HostUtilities.LogInfo(log, "HTTP Request Failed.");
                }
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
                // Only an exact match of the lower-cased message triggers the notice over the
                // pipe; other errors are just logged.
                if (e.Message.ToLower().Equals("service key is invalid"))
                {
                    PipeCommandService.SendValue("Invalid Service Key");
                }
            }
            finally
            {
                // The printer is closed after every init, so it is not held between runs;
                // PrintText and TestPrint reopen it when needed.
                Service1.closePrinter();
            }
        }
        /// <summary>
        /// Builds a runtime-binder call site that reads the named member as C# would for a dynamic
        /// value, with Service1 as the accessibility context. For example, readMember(serviceData,
        /// "password") behaves like ((dynamic)serviceData).password and throws a
        /// RuntimeBinderException when the member does not exist.
        /// </summary>
        private static object readMember(object source, string memberName)
        {
            CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(Service1),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, source);
        }
        /// <summary>
        /// Starts at most one network watcher; a call while one is running does nothing. Each pass
        /// tests the printer's IP address and then sleeps 5 seconds.
        /// </summary>
        private static void startNetworkMonitor(string PrinterID)
        {
            if (Service1.networkMonitorThread == null)
            {
                // Set again before starting, because an earlier init may have cleared it when the
                // USB interface was in use.
                keepRunningNetworkMT = true;
                HostUtilities.LogInfo(log, "Asking MT to cache Printer");
                networkMonitorThread = new Thread(() =>
                {
                    // cachedOnce makes the teardown (stop the MQTT client, close the printer) run
                    // once per outage instead of on every unreachable pass.
                    bool cachedOnce = false;
                    while (keepRunningNetworkMT)
                    {
                        try
                        {
                            bool reachable = HostUtilities.IsHostReachable(AppConfig.printerModelUI.ipAddress);
                            if (!reachable && !cachedOnce)
                            {
                                HostUtilities.LogInfo(log, "Network Printer Not Available");
                                MqttClientManager.IsReconnecting = false;
                                MqttClientManager.StopClient(PrinterID);
                                Service1.closePrinter();
                                cachedOnce = true;
                            }
                            else
                            {
                                // While a reconnect is in progress, init is not re-entered. Each
                                // pass with the host reachable and no reconnect in progress calls
                                // init again; passes during an outage do nothing.
                                if (reachable && !MqttClientManager.IsReconnecting)
                                {
                                    HostUtilities.LogInfo(log, "Network Printer Found.. Reinitializing");
                                    Service1.init();
                                    cachedOnce = false;
                                }
                            }
                            // The sleep is inside the try, so a pass that throws skips it and the
                            // loop retries at once.
                            System.Threading.Thread.Sleep(5000);
                        }
                        catch (Exception e)
                        {
                            HostUtilities.LogError(log, e);
                        }
                    }
                    // Cleared after the loop ends so a later call can start a new watcher.
                    networkMonitorThread = null;
                });
                networkMonitorThread.Start();
            }
        }
        /// <summary>
        /// Looks up a name from an XML file and watches for a process of that name; if no profiles
        /// node matches, no watcher starts. A matching node lacking the looked-up attribute throws,
        /// which the outer catch logs, and no watcher starts then either.
        /// </summary>
        private static void startUsbMonitor(string PrinterID)
        {
            try
            {
                if (Service1.usbMonitorThread == null)
                {
                    string PrinterName = string.Empty;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(StringLookup.Get(-1183652316));
                    // Every profiles child of the root is checked and the last match wins.
                    foreach (XmlNode node in doc.DocumentElement.SelectNodes("profiles"))
                    {
                        if (StringLookup.Get(-1183652212).Equals(node.Attributes[StringLookup.Get(-1183652193)].Value))
                        {
                            PrinterName = node.Attributes[StringLookup.Get(-1183647109)].Value;
                        }
                    }
                    if (!String.IsNullOrEmpty(PrinterName))
                    {
                        keepRunningUSBMT = true;
                        HostUtilities.LogInfo(log, "Asking MT to cache USB Printer");
                        usbMonitorThread = new Thread(() =>
                        {
                            bool cachedOnce = false;
                            while (keepRunningUSBMT)
                            {
                                try
                                {
                                    // The process check here plays the part that the
                                    // host-reachability check plays in the network watcher, with
                                    // the same once-per-outage teardown.
                                    bool processRunning = HostUtilities.IsProcessRunning(PrinterName);
                                    if (!processRunning && !cachedOnce)
                                    {
                                        HostUtilities.LogInfo(log, "USB Printer Not Available");
                                        MqttClientManager.IsReconnecting = false;
                                        MqttClientManager.StopClient(PrinterID);
                                        Service1.closePrinter();
                                        cachedOnce = true;
                                    }
                                    else
                                    {
                                        // Besides the process running and no reconnect in
                                        // progress, the configured interface must still be USB, so
                                        // after a switch to a network printer this watcher stops
                                        // re-running init.
                                        if (processRunning && !MqttClientManager.IsReconnecting && AppConfig.printerModelUI.printerInterface.ToLower().Equals(StringLookup.Get(-1183652844)))
                                        {
                                            HostUtilities.LogInfo(log, "USB Printer Found.. Reinitializing");
                                            Service1.init();
                                            cachedOnce = false;
                                        }
                                    }
                                    System.Threading.Thread.Sleep(5000);
                                }
                                catch (Exception e)
                                {
                                    HostUtilities.LogError(log, e);
                                }
                            }
                            // Cleared after the loop ends so a later call can start a new watcher.
                            usbMonitorThread = null;
                        });
                        usbMonitorThread.Start();
                    }
                }
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
        }


        /// <summary>
        /// Returns true at once when a key and printer data are cached and details are unchanged,
        /// and returns false at once when details are unchanged and the last answer was a
        /// rejection. Otherwise it clears detailsChanged and posts the credentials. Only the
        /// response body decides success. A missing service key, or any exception, gives false.
        /// </summary>
        public static async Task<bool> HTTPRequestAsync()
        {
            try
            {
                if (!String.IsNullOrEmpty(AppConfig.GetServiceConfig().key)
                    && !Service1.detailsChanged
                    && !String.IsNullOrEmpty(AppConfig.GetPrinterData()))
                {
                    return true;
                }
                else if (!Service1.detailsChanged && Service1.invalidPassword)
                {
                    return false;
                }
                Service1.detailsChanged = false;
                using HttpClient client = new HttpClient();

                if (!String.IsNullOrEmpty(AppConfig.GetServiceConfig().serviceKey))
                {
                    JObject jsonObj = new JObject();
                    // Base64 is applied twice; for example "ab" becomes "YWI=" and then
                    // "WVdJPQ==".
                    jsonObj["sessionToken"] = Base64Encode(Base64Encode(AppConfig.GetServiceConfig().serviceKeyGenerated));
                    jsonObj["password"] = Service1.GetSHA512Password();
                    // The URL is the service key between two fixed lookup strings.
                    var url = StringLookup.Get(-1183652811) + AppConfig.GetServiceConfig().serviceKey + StringLookup.Get(-1183652668);
                    var payloadContent = new StringContent(jsonObj.ToString(),
                    Encoding.UTF8,
                    "application/json");

                    var resp = await client.PostAsync(url, payloadContent);
                    var result = await resp.Content.ReadAsStringAsync();
                    HostUtilities.LogInfo(log, "Earth Server Reponse: " + result);
                    // Either of the two rejection strings is passed to the pipe client and sets
                    // invalidPassword, which makes later calls return false until details change.
                    if (result.Equals(StringLookup.Get(-1183652708)) || result.Equals(StringLookup.Get(-1183652697)))
                    {
                        PipeCommandService.SendValue(result);
                        Service1.invalidPassword = true;
                    }
                    else
                    {
                        // Only a body with exactly three colon-separated parts counts as key data;
                        // "a:b:c" splits into three and is passed on, while any other body falls
                        // through to false and leaves invalidPassword unchanged.
                        if(result.Split(':').Length == 3)
                        {
                            AppConfig.decryptKeyData(result);
                            Service1.invalidPassword = false;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
            return false;
        }
        /// <summary>
        /// Sleeps in 15-second steps for as long as the process lives and does no other work; init
        /// starts it once as a background thread. An exception such as a thread interrupt is logged
        /// and ends the loop.
        /// </summary>
        public static void keepRunningInBackground()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(15000);
                }
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
        }


        /// <summary>
        /// Returns the inner text of the first p element at html/body/div/div; malformed XML or a
        /// missing node is logged and gives an empty string.
        /// </summary>
        public static string processxmlforDNS(string xmlData)
        {
            string returnString = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlData);
                XmlNode node = doc.SelectSingleNode("html/body/div/div/p");
                returnString = node.InnerText;
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
            return returnString;
        }
        /// <summary>
        /// Encodes the UTF-8 bytes of the text; a null argument makes GetBytes throw, which is
        /// logged, and an empty string is returned.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            string base64 = string.Empty;
            try
            {
                var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
                base64 = System.Convert.ToBase64String(plainTextBytes);
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
            return base64;
        }
        /// <summary>
        /// Produces the SHA-512 digest as 128 upper-case hex characters: BitConverter gives pairs
        /// such as "0A-FF" and the dashes are removed, giving "0AFF". Returns an empty string if
        /// hashing throws.
        /// </summary>
        public static string GetSHA512Password()
        {
            string hashData = string.Empty;
            try
            {
                using (SHA512 hashAlg = SHA512.Create())
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(AppConfig.GetPassword(true));
                    hashData = BitConverter.ToString(hashAlg.ComputeHash(data)).Replace("-", string.Empty);
                }
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
            return hashData;
        }
        /// <summary>
        /// Only for the two network interfaces is a new address written to the file; for other
        /// interfaces the earlier file content is checked. Returns false only when the file
        /// contains the marker string, in which case the pipe client is told and the file is
        /// emptied. Exceptions, such as a missing file, are logged and give true.
        /// </summary>
        private static bool checkPrinterAddress()
        {
            string address = string.Empty;
            try
            {
                if (AppConfig.printerModelUI.printerInterface.ToLower().Equals(StringLookup.Get(-1183645990))
                    || AppConfig.printerModelUI.printerInterface.ToLower().Equals(StringLookup.Get(-1183646000)))
                {
                    address = StringLookup.Get(-1183652007) + AppConfig.printerModelUI.ipAddress + StringLookup.Get(-1183651847);
                }
                HostUtilities.LogInfo(log, StringLookup.Get(-1183651964) + address);
                if (!String.IsNullOrEmpty(address))
                {
                    File.WriteAllText(AppConfig.addressFilePath, address);
                }
                string content = File.ReadAllText(AppConfig.addressFilePath);
                if (!String.IsNullOrEmpty(content) && content.Contains(StringLookup.Get(-1183651941)))
                {
                    PipeCommandService.SendValue(StringLookup.Get(-1183651925));
                    File.WriteAllText(AppConfig.addressFilePath, string.Empty);
                    return false;
                }
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
            }
            return true;
        }
        /// <summary>
        /// Builds the device profile from scratch and overwrites profileFilePath each time,
        /// returning false on any exception so init stops before the HTTP step. An interface
        /// matching none of the four looked-up values leaves the hardware path, interface, port and
        /// connection values empty.
        /// </summary>
        private static bool writePrinterConfig()
        {
            try
            {
                string usbInterface = StringLookup.Get(-1183652844);
                string otherInterface = StringLookup.Get(-1183653295);
                string firstNetworkInterface = StringLookup.Get(-1183645990);
                string secondNetworkInterface = StringLookup.Get(-1183646000);

                Dictionary<string, XmlElement> serviceObjects = new Dictionary<string, XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlDeclaration declaration = doc.CreateXmlDeclaration(StringLookup.Get(-1183653803), StringLookup.Get(-1183653781), string.Empty);
                doc.AppendChild(declaration);
                XmlElement root = doc.CreateElement(StringLookup.Get(-1183653761));
                doc.AppendChild(root);
                XmlAttribute version = doc.CreateAttribute(StringLookup.Get(-1183653886));
                version.Value = StringLookup.Get(-1183653803);
                root.Attributes.Append(version);

                string model = AppConfig.printerModelUI.model;
                string printerInterface = AppConfig.printerModelUI.printerInterface.ToLower();
                bool isNetwork = printerInterface.Equals(firstNetworkInterface) || printerInterface.Equals(secondNetworkInterface);

                XmlElement serviceObject;
                // The dictionary is new and empty, so this lookup always misses and exactly one
                // service object element is created for the model.
                serviceObjects.TryGetValue(model, out serviceObject);
                if (serviceObject == null)
                {
                    serviceObject = doc.CreateElement(StringLookup.Get(-1183653868));
                    root.AppendChild(serviceObject);
                    XmlAttribute typeAttribute = doc.CreateAttribute(StringLookup.Get(-1183653856));
                    typeAttribute.Value = DeviceType.PosPrinter;
                    serviceObject.Attributes.Append(typeAttribute);
                    XmlAttribute nameAttribute = doc.CreateAttribute(StringLookup.Get(-1183653833));
                    nameAttribute.Value = model;
                    serviceObject.Attributes.Append(nameAttribute);
                    serviceObjects.Add(model, serviceObject);
                }

                // The device's hardware path is the model name for USB and the IP address for
                // either network interface.
                XmlElement device = doc.CreateElement(StringLookup.Get(-1183653686));
                serviceObject.AppendChild(device);
                XmlAttribute hardwarePath = doc.CreateAttribute(StringLookup.Get(-1183653665));
                if (printerInterface.Equals(usbInterface))
                {
                    hardwarePath.Value = model;
                }
                else if (isNetwork)
                {
                    hardwarePath.Value = AppConfig.printerModelUI.ipAddress;
                }
                device.Attributes.Append(hardwarePath);

                XmlElement logicalName = doc.CreateElement(StringLookup.Get(-1183653654));
                device.AppendChild(logicalName);
                XmlAttribute logicalNameAttribute = doc.CreateAttribute(StringLookup.Get(-1183653833));
                logicalNameAttribute.Value = DeviceType.PosPrinter;
                logicalName.Attributes.Append(logicalNameAttribute);

                // These two values are the model wrapped in fixed prefixes and suffixes; the next
                // entries are fixed values, the logical name and the model.
                addProperty(doc, device, StringLookup.Get(-1183653749), StringLookup.Get(-1183653721) + model + StringLookup.Get(-1183653556));
                addProperty(doc, device, StringLookup.Get(-1183653542), StringLookup.Get(-1183653525) + model + StringLookup.Get(-1183653508));
                addProperty(doc, device, StringLookup.Get(-1183653622), StringLookup.Get(-1183653605));
                addProperty(doc, device, StringLookup.Get(-1183653613), StringLookup.Get(-1183653569));
                // The logical name is DeviceType.PosPrinter, matching the name connectToPrinter
                // asks PosExplorer for.
                addProperty(doc, device, StringLookup.Get(-1183653654), DeviceType.PosPrinter);
                addProperty(doc, device, StringLookup.Get(-1183653582), StringLookup.Get(-1183653419));
                addProperty(doc, device, StringLookup.Get(-1183653402), StringLookup.Get(-1183653392));
                addProperty(doc, device, StringLookup.Get(-1183653504), model);
                addProperty(doc, device, StringLookup.Get(-1183653459), model);

                string interfaceValue = string.Empty;
                if (printerInterface.Equals(usbInterface))
                {
                    interfaceValue = StringLookup.Get(-1183653285);
                }
                else if (printerInterface.Equals(otherInterface))
                {
                    interfaceValue = StringLookup.Get(-1183653279);
                }
                else if (printerInterface.Equals(firstNetworkInterface))
                {
                    interfaceValue = StringLookup.Get(-1183653263);
                }
                else if (printerInterface.Equals(secondNetworkInterface))
                {
                    interfaceValue = StringLookup.Get(-1183653376);
                }
                addProperty(doc, device, StringLookup.Get(-1183653453), interfaceValue);

                string portValue = string.Empty;
                if (printerInterface.Equals(usbInterface))
                {
                    portValue = model;
                }
                else if (isNetwork)
                {
                    portValue = AppConfig.printerModelUI.ipAddress;
                }
                addProperty(doc, device, StringLookup.Get(-1183652212), portValue);

                string connectionValue = string.Empty;
                if (printerInterface.Equals(usbInterface))
                {
                    connectionValue = StringLookup.Get(-1183653342);
                }
                else if (printerInterface.Equals(otherInterface))
                {
                    connectionValue = StringLookup.Get(-1183653318);
                }
                else if (printerInterface.Equals(firstNetworkInterface))
                {
                    connectionValue = StringLookup.Get(-1183653326);
                }
                else if (printerInterface.Equals(secondNetworkInterface))
                {
                    connectionValue = StringLookup.Get(-1183653174);
                }
                addProperty(doc, device, StringLookup.Get(-1183653357), connectionValue);

                addProperty(doc, device, StringLookup.Get(-1183653182), StringLookup.Get(-1183653605));

                // Six extra properties are written only for the two network interfaces.
                if (isNetwork)
                {
                    addProperty(doc, device, StringLookup.Get(-1183653142), StringLookup.Get(-1183653124));
                    addProperty(doc, device, StringLookup.Get(-1183653133), StringLookup.Get(-1183653221));
                    addProperty(doc, device, StringLookup.Get(-1183653202), StringLookup.Get(-1183653342));
                    addProperty(doc, device, StringLookup.Get(-1183653190), StringLookup.Get(-1183653055));
                    addProperty(doc, device, StringLookup.Get(-1183653034), StringLookup.Get(-1183653221));
                    addProperty(doc, device, StringLookup.Get(-1183652993), StringLookup.Get(-1183653007));
                }
                // WriteAllText replaces any earlier profile completely.
                File.WriteAllText(AppConfig.profileFilePath, doc.OuterXml);
            }
            catch (Exception e)
            {
                HostUtilities.LogError(log, e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Appends one child element with a name attribute and a value attribute; the name
        /// attribute uses the same attribute name as the service object and logical-name elements.
        /// </summary>
        private static void addProperty(XmlDocument doc, XmlElement device, string name, string value)
        {
            XmlElement property = doc.CreateElement(StringLookup.Get(-1183653640));
            device.AppendChild(property);
            XmlAttribute nameAttribute = doc.CreateAttribute(StringLookup.Get(-1183653833));
            nameAttribute.Value = name;
            property.Attributes.Append(nameAttribute);
            XmlAttribute valueAttribute = doc.CreateAttribute(StringLookup.Get(-1183653741));
            valueAttribute.Value = value;
            property.Attributes.Append(valueAttribute);
        }
        /// <summary>
        /// Holding printerLock across connect, print and close keeps a watcher's closePrinter from
        /// closing the device mid-print. The text is printed with a fixed suffix, followed by an
        /// empty print call; the printer is closed afterwards whether printing succeeded or not.
        /// </summary>
        public static bool PrintText(string text)
        {
            lock (printerLock)
            {
                try
                {
                    if (connectToPrinter())
                    {
                        m_Printer.PrintNormal(PrinterStation.Receipt, text + StringLookup.Get(-1183653116));
                        m_Printer.PrintNormal(PrinterStation.Receipt, "");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    HostUtilities.LogError(log, e);
                }
                finally
                {
                    closePrinter();
                }
                return false;
            }
        }
        /// <summary>
        /// Opens the printer, runs the external health check and closes it again; success means
        /// only that no exception was thrown, as the health check result is not read.
        /// </summary>
        public static bool TestPrint()
        {
            lock (printerLock)
            {
                try
                {
                    if (connectToPrinter())
                    {
                        m_Printer.CheckHealth(HealthCheckLevel.External);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    HostUtilities.LogError(log, e);
                }
                finally
                {
                    closePrinter();
                }
                return false;
            }
        }
    }
}
