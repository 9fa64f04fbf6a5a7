using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.PointOfService;
using Newtonsoft.Json.Linq;
using QuaveVia;
using Xunit;

public class PrinterTests
{
    private static readonly string output = Path.Combine(Path.GetTempPath(), DeviceType.PosPrinter + ".txt");

    private static string Printed()
    {
        // A missing file counts as nothing printed, so on a first run the comparison is against an
        // empty string.
        return File.Exists(output) ? File.ReadAllText(output) : string.Empty;
    }

    [Fact]
    public void PrintTextReachesThePrinterOutput()
    {
        string before = Printed();
        Assert.True(Service1.PrintText("Order 1042: 2 x coffee"));
        // The file only grows across tests, so each test checks only the text after what was there
        // before.
        Assert.StartsWith(before, Printed());
        Assert.Contains("Order 1042: 2 x coffee", Printed().Substring(before.Length));
        Assert.Null(Service1.m_Printer);
    }

    [Fact]
    public void TestPrintPrintsATestPageCountedInTheStatistics()
    {
        string before = Printed();
        Assert.True(Service1.TestPrint());
        Assert.Contains("Test page", Printed().Substring(before.Length));

        // TestPrint leaves the printer closed, so reading statistics needs a new connection. The
        // health count lives in the shared device entry, so it survives the reconnect.
        Assert.True(Service1.connectToPrinter());
        string statistics = Service1.m_Printer.RetrieveStatistics(StatisticCategories.All);
        Service1.closePrinter();
        Assert.Contains("<Name>HealthCheckCount</Name>", statistics);
        // A nonzero count is enough, whatever earlier tests have added.
        Assert.DoesNotContain("<Name>HealthCheckCount</Name><Value>0</Value>", statistics);
    }

    [Fact]
    public void APrintIsNotCutShortWhenAnotherThreadClosesThePrinter()
    {
        bool closing = true;
        Thread monitor = new Thread(() =>
        {
            while (Volatile.Read(ref closing))
            {
                Service1.closePrinter();
                Thread.Sleep(1);
            }
        });
        monitor.Start();
        try
        {
            for (int i = 0; i < 50; i++)
            {
                Assert.True(Service1.PrintText("Order " + i));
            }
        }
        finally
        {
            Volatile.Write(ref closing, false);
            monitor.Join();
        }
    }

    [Fact]
    public void PrintTextWhenThePrinterIsClaimedElsewhereFailsAndLeavesItClosed()
    {
        PosExplorer explorer = new PosExplorer();
        explorer.Refresh();
        PosPrinter other = explorer.CreateInstance(explorer.GetDevice(DeviceType.PosPrinter, DeviceType.PosPrinter));
        other.Open();
        // A second instance holds the shared device. It is closed in finally so that later tests
        // can claim it.
        other.Claim(0);
        try
        {
            string before = Printed();
            Assert.False(Service1.PrintText("not printed"));
            Assert.Null(Service1.m_Printer);
            Assert.Equal(before, Printed());
        }
        finally
        {
            other.Close();
        }
    }

    [Fact]
    public void MissingStatisticsBecomeMinusOneAndAreLeftOutOfTheReport()
    {
        RecordState record = HostUtilities.ParseStatistics("{}");
        Assert.Equal(-1, record.Counter01);
        Assert.Equal(-1, record.Counter23);
        Assert.Equal(StringLookup.cb(-1183649815), record.SerialNumber);

        AppConfig.SaveServiceDetails("account", "password", "service", "", "", "");
        AppConfig.printerModelUI = new PrinterModelUI("TM-T88", "usb", "");
        try
        {
            string withoutCounters = PrinterJobReporter.BuildRequestBody(record);
            record.Counter01 = 12;
            string withOneCounter = PrinterJobReporter.BuildRequestBody(record);
            // Setting one counter away from -1 adds exactly five tokens, which shows -1 counters
            // are left out of the body.
            Assert.Equal(JObject.Parse(withoutCounters).SelectTokens("..*").Count(), JObject.Parse(withOneCounter).SelectTokens("..*").Count() - 5);
            Assert.Null(PrinterJobReporter.BuildRequestBody(null));
        }
        finally
        {
            AppConfig.Reset();
        }
    }

    [Fact]
    public void ConnectClientPublishesThePrinterReportToTheBroker()
    {
        AppConfig.SaveServiceDetails("account-7", "password", "service", "", "", "");
        AppConfig.printerModelUI = new PrinterModelUI("TM-T88", "usb", "");
        RecordState record = HostUtilities.ParseStatistics("{}");
        record.SerialNumber = "sn-0042";
        MqttClientManager.Devices["sn-0042"] = record;
        MqttClientManager.IsReconnecting = false;
        string broker = "-h " + ConfigurationManager.AppSettings["MqttBrokerHost"] + " -p " + ConfigurationManager.AppSettings["MqttBrokerPort"];
        // stdbuf -oL makes each line flush. -C 1 exits after one message, -W 20 after 20 seconds,
        // and -d prints the SUBACK line awaited below.
        Process subscriber = Process.Start(new ProcessStartInfo("stdbuf", "-oL mosquitto_sub -d " + broker + " -t # -C 1 -W 20 -v") { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            string line;
            // Publishing only after SUBACK means the subscription is in place. A QoS 0 message
            // sent earlier would never reach the subscriber.
            while ((line = subscriber.StandardOutput.ReadLine()) != null && !line.Contains("SUBACK"))
            {
            }
            MqttClientManager.ConnectClient("sn-0042");
            // ReadToEnd returns once mosquitto_sub exits, after its one message or its timeout.
            string received = subscriber.StandardOutput.ReadToEnd();
            Assert.Contains(PrinterJobReporter.FormatEntryPath("sn-0042"), received);
            JObject report = JObject.Parse(received.Substring(received.IndexOf('{'), received.LastIndexOf('}') - received.IndexOf('{') + 1));
            Assert.Contains("sn-0042", report.ToString());
            Assert.Contains("account-7", report.ToString());
            Assert.True(MqttClientManager.IsReconnecting);
        }
        finally
        {
            MqttClientManager.StopClient(null);
            MqttClientManager.Devices.Clear();
            AppConfig.Reset();
            if (!subscriber.HasExited)
            {
                subscriber.Kill();
            }
        }
    }
}
