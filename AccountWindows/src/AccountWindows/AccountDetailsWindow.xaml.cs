/*
 * Shows and edits the account ID, gateway password and domain kept in the static CurrentAccount.
 * Clicking a shown value opens its edit panel over the dimmed main grid. Save rejects empty input,
 * updates CurrentAccount and the label, then sends the whole model through
 * PipeCommandService.SendAccountDetails; Cancel only hides the panel. The constructor registers
 * the window as the static instance, so other code can reach RefreshDisplay through GetInstance.
 * The static flags isBusyEnabled and hasPendingChanges are shared by every window instance and are
 * also read from background threads.
 */
namespace AccountWindows
{
    using ElmeTec;
    using log4net.Util;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Threading;
    using AccountWindows;

    public sealed partial class AccountDetailsWindow : Window
    {
        /// <summary>
        /// Main content that is dimmed to 0.5 opacity while an edit panel or the busy overlay is
        /// shown.
        /// </summary>
        private Grid allGrid;
        private static AccountDetailsWindow instance;

        /// <summary>
        /// Static, so the values outlive the window and are seen by any later window. The empty
        /// start values make isValid false, so the labels keep their XAML text until all three
        /// values are set.
        /// </summary>
        public static AccountDetailsModel CurrentAccount = new AccountDetailsModel(string.Empty, string.Empty, string.Empty); //accountId,gatewayPassword,domain
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AccountDetailsWindow));
        /// <summary>
        /// Starts true, so the first window shows the busy overlay and schedules a service restart
        /// until other code clears the flag.
        /// </summary>
        public static bool isBusyEnabled = true;
        /// <summary>
        /// Becomes true once a stored account ID is replaced and is never reset in this class. It
        /// is passed along with every SendAccountDetails call.
        /// </summary>
        public static bool hasPendingChanges = false;

        /// <summary>
        /// Returns null until a window has been constructed, and otherwise the most recently
        /// constructed one.
        /// </summary>
        public static AccountDetailsWindow GetInstance()
        {
            return instance;
        }

        public AccountDetailsWindow()
        {
            InitializeComponent();
            // Assigned before the try, so GetInstance returns this window even when a lookup below
            // throws.
            instance = this;
            try
            {
                // Each cast throws if the named element has another type. The catch then logs it
                // and skips the remaining lookups, RefreshDisplay and the restart.
                this.txtUserName = (TextBlock)this.FindName("txtUserName");
                this.txtPassword = (TextBlock)this.FindName("txtPassword");
                this.txtDomainName = (TextBlock)this.FindName("txtDomainName");
                this.updateAccIdGrid = (Grid)this.FindName("updateAccIdGrid");
                this.updatePasswordGrid = (Grid)this.FindName("updatePasswordGrid");
                this.updateDomainGrid = (Grid)this.FindName("updateDomainGrid");
                // allGrid is bound to the XAML element named progressGrid, while the progressGrid
                // field is bound to showStatusGrid below.
                this.allGrid = (Grid)this.FindName("progressGrid");
                this.editACIDTxtBox = (TextBox)this.FindName("editACIDTxtBox");
                this.editPasswordPassBox = (PasswordBox)this.FindName("editPasswordPassBox");
                this.editDomainTxtBox = (TextBox)this.FindName("editDomainTxtBox");
                this.progressGrid = (Grid)this.FindName("showStatusGrid");
                RefreshDisplay();
                restartServiceIfBusy();
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// The three show handlers differ only in which panel they open and which CurrentAccount
        /// value they preload into its editor.
        /// </summary>
        private void showAccountIdBox(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                updateAccIdGrid.Visibility = Visibility.Visible;
                allGrid.Opacity = .5;
                editACIDTxtBox.Text = CurrentAccount.accountId;
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }
        private void showPasswordBox(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                updatePasswordGrid.Visibility = Visibility.Visible;
                allGrid.Opacity = .5;
                editPasswordPassBox.Password = CurrentAccount.gatewayPassword;
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }
        private void showDomainBox(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                updateDomainGrid.Visibility = Visibility.Visible;
                allGrid.Opacity = .5;
                editDomainTxtBox.Text = CurrentAccount.domain;
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Replaces this window with PrinterSettingsWindow.
        /// </summary>
        private void showStatusBox(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                new PrinterSettingsWindow().Show();
                this.Close();
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Leaves the typed text in the box; it is overwritten with the stored value when the panel
        /// next opens.
        /// </summary>
        private void plbCancelAccountDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                updateAccIdGrid.Visibility = Visibility.Hidden;
                allGrid.Opacity = 1;
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Replacing an existing ID clears the values tied to it. Example: stored "A1", typed "B2":
        /// the pending flag is set, password and domain are emptied, their labels show prompts,
        /// SendError is sent, and a restart follows. A first entry (stored ID empty) or the same ID
        /// retyped skips that branch.
        /// </summary>
        private void plbSaveAccountDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(editACIDTxtBox.Text))
                {
                    if (!string.IsNullOrEmpty(CurrentAccount.accountId) && !editACIDTxtBox.Text.Equals(CurrentAccount.accountId))
                    {
                        hasPendingChanges = true;
                        CurrentAccount.gatewayPassword = string.Empty;
                        CurrentAccount.domain = string.Empty;
                        txtDomainName.Text = "Enter Domain Info";
                        txtPassword.Text = "Enter Password";
                        PipeCommandService.SendError();
                        // The restart runs on a new thread after 2000 ms, so the UI thread is not
                        // blocked while it waits.
                        new Thread(delegate() { Thread.Sleep(2000); PrinterSettingsWindow.RestartPrinterService(); }).Start();
                    }
                    txtUserName.Text = editACIDTxtBox.Text;
                    CurrentAccount.accountId = editACIDTxtBox.Text;
                    updateAccIdGrid.Visibility = Visibility.Hidden;
                    allGrid.Opacity = 1;
                    // Sends the full model, including the just-cleared password and domain when
                    // the ID changed.
                    PipeCommandService.SendAccountDetails(CurrentAccount, hasPendingChanges);
                }
                else
                {
                    MessageBox.Show("Please enter valid ACCOUNT ID ", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        private void plbCancelPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                updatePasswordGrid.Visibility = Visibility.Hidden;
                allGrid.Opacity = 1;
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        private void plbSavePassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(editPasswordPassBox.Password))
                {
                    // The label shows one asterisk per character, for example "********" for an
                    // 8-character password, never the password itself.
                    txtPassword.Text = new string('*', editPasswordPassBox.Password.Length);
                    CurrentAccount.gatewayPassword = editPasswordPassBox.Password;
                    updatePasswordGrid.Visibility = Visibility.Hidden;
                    allGrid.Opacity = 1;
                    PipeCommandService.SendAccountDetails(CurrentAccount, hasPendingChanges);
                }
                else {
                    MessageBox.Show("Please enter valid GATEWAY PASSWORD ", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        private void plbCancelDomain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                updateDomainGrid.Visibility = Visibility.Hidden;
                allGrid.Opacity = 1;
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Same flow as the password save, but the label shows the domain text as typed.
        /// </summary>
        private void plbSaveDomain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(editDomainTxtBox.Text))
                {
                    txtDomainName.Text = editDomainTxtBox.Text;
                    CurrentAccount.domain = editDomainTxtBox.Text;
                    updateDomainGrid.Visibility = Visibility.Hidden;
                    allGrid.Opacity = 1;
                    PipeCommandService.SendAccountDetails(CurrentAccount, hasPendingChanges);
                }
                else
                {
                    MessageBox.Show("Please enter valid Domain", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Public entry point for other code. Dispatcher.Invoke runs each step on the UI thread and
        /// waits for it, so callers may be on any thread. Labels change only when all three values
        /// are set; the busy overlay check always runs.
        /// </summary>
        public void RefreshDisplay()
        {
            try
            {
                if (CurrentAccount.isValid())
                {
                    this.Dispatcher.Invoke(new Action(delegate()
                    {
                        setData();
                    }));
                }
                // Exceptions thrown inside the delegates come back through Invoke and are logged
                // by the catch below.
                this.Dispatcher.Invoke(new Action(delegate()
                {
                    checkAndShowLoadingGrid();
                }));
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Replaces this window with MainWindow.
        /// </summary>
        private void goBack(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                new MainWindow().Show();
                this.Close();
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Shows the overlay and dims the content while busy, otherwise hides it and restores full
        /// opacity.
        /// </summary>
        private void checkAndShowLoadingGrid()
        {
            try
            {
                if (isBusyEnabled)
                {
                    progressGrid.Visibility = Visibility.Visible;
                    allGrid.Opacity = .5;
                }
                else
                {
                    progressGrid.Visibility = Visibility.Hidden;
                    allGrid.Opacity = 1;
                }
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        private void restartServiceIfBusy()
        {
            try
            {
                if (isBusyEnabled)
                {
                    // The flag is checked again after 3000 ms, so no restart happens if it was
                    // cleared during the wait.
                    new Thread(delegate() { Thread.Sleep(3000); if (isBusyEnabled) { PrinterSettingsWindow.RestartPrinterService(); } }).Start();
                }
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
        }

        /// <summary>
        /// Called only after isValid succeeds, so gatewayPassword is non-null and its Length is
        /// safe to read.
        /// </summary>
        private void setData()
        {
            txtUserName.Text = CurrentAccount.accountId;
            txtPassword.Text = new string('*', CurrentAccount.gatewayPassword.Length);
            txtDomainName.Text = CurrentAccount.domain;
        }

    }
}
