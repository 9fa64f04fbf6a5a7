/*
 * Runs a named-pipe command channel: a background loop receives encrypted JSON commands on one
 * pipe, decrypts them and acts on their MessageType, while replies go out encrypted on a second,
 * outbound pipe. StartListening launches the loop on a task, and that loop creates one
 * single-instance, message-mode server at a time, waits for a client, reads one whole message,
 * handles it, then closes the server and starts over while _Continue is true. StopListening and
 * the loop share the static pipeServer and _Continue fields. The Send methods build a JObject and
 * hand its text to SendPipeClientMessage, which writes it on another task.
 */
using QuaveVia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

sealed class PipeCommandService
{
    /// <summary>
    /// Current inbound server instance, replaced on every loop pass; a non-null value makes
    /// StartListening return without starting a second loop.
    /// </summary>
    private static NamedPipeServerStream pipeServer;
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PipeCommandService));
    /// <summary>
    /// Loop flag checked before each new connection, so clearing it ends the loop only after the
    /// current pass finishes.
    /// </summary>
    private static bool _Continue = true;

    public static void StartListening()
    {

        try
         {
            // Set before the null check, so calling this while a loop already runs re-arms the
            // flag without starting another loop.
            _Continue = true;
            if (pipeServer != null)
                return;

            HostUtilities.LogInfo(log, "Starting PipeServer");
            // The caller returns at once; an exception escaping the loop ends it and is only
            // logged.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    while (_Continue)
                    {
                        // Message mode lets IsMessageComplete mark where one client message ends;
                        // max one instance allows a single client at a time.
                        pipeServer = new NamedPipeServerStream("pipe123", PipeDirection.In, 1, PipeTransmissionMode.Message);
                        // Blocks this task until a client connects.
                        if (!pipeServer.IsConnected)
                            pipeServer.WaitForConnection();
                        StringBuilder stringBuilder = new StringBuilder();
                        string str = string.Empty;
                        // The message is assembled in 5-byte chunks, for example a 12-byte message
                        // arrives as reads of 5, 5 and 2 bytes, with IsMessageComplete true after
                        // the third.
                        byte[] buffer = new byte[5];
                        do
                        {
                            try
                            {
                                // Only the count bytes actually read are decoded, so a short final
                                // chunk adds no trailing zero bytes.
                                int count = pipeServer.Read(buffer, 0, buffer.Length);
                                str = Encoding.UTF8.GetString(buffer, 0, count);
                                stringBuilder.Append(str);
                                buffer = new byte[buffer.Length];
                            }
                            catch (Exception ex)
                             {
                                // A failed read is logged and the loop still checks
                                // IsMessageComplete.
                                HostUtilities.LogError(log, ex);
                            }
                        }
                        while (!pipeServer.IsMessageComplete);
                        // The command is handled before disconnecting, so the next client waits
                        // until it finishes.
                        HandlePipeCalls(stringBuilder.ToString());
                        pipeServer.Disconnect();
                        // Closed here because the next pass creates a fresh instance.
                        pipeServer.Close();
                    }
                }
                catch (Exception ex)
                {
                    HostUtilities.LogError(log, ex);
                }
            });
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }
    /// <summary>
    /// Clears the loop flag, then closes the current server and nulls the field so a later
    /// StartListening can launch a new loop.
    /// </summary>
    public static void StopListening()
    {
        try
        {
            _Continue = false;
            if (pipeServer == null)
                return;
            if (pipeServer.IsConnected)
                pipeServer.Disconnect();
            pipeServer.Close();
            pipeServer = null;
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    private static void SendPipeClientMessage(string message)
    {
        // Encrypted before logging, so the log shows the encrypted text.
        message = HostUtilities.EncryptText(message, false);
        HostUtilities.LogInfo(log, StringLookup.cb(-1183648000) + message);
        Task.Factory.StartNew((() =>
        {
            try
            {
                // Connects to the outbound pipe on the local machine, waiting up to 5000 ms; any
                // exception from connecting or writing is caught and discarded.
                using (NamedPipeClientStream pipeClientStream = new NamedPipeClientStream(".", "pipe321", PipeDirection.Out))
                {
                    // The writer is not written to; the raw UTF-8 bytes go straight to the pipe,
                    // and disposing the writer closes it.
                    using (StreamWriter streamWriter = new StreamWriter(pipeClientStream))
                    {
                        pipeClientStream.Connect(5000);
                        byte[] bytes = Encoding.UTF8.GetBytes(message);
                        pipeClientStream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
        }));
    }

    private static object InvokeStatic(Type type, string methodName, params object[] arguments)
    {
        // Calls a public or non-public static method by name through reflection and returns its
        // result; no target object is needed for a static call.
        return type.InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, null, arguments);
    }

    /// <summary>
    /// Each MessageType check is a separate if, not else-if, so every comparison runs; a missing
    /// MessageType makes type null, and the Equals call then throws and is logged below.
    /// </summary>
    private static void HandlePipeCalls(string message)
    {
        try
        {
            HostUtilities.LogInfo(log, "Recieved PipeMessage:" + message);
            message = HostUtilities.DecryptText(message);
            if (string.IsNullOrEmpty(message))
                return;
            HostUtilities.LogInfo(log, "Deserializing PipeMessage:" + message);
            dynamic val = JsonConvert.DeserializeObject(message);
            string type = (string)val["MessageType"];
            if (type.Equals("RequestStatus"))
            {
                SendStatus();
            }

            if (type.Equals("PrinterModel"))
            {
                dynamic printerModel = val["PrinterModel"];
                // When the static check on the three payload fields returns false, the raw payload
                // is saved, the model is rebuilt from the same fields, and the service is
                // reinitialized.
                if (!InvokeStatic(typeof(PrinterModelUI), StringLookup.cb(-1183647752), Convert.ToString(printerModel[StringLookup.cb(-1183647857)]), Convert.ToString(printerModel[StringLookup.cb(-1183647869)]), Convert.ToString(printerModel[StringLookup.cb(-1183647830)])))
                {
                    LogHelper.SaveUIToDatabase(printerModel.ToString());
                    AppConfig.printerModelUI = new PrinterModelUI(Convert.ToString(printerModel[StringLookup.cb(-1183647857)]), Convert.ToString(printerModel[StringLookup.cb(-1183647869)]), Convert.ToString(printerModel[StringLookup.cb(-1183647830)]));
                    Service1.init();
                }
            }

            if (type.Equals(StringLookup.cb(-1183647823)))
            {
                // Returns the stored session as a PrinterModel message, with a fixed fallback
                // string when nothing is stored.
                dynamic printerModels = LogHelper.ReadSession();
                JObject jJsonMessage = new JObject();
                jJsonMessage.Add("MessageType", "PrinterModel");
                jJsonMessage.Add("PrinterModel", printerModels == null ? StringLookup.cb(-1183649682) : printerModels);
                SendPipeClientMessage(jJsonMessage.ToString());
            }

            if (type.Equals(StringLookup.cb(-1183648152)))
            {
                dynamic settings = val[StringLookup.cb(-1183648152)];
                try
                {
                    // A false result stops the MQTT client and flags changed details before the
                    // new settings are applied.
                    if (!InvokeStatic(typeof(AppConfig), StringLookup.cb(-1183649690), Convert.ToString(settings[StringLookup.cb(-1183648139)]), Convert.ToString(settings[StringLookup.cb(-1183648251)]), Convert.ToString(settings[StringLookup.cb(-1183648209)])))
                    {
                        MqttClientManager.StopClient(null);
                        Service1.detailsChanged = true;
                        // Blocks this pipe task for 3000 ms, delaying the next client.
                        Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    HostUtilities.LogError(log, ex);
                }
                // Runs whether or not the check above passed or threw, followed by saving the
                // session and reinitializing.
                InvokeStatic(typeof(AppConfig), StringLookup.cb(-1183649667), Convert.ToString(settings[StringLookup.cb(-1183648139)]), Convert.ToString(settings[StringLookup.cb(-1183648251)]), Convert.ToString(settings[StringLookup.cb(-1183648209)]));
                LogHelper.SaveSession();
                Service1.init();
            }

            if (type.Equals(StringLookup.cb(-1183649680)))
            {
                SendServiceDetails();
            }

            if (type.Equals("UpdateService"))
            {
                // Reinitializes first, then replies with a message that carries only its
                // MessageType.
                Service1.init();
                JObject jJsonMessage = new JObject();
                jJsonMessage.Add("MessageType", StringLookup.cb(-1183649750));
                SendPipeClientMessage(jJsonMessage.ToString());
            }

            if (type.Equals(StringLookup.cb(-1183649732)))
            {
                // The MQTT client is stopped before the configuration is reset.
                MqttClientManager.StopClient(null);
                AppConfig.Reset();
            }
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    /// <summary>
    /// Sends stored state under a property named the same as its MessageType, with a fixed fallback
    /// string when nothing is stored; the catch covers building only, because the write happens on
    /// another task.
    /// </summary>
    public static void SendServiceDetails()
    {
        try
        {
            dynamic state = LogHelper.ReadRecNumber();
            JObject jJsonMessage = new JObject();
            jJsonMessage.Add("MessageType", StringLookup.cb(-1183648152));
            jJsonMessage.Add(StringLookup.cb(-1183648152), state == null ? StringLookup.cb(-1183649682) : state);
            SendPipeClientMessage(jJsonMessage.ToString());
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void SendStatus()
    {
        try
        {
            JObject jJsonMessage = new JObject();
            jJsonMessage.Add("MessageType", StringLookup.cb(-1183649587));
            // Reports whether the MQTT client is reconnecting.
            jJsonMessage.Add(StringLookup.cb(-1183649576), MqttClientManager.IsReconnecting);
            SendPipeClientMessage(jJsonMessage.ToString());
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void SendValue(string Message)
    {
        try
        {
            JObject jJsonMessage = new JObject();
            jJsonMessage.Add("MessageType", StringLookup.cb(-1183649555));
            // The caller's text is sent under a property whose name equals the MessageType.
            jJsonMessage.Add(StringLookup.cb(-1183649555), Message);
            SendPipeClientMessage(jJsonMessage.ToString());
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void SendAcknowledgement()
    {
        try
        {
            HostUtilities.LogInfo(log, StringLookup.cb(-1183649537));
            JObject jJsonMessage = new JObject();
            // The acknowledgement carries only its MessageType.
            jJsonMessage.Add("MessageType", StringLookup.cb(-1183649662));
            SendPipeClientMessage(jJsonMessage.ToString());
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }
}
