using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json.Linq;
using QuaveVia;
using Xunit;

public class ServiceStartTests
{
    [Fact]
    public void MonoServiceStartsTheServiceWhoseInitStopsAtStorageThenStopsIt()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string logFile = Path.Combine(folder, "logs", "QuaveVia.log");
        string lockFile = Path.Combine(Path.GetTempPath(), "QuaveVia.Tests.lock");
        // mono-service quietly refuses to start while a lock file is left from a run that was not stopped.
        if (File.Exists(logFile))
        {
            File.Delete(logFile);
        }
        File.Delete(lockFile);
        // WaitForExit waits only for the launcher. The lock file then holds the process id that
        // kill uses below.
        Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + folder + " -m:QuaveVia QuaveVia.exe") { UseShellExecute = false }).WaitForExit();
        try
        {
            // Init logs Closing Printer on its way out, so the earlier lines are in the file by
            // then.
            string log = ServiceLog.WaitForFile(logFile, "Closing Printer");
            Assert.Contains("Starting POS Printer Service", log);
            Assert.Contains("Printer Connected, Init Service...", log);
            // The database's connection string is hidden, so storage fails and init ends there.
            Assert.Contains("Failed to create Temp folder for logs!!", log);
            Assert.True(Directory.Exists(Path.GetDirectoryName(AppConfig.addressFilePath)));
        }
        finally
        {
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
        }
        // This check sits outside try, so the service is killed even when an assertion above
        // fails.
        Assert.Contains("Service Stopping..", ServiceLog.WaitForFile(logFile, "Service Stopping.."));
    }

    [Fact]
    public void InitClosesThePrinterOnEveryExitAndNeedsBothConfigurations()
    {
        // A private static shared by every test, read through reflection and restored in finally.
        FieldInfo connectionString = typeof(LogHelper).GetField("ConnectionString", BindingFlags.NonPublic | BindingFlags.Static);
        string hidden = (string)connectionString.GetValue(null);
        AppConfig.Reset();
        try
        {
            // Storage fails on the hidden connection string.
            Assert.True(Service1.connectToPrinter());
            ServiceLog.Clear();
            Service1.init();
            Assert.Null(Service1.m_Printer);
            Assert.Contains("Failed to create Temp folder for logs!!", ServiceLog.Captured());

            // A file that is not a database opens, but its tables cannot be made.
            string notADatabase = Path.Combine(Path.GetTempPath(), "QuaveVia.Tests.txt");
            File.WriteAllText(notADatabase, "Order 7: 1 x tea, printed at the counter and kept as a note.");
            connectionString.SetValue(null, "Data Source=" + notADatabase);
            Assert.False(LogHelper.TestConnection());
            LogHelper.CloseConnection();

            // With storage working and nothing configured, init stops before the printer.
            connectionString.SetValue(null, "Data Source=" + Path.Combine(Path.GetTempPath(), "QuaveVia.Tests.db"));
            LogHelper.Reset();
            Assert.True(Service1.connectToPrinter());
            ServiceLog.Clear();
            Service1.init();
            Assert.Null(Service1.m_Printer);
            // The expected text is the placeholder StringLookup gives for that id, which is also
            // what the service logs.
            Assert.Contains(StringLookup.Get(-1183652496), ServiceLog.Captured());

            // Stored printer settings and service details carry init on until the profile, whose
            // XML declaration needs hidden text.
            JObject printer = new JObject { { StringLookup.Get(-1183647857), "TM-T88" }, { StringLookup.Get(-1183647869), "usb" }, { StringLookup.Get(-1183647830), "" } };
            LogHelper.SaveUIToDatabase(printer.ToString());
            AppConfig.SaveServiceDetails("account", "password", "service", "", "", "");
            Assert.True(Service1.connectToPrinter());
            ServiceLog.Clear();
            Service1.init();
            Assert.Null(Service1.m_Printer);
            Assert.Equal("TM-T88", AppConfig.printerModelUI.model);
            Assert.Contains("HTTP Request Failed.", ServiceLog.Captured());
            Assert.DoesNotContain("Connecting to Printer", ServiceLog.Captured());
        }
        finally
        {
            AppConfig.Reset();
            LogHelper.CloseConnection();
            connectionString.SetValue(null, hidden);
        }
    }

    [Fact]
    public void TheNetworkMonitorShutsDownOnceAndWaitsWhileThePrinterIsUnreachable()
    {
        // A printer name that never resolves.
        AppConfig.printerModelUI = new PrinterModelUI("TM-T88", "ethernet", "printer.invalid");
        ServiceLog.Clear();
        try
        {
            Stopwatch firstPass = Stopwatch.StartNew();
            typeof(Service1).GetMethod("startNetworkMonitor", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "sn-0042" });
            while (!ServiceLog.Captured().Contains("Network Printer Not Available") && firstPass.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(100);
            }
            // The second pass comes five seconds after the first.
            Thread.Sleep(6000 + 2 * (int)firstPass.ElapsedMilliseconds);
            Assert.Contains("Network Printer Not Available", ServiceLog.Captured());
            Assert.DoesNotContain("Reinitializing", ServiceLog.Captured());
        }
        finally
        {
            // This ends the monitor loop so it does not run on into later tests.
            Service1.keepRunningNetworkMT = false;
            AppConfig.Reset();
        }
    }

    [Fact]
    public void AMessageForAnAppThatIsNotListeningIsDroppedAfterTheConnectTimeout()
    {
        // The 6 s sleep outlasts the time SendValue waits for a reader to connect.
        PipeCommandService.SendValue("Invalid Service Key");
        Thread.Sleep(6000);
        using (NamedPipeServerStream app = new NamedPipeServerStream("pipe321", PipeDirection.In, 1))
        {
            // No client arrives within 2 s, so the message was dropped rather than left waiting.
            Assert.False(app.WaitForConnectionAsync().Wait(2000));
        }
    }
}
