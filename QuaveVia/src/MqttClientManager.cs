using System;
using System.Collections.Generic;
using System.Configuration;
using QuaveVia;

/// <summary>
/// The printers init has found, keyed by their lowercased serial, each with an MQTT client that
/// reports the printer to the broker the settings name.
/// </summary>
internal static class MqttClientManager
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MqttClientManager));

    public static Dictionary<string, RecordState> Devices = new Dictionary<string, RecordState>();

    private static readonly Dictionary<string, MqttClient> clients = new Dictionary<string, MqttClient>();

    /// <summary>
    /// Set once a printer's client has connected; the monitors clear it when the printer is lost
    /// and run init again only while it is clear.
    /// </summary>
    public static bool IsReconnecting = false;

    /// <summary>
    /// Replaces the printer's client with a new one and publishes the printer's report under the
    /// printer's entry path. Failures are logged.
    /// </summary>
    public static void ConnectClient(string id)
    {
        try
        {
            StopClient(id);
            MqttClient client = new MqttClient(ConfigurationManager.AppSettings["MqttBrokerHost"], int.Parse(ConfigurationManager.AppSettings["MqttBrokerPort"]));
            client.Connect(PrinterJobReporter.NormalizeKey(id));
            lock (clients)
            {
                clients[id] = client;
            }
            string report = PrinterJobReporter.BuildRequestBody(Devices[id]);
            if (report != null)
            {
                client.Publish(PrinterJobReporter.FormatEntryPath(id), report);
            }
            IsReconnecting = true;
        }
        catch (Exception e)
        {
            HostUtilities.LogError(log, e);
        }
    }

    /// <summary>
    /// Disconnects the printer's client, or every client when id is null.
    /// </summary>
    public static void StopClient(string id)
    {
        lock (clients)
        {
            foreach (string key in new List<string>(clients.Keys))
            {
                if (id == null || key.Equals(id))
                {
                    try
                    {
                        clients[key].Disconnect();
                    }
                    catch (Exception e)
                    {
                        HostUtilities.LogError(log, e);
                    }
                    clients.Remove(key);
                }
            }
        }
    }
}
