/*
 * Shows the main status window. On construction it starts a background check that starts the
 * printer service if it is down, starts the pipe server, and sends get-reset, ping and
 * detect-gateway messages. It then paints the shared printer status. The restart button sends a
 * reboot-gateway message and, five seconds later, restarts the printer service unless
 * IsRestartPending has turned true. The most recently constructed window is kept in a static field
 * so other code can reach it through GetInstance.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using log4net;
using log4net.Config;

namespace AccountWindows
{
    public sealed partial class MainWindow : Window
    {
        private string headerMessage = ResourceStrings.br(2083735999);

        /// <summary>
        /// Gate for the restart button: false from an accepted click until the five-second thread
        /// finishes, so clicks in that span send nothing.
        /// </summary>
        private bool canRestart = true;

        /// <summary>
        /// Cleared on each accepted restart click; the delayed thread restarts the printer service
        /// only if it is still false after five seconds.
        /// </summary>
        public static bool IsRestartPending;

        /// <summary>
        /// Set by the constructor; GetInstance returns the most recently constructed window, or
        /// null before any exists.
        /// </summary>
        private static MainWindow instance;

        private readonly ILog logger;

        private TextBlock headerText;

        private TextBlock statusText;

        public MainWindow()
        {
            this.InitializeComponent();
            this.StartServiceMonitor();
            MainWindow.instance = this;
            try
            {
                XmlConfigurator.Configure();
                this.logger = LogManager.GetLogger(typeof(MainWindow));
                // The pipe server must be running before the get-reset, ping and detect-gateway
                // messages below are sent.
                PipeCommandService.StartPipeServer();
                this.headerText = (TextBlock)this.FindName(ResourceStrings.br(2083735984));
                this.statusText = (TextBlock)this.FindName(ResourceStrings.br(2083735630));
                this.headerText.Text = this.headerMessage;
                PipeCommandService.SendGetReset();
                PipeCommandService.SendPingCommand();
                PipeCommandService.SendDetectGateway();
                this.UpdateStatusOnUi();
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(this.logger, exception);
            }
        }

        public static MainWindow GetInstance()
        {
            return MainWindow.instance;
        }

        private void OnMenuButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                new AccountDetailsWindow().Show();
                this.Close();
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(this.logger, exception);
            }
        }

        private void OnRestartButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.canRestart)
                {
                    PipeCommandService.SendRebootGateway();
                    this.canRestart = false;
                    MainWindow.IsRestartPending = false;
                    // Example: a click at t=0 sends one reboot message and further clicks until
                    // t=5 s are ignored. At t=5 s the printer service is restarted unless
                    // IsRestartPending became true meanwhile.
                    new Thread(delegate()
                    {
                        Thread.Sleep(5000);
                        this.canRestart = true;
                        if (!MainWindow.IsRestartPending)
                        {
                            PrinterSettingsWindow.RestartPrinterService();
                        }
                    }).Start();
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(this.logger, exception);
            }
        }

        private void StartServiceMonitor()
        {
            new Thread(this.EnsureServiceRunning).Start();
        }

        /// <summary>
        /// Invoke runs ShowServiceStatus on the window's UI thread and blocks until it finishes, so
        /// this can be called from background threads.
        /// </summary>
        public void UpdateStatusOnUi()
        {
            try
            {
                base.Dispatcher.Invoke(new System.Action(this.ShowServiceStatus));
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(this.logger, exception);
            }
        }

        /// <summary>
        /// Runs on the monitor thread. After a five-second wait it starts the service if it is
        /// neither running nor already starting; any exception is logged and there is no retry.
        /// </summary>
        private void EnsureServiceRunning()
        {
            try
            {
                Thread.Sleep(5000);
                ServiceController serviceController = new ServiceController(ResourceStrings.br(2083735922));
                if (serviceController.Status != ServiceControllerStatus.Running && serviceController.Status != ServiceControllerStatus.StartPending)
                {
                    serviceController.Start();
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(this.logger, exception);
            }
        }

        private void ShowServiceStatus()
        {
            this.statusText.Text = ElmeTec.PrinterModel.status;
            // Green only when the shared status equals one fixed resource string; any other text
            // shows red.
            this.statusText.Foreground = (!ElmeTec.PrinterModel.status.Equals(ResourceStrings.br(2083735663)) ? Brushes.Red : Brushes.Green);
        }
    }
}
