using log4net;
using System;
using System.Windows;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using ElmeTec;
using AccountWindows;
using System.IO.Pipes;

static class PipeCommandService
{
    private static readonly ILog log = LogManager.GetLogger(typeof(PipeCommandService));
    private static NamedPipeServerStream namedPipeServerStream;
    private static StreamReader streamReader;

    public static void StartPipeServer()
    {
        try
        {
            if (namedPipeServerStream != null)
            {
                return;
            }
            EncryptionHelper.LogInfo(log, "Creating named pipe...");
            Task.Factory.StartNew(ListenOnPipe);
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void StopPipeServer()
    {
        try
        {
            namedPipeServerStream.Close();
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    private static void ListenOnPipe()
    {
        while (true)
        {
            try
            {
                namedPipeServerStream = new NamedPipeServerStream("MIDEVIOHardWare", PipeDirection.In, 1, PipeTransmissionMode.Message);

                if (!namedPipeServerStream.IsConnected)
                {
                    namedPipeServerStream.WaitForConnection();
                }

                streamReader = new StreamReader(namedPipeServerStream);
                string str = string.Empty;
                StringBuilder strBuilder = new StringBuilder();
                byte[] buffer = new byte[5];
                do
                {
                    try
                    {
                        int bytesRead = namedPipeServerStream.Read(buffer, 0, buffer.Length);
                        EncryptionHelper.LogInfo(log, "IsMessageComplete:" + namedPipeServerStream.IsMessageComplete);
                        str = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        strBuilder.Append(str);
                        buffer = new byte[buffer.Length];
                    }
                    catch (Exception e)
                    {
                        EncryptionHelper.LogError(log, e);
                        // A broken read ends the message unprocessed; the outer catch closes the pipe.
                        throw;
                    }
                } while (!namedPipeServerStream.IsMessageComplete);

                PipeCommandService.ProcessJSONReceivedfromSerialWorkerPort(strBuilder.ToString());
                namedPipeServerStream.Disconnect();
                namedPipeServerStream.Close();
            }
            catch (Exception e)
            {
                EncryptionHelper.LogError(log, e);
                // Frees the single allowed instance, so the next pass can create the pipe again.
                namedPipeServerStream?.Close();
            }
        }
    }

    private static void WriteMessage(string message)
    {
        EncryptionHelper.LogInfo(log, "Message sent to serial port worker process");
        message = EncryptionHelper.Encrypt(message, false);
        Task.Factory.StartNew(() =>
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "SerialPortCommunicator", PipeDirection.Out))
                {
                    using (StreamWriter sw = new StreamWriter(pipeClient))
                    {
                        pipeClient.Connect(5000);
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(message);
                        pipeClient.Write(buffer, 0, buffer.Length);
                    }
                }
            }
            catch (Exception e)
            {
                EncryptionHelper.LogError(log, e);
            }
        });
    }

