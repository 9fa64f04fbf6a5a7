/*
 * Lets the user view and edit the single printer held in the static CurrentPrinter. The
 * constructor looks up the named controls, fills the model list, requests gateway detection and
 * paints the stored printer. Clicking the edit label opens an edit panel over a dimmed main panel.
 * Save validates the form, replaces CurrentPrinter, repaints, and sends the printer info and a
 * detect-gateway message over the pipe; then, on a background thread, it restarts the printer
 * service if the interface changed. RefreshPrinterDisplay and ShowStatus marshal onto the UI
 * thread through the Dispatcher, so they can be called from other threads.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElmeTec;
using log4net;

namespace AccountWindows
{
    public sealed partial class PrinterSettingsWindow : Window
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PrinterSettingsWindow));

        /// <summary>
        /// Shared printer settings, starting with an empty model and interface, so the first Save
        /// never triggers a service restart because RestartServiceIfInterfaceChanged skips an empty
        /// old interface. Save replaces this object rather than editing it in place.
        /// </summary>
        public static PrinterModel CurrentPrinter = new PrinterModel(string.Empty, string.Empty, string.Empty, ResourceStrings.br(2083735619));

        /// <summary>
        /// Read by UpdateDetailsOverlay: true shows detailsOverlay and dims mainPanel to 0.5
        /// opacity, false hides it; it starts as true.
        /// </summary>
        public static bool ShowDetails = true;

        /// <summary>
        /// Set in the constructor; GetInstance returns the most recently constructed window, or
        /// null before any exists.
        /// </summary>
        private static PrinterSettingsWindow instance;

        private ComboBox modelComboBox;

        private ComboBox interfaceComboBox;

        private Grid editPanel;

        private Grid mainPanel;

        private Grid printerInfoPanel;

        private Grid emptyPanel;

        private Grid footerPanel;

        private TextBox ipAddressTextBox;

        private TextBlock modelText;

        private TextBlock ipAddressLabel;

        private TextBlock interfaceText;

        private TextBlock ipAddressText;

        private TextBlock statusText;

        private TextBlock editButtonText;

        private Grid detailsOverlay;

        public PrinterSettingsWindow()
        {
            this.InitializeComponent();
            try
            {
                // Assigned before the control lookups, so GetInstance returns this window even if
                // a lookup or cast below throws.
                PrinterSettingsWindow.instance = this;
                this.modelComboBox = (ComboBox)this.FindName(ResourceStrings.br(2083735871));
                this.interfaceComboBox = (ComboBox)this.FindName(ResourceStrings.br(2083735857));
                this.editPanel = (Grid)this.FindName(ResourceStrings.br(2083737311));
                this.mainPanel = (Grid)this.FindName(ResourceStrings.br(2083737288));
                this.printerInfoPanel = (Grid)this.FindName(ResourceStrings.br(2083737322));
                this.emptyPanel = (Grid)this.FindName(ResourceStrings.br(2083737234));
                this.footerPanel = (Grid)this.FindName(ResourceStrings.br(2083737278));
                this.ipAddressTextBox = (TextBox)this.FindName(ResourceStrings.br(2083737259));
                this.modelText = (TextBlock)this.FindName(ResourceStrings.br(2083737182));
                this.ipAddressLabel = (TextBlock)this.FindName(ResourceStrings.br(2083737164));
                this.interfaceText = (TextBlock)this.FindName(ResourceStrings.br(2083737153));
                this.ipAddressText = (TextBlock)this.FindName(ResourceStrings.br(2083737195));
                this.statusText = (TextBlock)this.FindName(ResourceStrings.br(2083737109));
                this.editButtonText = (TextBlock)this.FindName(ResourceStrings.br(2083737088));
                this.detailsOverlay = (Grid)this.FindName(ResourceStrings.br(2083737133));
                // Fixed set of model names taken from resource strings; ShowEditPanel selects an
                // entry by matching CurrentPrinter.model against these strings.
                this.modelComboBox.ItemsSource = new List<string>
                {
                    ResourceStrings.br(2083737561),
                    ResourceStrings.br(2083737546),
                    ResourceStrings.br(2083737597),
                    ResourceStrings.br(2083737578),
                    ResourceStrings.br(2083737501),
                    ResourceStrings.br(2083737482),
                    ResourceStrings.br(2083737528),
                    ResourceStrings.br(2083737513),
                    ResourceStrings.br(2083737433),
                    ResourceStrings.br(2083737416),
                    ResourceStrings.br(2083737467),
                    ResourceStrings.br(2083737450),
                    ResourceStrings.br(2083737373),
                    ResourceStrings.br(2083737356),
                    ResourceStrings.br(2083737407),
                    ResourceStrings.br(2083737392),
                    ResourceStrings.br(2083736794),
                    ResourceStrings.br(2083736780),
                    ResourceStrings.br(2083736769),
                    ResourceStrings.br(2083736816),
                    ResourceStrings.br(2083736805),
                    ResourceStrings.br(2083736724),
                    ResourceStrings.br(2083736766),
                    ResourceStrings.br(2083736755),
                    ResourceStrings.br(2083736738),
                    ResourceStrings.br(2083736663),
                    ResourceStrings.br(2083736648),
                    ResourceStrings.br(2083736699),
                    ResourceStrings.br(2083736680),
                    ResourceStrings.br(2083736598),
                    ResourceStrings.br(2083736583),
                    ResourceStrings.br(2083736629),
                    ResourceStrings.br(2083736614),
                    ResourceStrings.br(2083737051),
                    ResourceStrings.br(2083737034),
                    ResourceStrings.br(2083737082),
                    ResourceStrings.br(2083737067),
                    ResourceStrings.br(2083736989),
                    ResourceStrings.br(2083736974),
                    ResourceStrings.br(2083736961),
                    ResourceStrings.br(2083737010),
                    ResourceStrings.br(2083736997),
                    ResourceStrings.br(2083736917),
                    ResourceStrings.br(2083736902),
                    ResourceStrings.br(2083736953),
                    ResourceStrings.br(2083736937),
                    ResourceStrings.br(2083736854),
                    ResourceStrings.br(2083736840),
                    ResourceStrings.br(2083736888),
                    ResourceStrings.br(2083736872),
                    ResourceStrings.br(2083734233),
                    ResourceStrings.br(2083734216),
                    ResourceStrings.br(2083734266),
                    ResourceStrings.br(2083734253),
                    ResourceStrings.br(2083734173),
                    ResourceStrings.br(2083734158),
                    ResourceStrings.br(2083734144),
                    ResourceStrings.br(2083734194),
                    ResourceStrings.br(2083734180),
                    ResourceStrings.br(2083734102)
                };
                // Requests gateway detection, then paints from CurrentPrinter; this runs on the UI
                // thread, so the Dispatcher.Invoke calls inside RefreshPrinterDisplay execute
                // inline.
                PipeCommandService.SendDetectGateway();
                this.RefreshPrinterDisplay();
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        public static PrinterSettingsWindow GetInstance()
        {
            return PrinterSettingsWindow.instance;
        }

        private void OnEditTextMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The compared string is the one Save and ShowPrinterDetails write into
                // editButtonText once a printer is shown. In that case the editor is pre-filled
                // from CurrentPrinter; otherwise it opens with its fields as they already are.
                if (this.EditText.Text == ResourceStrings.br(2083734088))
                {
                    this.ShowEditPanel(sender, e);
                }
                else
                {
                    this.editPanel.Visibility = Visibility.Visible;
                    this.mainPanel.Opacity = 0.5;
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rejects the save when model or interface is empty, or when the IP box is empty
                // for any interface other than the IP-less one. Example: a non-exempt interface
                // with a blank IP shows the error box and leaves CurrentPrinter and the display
                // untouched.
                if (string.IsNullOrEmpty(this.modelComboBox.Text) || string.IsNullOrEmpty(this.interfaceComboBox.Text) || (!this.interfaceComboBox.Text.Equals(ResourceStrings.br(2083734135)) && string.IsNullOrEmpty(this.ipAddressTextBox.Text)))
                {
                    MessageBox.Show(ResourceStrings.br(2083734125), ResourceStrings.br(2083736165), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    // Captured before CurrentPrinter is replaced; it is the only record of the
                    // previous interface that the restart decision can compare against.
                    string printerInterface = PrinterSettingsWindow.CurrentPrinter.printerInterface;
                    // The new printer starts with a fixed resource IP value, which is overwritten
                    // below from the text box unless the interface is the IP-less one.
                    PrinterSettingsWindow.CurrentPrinter = new PrinterModel(this.modelComboBox.Text, this.interfaceComboBox.Text, ResourceStrings.br(2083734025), ResourceStrings.br(2083735619));
                    this.emptyPanel.Visibility = Visibility.Collapsed;
                    this.printerInfoPanel.Visibility = Visibility.Visible;
                    // Stays red until a later ShowStatus or ShowPrinterDetails call repaints it;
                    // the text comes from the shared static status, not from the new printer.
                    this.statusText.Foreground = Brushes.Red;
                    this.modelText.Text = PrinterSettingsWindow.CurrentPrinter.model;
                    this.interfaceText.Text = PrinterSettingsWindow.CurrentPrinter.printerInterface;
                    if (!this.interfaceComboBox.Text.Equals(ResourceStrings.br(2083734135)))
                    {
                        PrinterSettingsWindow.CurrentPrinter.ipAddress = this.ipAddressTextBox.Text;
                    }
                    this.ipAddressText.Text = PrinterSettingsWindow.CurrentPrinter.ipAddress;
                    this.statusText.Text = ElmeTec.PrinterModel.status;
                    this.editPanel.Visibility = Visibility.Collapsed;
                    this.mainPanel.Opacity = 1.0;
                    // Puts the label into the state that makes the next edit click pre-fill the
                    // form from CurrentPrinter.
                    this.editButtonText.Text = ResourceStrings.br(2083734088);
                    // The printer info is sent before the detect-gateway message and before any
                    // restart, so the service has the new settings when it comes back up.
                    PipeCommandService.SendPrinterInfo(PrinterSettingsWindow.CurrentPrinter);
                    PipeCommandService.SendDetectGateway();
                    // Runs on its own thread, so the five-second delay and the service restart do
                    // not block the window.
                    this.RestartServiceIfInterfaceChanged(printerInterface, PrinterSettingsWindow.CurrentPrinter.printerInterface);
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.editPanel.Visibility = Visibility.Collapsed;
                this.mainPanel.Opacity = 1.0;
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        private void OnInterfaceDropDownClosed(object sender, EventArgs e)
        {
            this.UpdateIpAddressState();
        }

        private void OnInterfaceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateIpAddressState();
        }

        /// <summary>
        /// Called from both the drop-down-closed and selection-changed handlers, so the IP box
        /// state is refreshed on either event. For the IP-less interface the box is disabled and
        /// the label recoloured; the colours are resource strings parsed by BrushConverter, which
        /// throws on an unparsable value, and that exception is logged.
        /// </summary>
        private void UpdateIpAddressState()
        {
            try
            {
                if (this.InterfaceSelector.Text.Equals(ResourceStrings.br(2083734135)))
                {
                    this.ipAddressTextBox.IsEnabled = false;
                    this.ipAddressLabel.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(ResourceStrings.br(2083734079));
                }
                else
                {
                    this.ipAddressTextBox.IsEnabled = true;
                    this.ipAddressLabel.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(ResourceStrings.br(2083734065));
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        public void RefreshPrinterDisplay()
        {
            try
            {
                // Details are filled only for a valid printer, while the overlay step below runs
                // either way. Each Invoke runs its action synchronously on the UI thread.
                if (PrinterSettingsWindow.CurrentPrinter.isValid())
                {
                    base.Dispatcher.Invoke(new System.Action(this.ShowPrinterDetails));
                }
                base.Dispatcher.Invoke(new System.Action(this.ApplyDetailsVisibility));
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        /// <summary>
        /// value picks only the colour (true green, false red); the text always comes from the
        /// shared static status. Invoke makes this callable from any thread, and nothing is done
        /// while CurrentPrinter is null.
        /// </summary>
        public void ShowStatus(bool value)
        {
            if (PrinterSettingsWindow.CurrentPrinter != null)
            {
                try
                {
                    base.Dispatcher.Invoke(new System.Action(delegate()
                    {
                        this.statusText.Text = ElmeTec.PrinterModel.status;
                        this.statusText.Foreground = (!value ? Brushes.Red : Brushes.Green);
                    }));
                }
                catch (Exception exception)
                {
                    EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
                }
            }
        }

        private void OnInfoIconMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                new AccountDetailsWindow().Show();
                this.Close();
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        private void ShowEditPanel(object sender, MouseEventArgs e)
        {
            try
            {
                this.editPanel.Visibility = Visibility.Visible;
                this.mainPanel.Opacity = 0.5;
                // The model is selected by matching against the string list, while the interface
                // is set through the combo box Text.
                this.modelComboBox.SelectedItem = PrinterSettingsWindow.CurrentPrinter.model;
                this.interfaceComboBox.Text = PrinterSettingsWindow.CurrentPrinter.printerInterface;
                // For the IP-less interface the box is disabled and keeps whatever text it already
                // holds.
                if (!PrinterSettingsWindow.CurrentPrinter.printerInterface.Equals(ResourceStrings.br(2083734135)))
                {
                    this.ipAddressTextBox.IsEnabled = true;
                    this.ipAddressTextBox.Text = PrinterSettingsWindow.CurrentPrinter.ipAddress;
                }
                else
                {
                    this.ipAddressTextBox.IsEnabled = false;
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        private void RestartServiceIfInterfaceChanged(string printerInterfaceOld, string printerInterfaceNew)
        {
            new Thread(delegate()
            {
                try
                {
                    // Example: an empty old interface means no restart, and an old value equal to
                    // the new one means no restart. Only a non-empty, different old value leads to
                    // a log entry, a five-second wait and a restart.
                    if (!string.IsNullOrEmpty(printerInterfaceOld) && !printerInterfaceNew.Equals(printerInterfaceOld))
                    {
                        EncryptionHelper.LogInfo(PrinterSettingsWindow.logger, ResourceStrings.br(2083735830));
                        // Delays the restart by five seconds after Save has already sent the new
                        // printer info over the pipe.
                        Thread.Sleep(5000);
                        PrinterSettingsWindow.RestartPrinterService();
                    }
                }
                catch (Exception exception)
                {
                    EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
                }
            }).Start();
        }

        /// <summary>
        /// Stops the service unless it is already stopped, waits up to 10 s for Stopped, then
        /// starts it and waits again for Running. A WaitForStatus timeout throws, is logged, and
        /// leaves the service in whatever state it reached. Called from MainWindow's restart thread
        /// and from the interface-change thread.
        /// </summary>
        public static void RestartPrinterService()
        {
            try
            {
                using ServiceController serviceController = new ServiceController(ResourceStrings.br(2083735922));
                int tickCount = Environment.TickCount;
                int tickCount2 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(10000.0);
                // A service that is already stopped is only started.
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                }
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                // Both tick counts are read before the stop, so their difference is near zero and
                // the start wait again gets about 10 000 ms.
                timeout = TimeSpan.FromMilliseconds(10000 - (tickCount - tickCount2));
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        /// <summary>
        /// Uses the same colour rule as MainWindow: green only for one fixed status string, red
        /// otherwise.
        /// </summary>
        private void ShowPrinterDetails()
        {
            try
            {
                this.emptyPanel.Visibility = Visibility.Collapsed;
                this.printerInfoPanel.Visibility = Visibility.Visible;
                this.modelText.Text = PrinterSettingsWindow.CurrentPrinter.model;
                this.interfaceText.Text = PrinterSettingsWindow.CurrentPrinter.printerInterface;
                this.ipAddressText.Text = PrinterSettingsWindow.CurrentPrinter.ipAddress;
                this.editButtonText.Text = ResourceStrings.br(2083734088);
                this.statusText.Text = ElmeTec.PrinterModel.status;
                this.statusText.Foreground = (!ElmeTec.PrinterModel.status.Equals(ResourceStrings.br(2083735663)) ? Brushes.Red : Brushes.Green);
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        /// <summary>
        /// Uses the same 0.5 dimming of mainPanel as the edit panel, so the overlay and the editor
        /// look alike behind their panels.
        /// </summary>
        private void UpdateDetailsOverlay()
        {
            try
            {
                if (PrinterSettingsWindow.ShowDetails)
                {
                    this.detailsOverlay.Visibility = Visibility.Visible;
                    this.mainPanel.Opacity = 0.5;
                }
                else
                {
                    this.detailsOverlay.Visibility = Visibility.Collapsed;
                    this.mainPanel.Opacity = 1.0;
                }
            }
            catch (Exception exception)
            {
                EncryptionHelper.LogError(PrinterSettingsWindow.logger, exception);
            }
        }

        /// <summary>
        /// Parameterless wrapper that RefreshPrinterDisplay passes to Dispatcher.Invoke.
        /// </summary>
        private void ApplyDetailsVisibility()
        {
            this.UpdateDetailsOverlay();
        }
    }
}