    private static void ProcessJSONReceivedfromSerialWorkerPort(string data)
    {
        dynamic obj = null;
        try
        {
            data = EncryptionHelper.Decrypt(data);
            if (!string.IsNullOrEmpty(data))
            {
                EncryptionHelper.LogInfo(log, "Output received from serialport worker application");
                obj = JsonConvert.DeserializeObject(data);
                string function_name = obj.function;
                if (function_name.Equals("enumerateSerial"))
                {
                    PrinterModel.status = Convert.ToBoolean(obj.result) ? "SUCCESS" : "FAILED";
                    if (PrinterSettingsWindow.GetInstance() != null)
                    {
                        PrinterSettingsWindow.GetInstance().ShowStatus(Convert.ToBoolean(obj.result));
                    }
                    if (MainWindow.GetInstance() != null)
                    {
                        MainWindow.GetInstance().UpdateStatusOnUi();
                    }
                }
                if (function_name.Equals("Model"))
                {
                    if (!string.IsNullOrEmpty(obj.Model.ToString()))
                    {
                        PrinterSettingsWindow.CurrentPrinter = new PrinterModel(Convert.ToString(obj.Model.model), Convert.ToString(obj.Model.printerInterface), Convert.ToString(obj.Model.ipAddress));
                    }
                    PrinterSettingsWindow.ShowDetails = false;
                    if (PrinterSettingsWindow.GetInstance() != null)
                    {
                        PrinterSettingsWindow.GetInstance().RefreshPrinterDisplay();
                    }
                }
                if (function_name.Equals("UserDetails"))
                {
                    if (!string.IsNullOrEmpty(obj.UserDetails.ToString()))
                    {
                        AccountDetailsWindow.CurrentAccount = new AccountDetailsModel(Convert.ToString(obj.UserDetails.accountId), Convert.ToString(obj.UserDetails.gatewayPassword), Convert.ToString(obj.UserDetails.domain));
                    }
                    AccountDetailsWindow.isBusyEnabled = false;
                    if (AccountDetailsWindow.GetInstance() != null)
                    {
                        AccountDetailsWindow.GetInstance().RefreshDisplay();
                    }
                }
                if (function_name.Equals("message"))
                {
                    PipeCommandService.HandleIncomingMessage(Convert.ToString(obj.message));
                }
                if (function_name.Equals("restart"))
                {
                    MainWindow.IsRestartPending = true;
                }
                if (function_name.Equals("reset"))
                {
                    EncryptionHelper.LogInfo(log, "Rebooting worker is started");
                    new Thread(PipeCommandService.RestartAfterDelay).Start();
                }
            }
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    private static void RestartAfterDelay()
    {
        Thread.Sleep(500);
        PrinterSettingsWindow.RestartPrinterService();
    }

    public static void SendPingCommand()
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                JObject mContent = new JObject();
                mContent.Add("function", "ping");
                WriteMessage(mContent.ToString());
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void SendDetectGateway()
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                JObject mContent = new JObject();
                mContent.Add("function", "detectgateway");
                WriteMessage(mContent.ToString());
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void SendGetReset()
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                JObject mContent = new JObject();
                mContent.Add("function", "getreset");
                WriteMessage(mContent.ToString());
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void SendPrinterInfo(PrinterModel printer)
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                JObject jsonContent = new JObject();
                jsonContent.Add("function", "Model");
                JObject printerContent = new JObject();
                printerContent.Add("model", printer.model);
                printerContent.Add("printerInterface", printer.printerInterface);
                printerContent.Add("ipAddress", printer.ipAddress);
                jsonContent.Add("Model", printerContent);
                WriteMessage(jsonContent.ToString());
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void SendAccountDetails(AccountDetailsModel account, Boolean sendLater)
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                if (account.isValid())
                {
                    JObject jsonContent = new JObject();
                    jsonContent.Add("function", "UserDetails");
                    var loginContent = new JObject()
                        {
                            {"accountId", account.accountId },
                            {"gatewayPassword", account.gatewayPassword },
                            {"domain", account.domain }
                        };
                    jsonContent.Add("UserDetails", loginContent);
                    WriteMessage(jsonContent.ToString());
                    if (sendLater)
                    {
                        new Thread(() =>
                        {
                            Thread.Sleep(30000);
                            WriteMessage(jsonContent.ToString());
                        }).Start();
                    }
                }
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void SendRebootGateway()
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                JObject mContent = new JObject();
                mContent.Add("function", "rebootgateway");
                WriteMessage(mContent.ToString());
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    public static void HandleIncomingMessage(string message)
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() => DialogCloser.ShowDialogWithTimeout(message, 5000));
            if (message.Contains("unregistered"))
            {
                ResetApplication();
            }
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    private static void ResetApplication()
    {
        try
        {
            PrinterSettingsWindow.CurrentPrinter = new PrinterModel(string.Empty, string.Empty, string.Empty, string.Empty);
            AccountDetailsWindow.CurrentAccount = new AccountDetailsModel(string.Empty, string.Empty, string.Empty);
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (Window window in Application.Current.Windows)
                {
                    window.Close();
                }
                new MainWindow().Show();
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
        new Thread(() => PrinterSettingsWindow.RestartPrinterService()).Start();
    }

    public static void SendError()
    {
        try
        {
            Task.Factory.StartNew(() =>
            {
                JObject mContent = new JObject();
                mContent.Add("function", "error");
                WriteMessage(mContent.ToString());
            });
        }
        catch (Exception e)
        {
            EncryptionHelper.LogError(log, e);
        }
    }

    private sealed class DialogCloser
    {
        private const uint WmClose = 0x0010;

        private Timer closeTimer;

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr windowHandle, uint message, IntPtr wParam, IntPtr lParam);

        private DialogCloser(string text, int timeout)
        {
            try
            {
                closeTimer = new Timer(OnTimerElapsed, null, timeout, -1);
                MessageBox.Show(Application.Current.MainWindow, text, "Notification", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception e)
            {
                EncryptionHelper.LogError(log, e);
            }
        }

        public static void ShowDialogWithTimeout(string text, int timeout)
        {
            new DialogCloser(text, timeout);
        }

        private void OnTimerElapsed(object state)
        {
            try
            {
                IntPtr windowHandle = FindWindow(null, "Notification");
                if (windowHandle != IntPtr.Zero)
                {
                    SendMessage(windowHandle, WmClose, IntPtr.Zero, IntPtr.Zero);
                }
                closeTimer.Dispose();
            }
            catch (Exception e)
            {
                EncryptionHelper.LogError(log, e);
            }
        }
    }
}
