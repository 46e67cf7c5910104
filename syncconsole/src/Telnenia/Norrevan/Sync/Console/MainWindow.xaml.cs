/*
 * Code-behind for the main window of a tray-resident sync console that switches between status,
 * log, export, client and about panels, and shows the progress of synchronization and export work
 * run by SyncManager. Each menu click picks a panel by the menu item's header text and starts a
 * loader that shows a spinner and disables the menu until the panel's data, read from LocalDB, is
 * filled in. Combo boxes are filled in the same order as the cached lists _logData,
 * _exportClientList and _exportClientFeatures, so a combo's SelectedIndex is used directly as an
 * index into its list. A status worker started by the constructor ticks every 400 ms to refresh
 * the export and sync displays, to start a synchronization once the wait interval has run out, and
 * to check for updates. Closing the window only hides it until exit is confirmed from the menu,
 * and that confirmation also stops the status worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telnenia.Norrevan.Sync.Console.Control;
using Telnenia.Norrevan.Sync.Lib;
using Telnenia.Norrevan.Sync.Lib.Entities;
// ReSharper disable PossibleNullReferenceException

namespace Telnenia.Norrevan.Sync.Console
{
    public partial class MainWindow
    {
        /// <summary>
        /// Minimum number of minutes between two update checks in CheckForUpdates; a check runs
        /// only when more than this many minutes have passed since _lastUpdateCheck.
        /// </summary>
        private const int UPDATE_INTERVAL_IN_MINUTES = 5;

        /// <summary>
        /// Windows Forms tray icon that stays visible while the window is hidden, and gives the
        /// user a way to bring the window back.
        /// </summary>
        private readonly System.Windows.Forms.NotifyIcon _notifyIcon = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// Stays true until the user confirms exit from the menu. While it is true, OnClosing hides
        /// the window instead of closing it. Once it is false, the status worker cancels itself on
        /// its next tick.
        /// </summary>
        private bool _preventClose = true;

        /// <summary>
        /// Per-client logs in the same order as the CmbLogClient items. The log combo handlers
        /// index this list by the client combo's SelectedIndex.
        /// </summary>
        private List<ClientLog> _logData;
        /// <summary>
        /// Clients in the same order as the CmbExportClient items. The client ID passed to the
        /// export is read from here by SelectedIndex.
        /// </summary>
        private List<ClientData> _exportClientList;
        /// <summary>
        /// Features of the selected export client in the same order as the CmbExportFeature items.
        /// The list is rebuilt each time the client selection changes.
        /// </summary>
        private List<FeatureData> _exportClientFeatures;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first status tick always performs an update check.
        /// </summary>
        private DateTime _lastUpdateCheck;

        public MainWindow()
        {
            InitializeComponent();

            // The icon path is relative, so it resolves against the process's current working
            // directory.
            _notifyIcon.Icon = new System.Drawing.Icon(@"Images/icon_32.ico");
            _notifyIcon.Visible = true;
            // A click on the tray icon restores a hidden or minimized window. Show alone would
            // leave a minimized window minimized, so the state is also set to Normal.
            _notifyIcon.Click += (sender, args) =>
            {
                Show();
                WindowState = WindowState.Normal;
            };

            // Applies the starting layout: the status panel is shown if the menu is enabled.
            UpdateVisibility();
            // Synchronization is stopped before the status worker starts. Any new run is then
            // started only by PublishSyncStatus, once the wait interval has elapsed.
            SyncManager.StopSynchronization();
            StartStatusWorker();

            LblVersion.Content = "Versão " + EnvironmentSettings.GetVersion();
        }

        /// <summary>
        /// Called for every window state change. Minimizing therefore sends the window to the tray
        /// instead of the taskbar.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            UpdateVisibility();

            base.OnStateChanged(e);
        }

        /// <summary>
        /// Hides the window when it is minimized. Otherwise it shows the window, and if no loader
        /// is running it resets the view to the status panel. The loaders disable SyncMenu while
        /// they work, so a restore during a load keeps the current panel.
        /// </summary>
        private void UpdateVisibility()
        {
            if (WindowState == WindowState.Minimized)
            {
                Hide();
                return;
            }

            Show();

            if (SyncMenu.IsEnabled)
            {
                StatusGroup.Visibility = Visibility.Visible;
                LogGroup.Visibility = Visibility.Hidden;
                ExportGroup.Visibility = Visibility.Hidden;
                ClientsGroup.Visibility = Visibility.Hidden;
                AboutGroup.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The tray icon is made invisible after the window closes so that no icon is left behind
        /// in the notification area.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _notifyIcon.Visible = false;
        }

        /// <summary>
        /// Unless exit has been confirmed, a close request from the title bar or Alt+F4 hides the
        /// window and cancels the close, which keeps the application running in the tray.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            if (!_preventClose) return;

            Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// Dispatches on the exact header text, underscore access-key marker included, so renaming
        /// a menu header in XAML stops its case from matching. Unknown headers and a null sender
        /// reach no case and do nothing.
        /// </summary>
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            switch ((sender as MenuItem)?.Header.ToString())
            {
                case "_Sair":
                    {
                        var result = MessageBox.Show("A aplicação será encerrada e todas as sincronizações serão paradas. Deseja continuar?", "Fechar o Norrevan Sync", MessageBoxButton.YesNo);

                        if (result != MessageBoxResult.Yes)
                            break;

                        // _preventClose must be cleared before Close, because OnClosing would
                        // otherwise cancel the close. Clearing it also makes the status worker
                        // stop on its next tick.
                        _preventClose = false;
                        Close();
                        break;
                    }
                case "_Situação":
                    {
                        StatusGroup.Visibility = Visibility.Visible;
                        LogGroup.Visibility = Visibility.Hidden;
                        ExportGroup.Visibility = Visibility.Hidden;
                        ClientsGroup.Visibility = Visibility.Hidden;
                        AboutGroup.Visibility = Visibility.Hidden;
                        break;
                    }
                case "_Log de Erros":
                    {
                        StatusGroup.Visibility = Visibility.Hidden;
                        LogGroup.Visibility = Visibility.Visible;
                        ExportGroup.Visibility = Visibility.Hidden;
                        ClientsGroup.Visibility = Visibility.Hidden;
                        AboutGroup.Visibility = Visibility.Hidden;
                        LoadLog();
                        break;
                    }
                case "_Exportar":
                    {
                        StatusGroup.Visibility = Visibility.Hidden;
                        LogGroup.Visibility = Visibility.Hidden;
                        ExportGroup.Visibility = Visibility.Visible;
                        ClientsGroup.Visibility = Visibility.Hidden;
                        AboutGroup.Visibility = Visibility.Hidden;
                        LoadExportOptions();
                        break;
                    }
                case "_Gerenciar Clientes":
                    {
                        StatusGroup.Visibility = Visibility.Hidden;
                        LogGroup.Visibility = Visibility.Hidden;
                        ExportGroup.Visibility = Visibility.Hidden;
                        ClientsGroup.Visibility = Visibility.Visible;
                        AboutGroup.Visibility = Visibility.Hidden;
                        LoadClients();
                        break;
                    }
                // This case hides every panel and shows none in their place.
                case "_Opções de Sincronização":
                    {
                        StatusGroup.Visibility = Visibility.Hidden;
                        LogGroup.Visibility = Visibility.Hidden;
                        ExportGroup.Visibility = Visibility.Hidden;
                        ClientsGroup.Visibility = Visibility.Hidden;
                        AboutGroup.Visibility = Visibility.Hidden;
                        break;
                    }
                case "_Helpdesk & Suporte":
                    {
                        // Process.Start with a web address opens it in the default browser through
                        // the shell.
                        Process.Start("http://support.example/");
                        break;
                    }
                case "_Sobre o Norrevan Sync":
                    {
                        StatusGroup.Visibility = Visibility.Hidden;
                        LogGroup.Visibility = Visibility.Hidden;
                        ExportGroup.Visibility = Visibility.Hidden;
                        ClientsGroup.Visibility = Visibility.Hidden;
                        AboutGroup.Visibility = Visibility.Visible;
                        break;
                    }
            }
        }

        #region Log Operations
        /// <summary>
        /// Loads the error log into the log panel. DoWork only sleeps 200 ms and then reports
        /// progress. Because the worker is created on the UI thread, ProgressChanged runs on that
        /// thread, so the LocalDB read and the combo filling happen there after the spinner has had
        /// time to appear. The menu and the log group stay disabled until that handler finishes.
        /// </summary>
        private void LoadLog()
        {
            LoadingSpinner.Visibility = Visibility.Visible;
            SyncMenu.IsEnabled = false;
            LogGroup.IsEnabled = false;

            // The combos are cleared before the reload so that their indexes can't point past the
            // new _logData.
            CmbLogClient.Items.Clear();
            CmbLogNum.Items.Clear();

            var asyncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            asyncWorker.DoWork += (e, s) =>
            {
                Thread.Sleep(200);
                asyncWorker.ReportProgress(0);
            };

            asyncWorker.ProgressChanged += (e, s) =>
            {
                _logData = LocalDB.ListFullLog();

                foreach (var cliLog in _logData)
                {
                    CmbLogClient.Items.Add("Cliente " + cliLog.ClientID + " [ADM:" + cliLog.AdmLogin + "]");
                }

                // Selecting the first client raises CmbLogClient_OnSelectionChanged, which fills
                // the log-number combo and then picks its first entry.
                if (CmbLogClient.Items.Count > 0)
                    CmbLogClient.SelectedIndex = 0;

                LoadingSpinner.Visibility = Visibility.Hidden;
                SyncMenu.IsEnabled = true;
                LogGroup.IsEnabled = true;
            };

            asyncWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Lists the selected client's logs newest first. For a client with 3 logs the items are
        /// "Log 3", "Log 2", "Log 1". A negative index, such as after the Items.Clear in LoadLog,
        /// leaves the combo empty.
        /// </summary>
        private void CmbLogClient_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CmbLogNum.Items.Clear();

            if (CmbLogClient.SelectedIndex < 0)
                return;

            for (var i = _logData[CmbLogClient.SelectedIndex].Log.Count; i > 0; i--)
            {
                CmbLogNum.Items.Add("Log " + i);
            }

            if (CmbLogNum.Items.Count > 0)
                CmbLogNum.SelectedIndex = 0;
        }

        private void CmbLogNum_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list is emptied first, so an invalid selection leaves the list blank instead of
            // showing a stale log.
            LstLog.ItemsSource = new List<string>();

            if (CmbLogClient.SelectedIndex < 0)
                return;

            if (CmbLogNum.SelectedIndex < 0)
                return;

            var thisClient = _logData[CmbLogClient.SelectedIndex];
            // Maps the reversed combo order back to list order. With 3 logs, index 0 ("Log 3")
            // reads Log[2], and index 2 ("Log 1") reads Log[0].
            var thisLog = thisClient.Log[thisClient.Log.Count - (CmbLogNum.SelectedIndex + 1)];
            LstLog.ItemsSource = thisLog;
        }

        /// <summary>
        /// Copies the selected list box items to the clipboard, one per line. Each item is prefixed
        /// with CR LF, and the first two characters are then cut off. For the items "a" and "b",
        /// "\r\na\r\nb" becomes "a\r\nb".
        /// </summary>
        private void CtrlCCopyCmdExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var thisListBox = (ListBox)sender;
            var allSelectedItemsString = thisListBox.SelectedItems.Cast<object>().Aggregate("", (current, selectedItem) => current + ("\r\n" + selectedItem));
            // With nothing selected the aggregate is an empty string, so nothing is copied and the
            // clipboard keeps its content.
            if (allSelectedItemsString.Length < 2)
                return;
            Clipboard.SetText(allSelectedItemsString.Substring(2));
        }

        /// <summary>
        /// Ctrl+C is always allowed. An empty selection is handled in the executed handler.
        /// </summary>
        private void CtrlCCopyCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion

        #region Clients Operations
        /// <summary>
        /// Rebuilds the client grid from the configuration's client list, using the same delayed
        /// ProgressChanged pattern as LoadLog so that the work runs on the UI thread. Each row is
        /// an ExpandoObject with ClientID, Login and a formatted cache size. BtnRemoveClientClick
        /// reads these same members back through dynamic, so renaming them here breaks removal.
        /// </summary>
        private void LoadClients()
        {
            LoadingSpinner.Visibility = Visibility.Visible;
            SyncMenu.IsEnabled = false;
            ClientsGroup.IsEnabled = false;

            // The password box is cleared on every reload, which covers both the success and
            // failure paths of add and remove.
            TxtPassword.Password = "";

            var asyncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            asyncWorker.DoWork += (e, s) =>
            {
                Thread.Sleep(200);
                asyncWorker.ReportProgress(0);
            };

            asyncWorker.ProgressChanged += (e, s) =>
            {
                var config = LocalDB.GetConfigurationData();

                var itemSource = new List<dynamic>();
                foreach (var cli in config.Clients)
                {
                    dynamic item = new ExpandoObject();
                    item.ClientID = cli.ClientID;
                    item.Login = cli.Login;
                    float cliSize = 0;
                    // The cache folder is "CACHE_" plus the client ID, relative to the working
                    // directory. A missing folder gives a size of 0, shown as "0.00 bytes".
                    if (Directory.Exists("CACHE_" + cli.ClientID))
                    {
                        var files = Directory.GetFiles("CACHE_" + cli.ClientID, "*", SearchOption.AllDirectories);

                        for (int i = 0; i < files.Length; i++)
                        {
                            var fileName = files[i];

                            // A file whose length can't be read is skipped, so the total may be
                            // smaller than the real folder size and a single failure doesn't abort
                            // the grid load.
                            try
                            {
                                var f = new FileInfo(fileName);
                                cliSize += f.Length;
                            }
                            catch
                            {
                            }
                        }
                    }

                    item.Size = FormatBytes(cliSize);
                    itemSource.Add(item);
                }
                GridClient.ItemsSource = itemSource;

                LoadingSpinner.Visibility = Visibility.Hidden;
                SyncMenu.IsEnabled = true;
                ClientsGroup.IsEnabled = true;
            };

            asyncWorker.RunWorkerAsync();
        }

        private void GridClient_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removal needs a selected row. SelectedIndex is -1 when the grid has no selection.
            BtnRemoveClient.IsEnabled = GridClient.SelectedIndex > -1;
        }

        /// <summary>
        /// Adds a sync login from the login and password fields. The SyncManager call is awaited
        /// inside the async ProgressChanged handler, so the UI stays responsive while it runs. The
        /// spinner and the disabled menu cover that whole wait.
        /// </summary>
        private async void BtnAddClientClick(object sender, RoutedEventArgs evtArgs)
        {
            LoadingSpinner.Visibility = Visibility.Visible;
            SyncMenu.IsEnabled = false;
            ClientsGroup.IsEnabled = false;

            var asyncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            asyncWorker.DoWork += (e, s) =>
            {
                Thread.Sleep(200);
                asyncWorker.ReportProgress(0);
            };

            asyncWorker.ProgressChanged += async (e, s) =>
            {
                try
                {
                    // Only after the call succeeds are the fields cleared. On failure the login
                    // text stays so that the user can retry, and only the password is wiped.
                    await SyncManager.AddSyncLogin(TxtLogin.Text, TxtPassword.Password);
                    TxtLogin.Text = "";
                    TxtPassword.Password = "";
                }
                catch (Exception cliErr)
                {
                    TxtPassword.Password = "";
                    MessageBox.Show(cliErr.Message);
                }

                LoadingSpinner.Visibility = Visibility.Hidden;
                SyncMenu.IsEnabled = true;
                ClientsGroup.IsEnabled = true;

                // The grid is reloaded after both success and failure, so it always reflects the
                // stored configuration.
                LoadClients();
            };

            asyncWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Asks for confirmation showing the client's ID and cached size, then removes the login
        /// and deletes that client's cache folder with all its subfolders. The selected item is the
        /// ExpandoObject built in LoadClients, captured before the worker starts.
        /// </summary>
        private void BtnRemoveClientClick(object sender, RoutedEventArgs evtArgs)
        {
            if (GridClient.SelectedIndex < 0) return;

            dynamic item = GridClient.SelectedItem;

            var result = MessageBox.Show("O cliente " + item.ClientID + " será removido da sincronização e todos os seus dados armazenados [" + item.Size + "] serão descartados. Deseja continuar?",
                "Remover Cliente da Sincronização", MessageBoxButton.YesNo);

            if (result != MessageBoxResult.Yes) return;

            LoadingSpinner.Visibility = Visibility.Visible;
            SyncMenu.IsEnabled = false;
            ClientsGroup.IsEnabled = false;

            var asyncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            asyncWorker.DoWork += (e, s) =>
            {
                Thread.Sleep(200);
                asyncWorker.ReportProgress(0);
            };

            asyncWorker.ProgressChanged += async (e, s) =>
            {
                try
                {
                    // The login is converted with "as string", so a non-string value passes null
                    // to RemoveSyncLogin rather than throwing here.
                    SyncManager.RemoveSyncLogin(item.Login as string);

                    // Recursive delete of the whole cache folder. An IO error lands in the catch
                    // block below and is shown to the user.
                    if (Directory.Exists("CACHE_" + item.ClientID))
                        Directory.Delete("CACHE_" + item.ClientID, true);

                    TxtLogin.Text = "";
                    TxtPassword.Password = "";

                }
                catch (Exception cliErr)
                {
                    TxtPassword.Password = "";
                    MessageBox.Show(cliErr.Message);
                }

                LoadingSpinner.Visibility = Visibility.Hidden;
                SyncMenu.IsEnabled = true;
                ClientsGroup.IsEnabled = true;

                LoadClients();
            };

            asyncWorker.RunWorkerAsync();
        }
        #endregion

        #region Export Operations
        /// <summary>
        /// Resets the export form and fills the client combo from the configuration. The same list
        /// is stored in _exportClientList so that combo indexes map to clients. Both radio buttons
        /// are unchecked, so the user must choose "all features" or a single feature again on each
        /// visit.
        /// </summary>
        private void LoadExportOptions()
        {
            LoadingSpinner.Visibility = Visibility.Visible;
            SyncMenu.IsEnabled = false;
            ExportGroup.IsEnabled = false;

            CmbExportClient.Items.Clear();
            RdbAllFeatures.IsChecked = false;
            RdbSelectedFeature.IsChecked = false;

            var asyncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            asyncWorker.DoWork += (e, s) =>
            {
                Thread.Sleep(200);
                asyncWorker.ReportProgress(0);
            };

            asyncWorker.ProgressChanged += (e, s) =>
            {
                var config = LocalDB.GetConfigurationData();

                _exportClientList = config.Clients;

                foreach (var cli in _exportClientList)
                {
                    CmbExportClient.Items.Add("Cliente " + cli.ClientID + " [ADM:" + cli.Login + "]");
                }

                LoadingSpinner.Visibility = Visibility.Hidden;
                SyncMenu.IsEnabled = true;
                ExportGroup.IsEnabled = true;
            };

            asyncWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Handles both check and uncheck of the single-feature radio. Unchecking clears the
        /// feature selection, so a stale feature can't be exported after switching to "all
        /// features".
        /// </summary>
        private void RdbSelectedFeature_OnChanged(object sender, RoutedEventArgs e)
        {
            if (RdbSelectedFeature.IsChecked == true)
            {
                CmbExportFeature.IsEnabled = true;
            }
            else
            {
                CmbExportFeature.IsEnabled = false;
                CmbExportFeature.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Reloads the feature list whenever the client changes. The LocalDB read runs
        /// synchronously on the UI thread, and the combo is cleared first so that its indexes match
        /// the new _exportClientFeatures.
        /// </summary>
        private void CmbExportClient_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CmbExportFeature.Items.Clear();

            if (CmbExportClient.SelectedIndex < 0)
                return;

            var cli = _exportClientList[CmbExportClient.SelectedIndex];

            _exportClientFeatures = LocalDB.ListClientFeatures(cli.ClientID);

            foreach (var fea in _exportClientFeatures)
            {
                CmbExportFeature.Items.Add(fea.Name + " [ID:" + fea.FeatureID + "]");
            }
        }

        /// <summary>
        /// Validates the form in this order: destination folder, client, feature choice, format.
        /// The first failure shows a message and stops. The export itself is awaited, and the
        /// status worker draws its progress in the meantime.
        /// </summary>
        private async void BtnExport_OnClick(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(FolderSelector.Text))
            {
                MessageBox.Show("Selecione um diretório de destino válido!");
                return;
            }

            if (CmbExportClient.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um cliente como fonte de dados!");
                return;
            }

            // Either "all features" is checked or a feature is selected. This guarantees that the
            // feature index used below is valid whenever it is read.
            if (RdbAllFeatures.IsChecked != true && CmbExportFeature.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione a feição a ser exportada ou marque a opção de exportar todas!");
                return;
            }

            if (RdbFormatShapefile.IsChecked != true && RdbFormatPostgreSql.IsChecked != true)
            {
                MessageBox.Show("Selecione um formato de exportação!");
                return;
            }

            // While the export runs, the options are swapped for the status panel and the menu is
            // disabled. Both are restored after the try block, whether or not the export threw.
            SyncMenu.IsEnabled = false;
            ExportOptionsGroup.Visibility = Visibility.Hidden;
            ExportStatusGroup.Visibility = Visibility.Visible;

            try
            {
                await SyncManager.Export(
                    FolderSelector.Text,
                    _exportClientList[CmbExportClient.SelectedIndex].ClientID,
                    RdbAllFeatures.IsChecked == true ? -1 : _exportClientFeatures[CmbExportFeature.SelectedIndex].FeatureID,
                    RdbFormatShapefile.IsChecked == true,
                    RdbFormatPostgreSql.IsChecked == true,
                    ChkExportFiles.IsChecked == true,
                    ChkExportPhotos.IsChecked == true,
                    ChkExportLinks.IsChecked == true,
                    ChkExportShape.IsChecked == true,
                    ChkExportKml.IsChecked == true);
            }
            catch (Exception cliErr)
            {
                MessageBox.Show(cliErr.Message);
            }

            SyncMenu.IsEnabled = true;
            ExportOptionsGroup.Visibility = Visibility.Visible;
            ExportStatusGroup.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Status Operations
        /// <summary>
        /// Starts the periodic refresh loop. DoWork runs on a pool thread and reports progress
        /// every 400 ms until cancellation is requested. ProgressChanged runs each tick on the UI
        /// thread, so the three status methods can touch controls directly. This worker is the only
        /// caller of PublishExportStatus, PublishSyncStatus and CheckForUpdates.
        /// </summary>
        private void StartStatusWorker()
        {
            var asyncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

            asyncWorker.DoWork += (e, s) =>
            {
                while (true)
                {
                    if (asyncWorker.CancellationPending)
                        break;

                    asyncWorker.ReportProgress(0);

                    Thread.Sleep(400);
                }
            };

            asyncWorker.ProgressChanged += (e, s) =>
            {
                // A report already queued when cancellation was requested is ignored here, so no
                // refresh runs after shutdown begins.
                if (asyncWorker.CancellationPending)
                    return;

                // Exit was confirmed, so the worker cancels itself. The DoWork loop sees
                // CancellationPending on its next pass and ends.
                if (!_preventClose)
                {
                    asyncWorker.CancelAsync();
                    return;
                }

                PublishExportStatus();
                PublishSyncStatus();
                CheckForUpdates();
            };

            asyncWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs at most once per UPDATE_INTERVAL_IN_MINUTES even though it is called every tick.
        /// The timestamp is set before the await, so ticks that arrive while the check is still
        /// pending return early. When a newer version exists, the installer executable is started
        /// from the working directory with the /S argument.
        /// </summary>
        private async void CheckForUpdates()
        {
            if (DateTime.Now.Subtract(_lastUpdateCheck).TotalMinutes <= UPDATE_INTERVAL_IN_MINUTES)
                return;

            _lastUpdateCheck = DateTime.Now;

            try
            {
                var hasUpdate = await SyncManager.CheckForNewerVersion();

                if (!hasUpdate)
                    return;

                var updater = new Process { StartInfo = new ProcessStartInfo("NorrevanSyncInstall.exe", "/S") };
                updater.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                // On failure the timestamp is reset to now, so the next attempt waits a full
                // interval instead of repeating on the next tick.
                _lastUpdateCheck = DateTime.Now.AddMinutes(0);
            }
        }

        /// <summary>
        /// Draws the export status for the current SyncManager export state. The elapsed time is
        /// measured from ExportStart, and the detail panel is shown only while exporting. For each
        /// kind of item, a negative total means the count is not known yet: the bar is then shown
        /// empty (max 1, value 0, no text) if that kind is being exported, and collapsed if it
        /// isn't.
        /// </summary>
        private void PublishExportStatus()
        {
            var status = SyncManager.GetExportStatus();
            var now = DateTime.Now;
            var delay = now.Subtract(status.ExportStart);

            // The dot suffix is built from the number of dots already in the label, cycling
            // through 1, 2, 3 and 0 on successive ticks. "Exportando" splits into 1 piece, which
            // adds " ."; "Exportando . . ." splits into 4 pieces, 4 % 4 is 0, and the dots start
            // over.
            var addDots = LblExportStatus.Content.ToString().Split(new[] { '.' }).Length % 4;
            var dots = "";
            while (addDots-- != 0)
            {
                dots += " .";
            }

            switch (status.CurrentStatus)
            {
                case CurrentExportStatus.Inactive:
                    LblExportStatus.Content = "";
                    LblExportDuration.Content = "";
                    ExportStatusRunningGroup.Visibility = Visibility.Hidden;
                    break;

                case CurrentExportStatus.WaitingSyncStop:
                    LblExportStatus.Content = "Aguardando Sincronização" + dots;
                    LblExportDuration.Content = FormatTimeSpan(delay);
                    ExportStatusRunningGroup.Visibility = Visibility.Hidden;
                    break;

                case CurrentExportStatus.WaitingExportStart:
                    LblExportStatus.Content = "Aguardando Início da Exportação" + dots;
                    LblExportDuration.Content = FormatTimeSpan(delay);
                    ExportStatusRunningGroup.Visibility = Visibility.Hidden;
                    break;

                case CurrentExportStatus.Exporting:
                    LblExportStatus.Content = "Exportando" + dots;
                    LblExportDuration.Content = FormatTimeSpan(delay);

                    // A negative feature total means the export has not counted its features yet,
                    // so the whole running group stays hidden.
                    if (status.ActiveClientFeaturesTotal < 0)
                    {
                        ExportStatusRunningGroup.Visibility = Visibility.Hidden;
                        break;
                    }

                    ExportFeatureProgressBar.Maximum = status.ActiveClientFeaturesTotal;
                    ExportFeatureProgressBar.Value = status.ActiveClientFeaturesExported;
                    ExportFeatureProgressBar.Text = ExportFeatureProgressBar.Value + "/" + ExportFeatureProgressBar.Maximum;
                    // The feature name and ID are shown only for a positive feature ID. Otherwise
                    // the label is blanked.
                    LblExportFeature.Content = status.ActiveClientFeatureID > 0 ? status.ActiveClientFeatureName + " [ID " + status.ActiveClientFeatureID + "]" : "";

                    if (status.ActiveClientFeatureRowsGeometryTotal < 0)
                    {
                        if (status.ExportFeatureRowsGeometryAsKml || status.ExportFeatureRowsGeometryAsShapefile)
                        {
                            ExportDataGroup.Visibility = Visibility.Visible;
                            ExportDataProgressBar.Maximum = 1;
                            ExportDataProgressBar.Value = 0;
                            ExportDataProgressBar.Text = "";
                        }
                        else
                        {
                            ExportDataGroup.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        ExportDataGroup.Visibility = Visibility.Visible;
                        ExportDataProgressBar.Maximum = status.ActiveClientFeatureRowsGeometryTotal;
                        ExportDataProgressBar.Value = status.ActiveClientFeatureRowsGeometryExported;
                        ExportDataProgressBar.Text = ExportDataProgressBar.Value + "/" + ExportDataProgressBar.Maximum;
                    }

                    if (status.ActiveClientFeatureRowsLinksTotal < 0)
                    {
                        if (status.ExportFeatureRowsLinks)
                        {
                            ExportLinkGroup.Visibility = Visibility.Visible;
                            ExportLinkProgressBar.Maximum = 1;
                            ExportLinkProgressBar.Value = 0;
                            ExportLinkProgressBar.Text = "";
                        }
                        else
                        {
                            ExportLinkGroup.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        ExportLinkGroup.Visibility = Visibility.Visible;
                        ExportLinkProgressBar.Maximum = status.ActiveClientFeatureRowsLinksTotal;
                        ExportLinkProgressBar.Value = status.ActiveClientFeatureRowsLinksExported;
                        ExportLinkProgressBar.Text = ExportLinkProgressBar.Value + "/" + ExportLinkProgressBar.Maximum;
                    }

                    if (status.ActiveClientFeatureRowsFilesTotal < 0)
                    {
                        if (status.ExportFeatureRowsFiles)
                        {
                            ExportFileGroup.Visibility = Visibility.Visible;
                            ExportFileProgressBar.Maximum = 1;
                            ExportFileProgressBar.Value = 0;
                            ExportFileProgressBar.Text = "";
                        }
                        else
                        {
                            ExportFileGroup.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        ExportFileGroup.Visibility = Visibility.Visible;
                        ExportFileProgressBar.Maximum = status.ActiveClientFeatureRowsFilesTotal;
                        ExportFileProgressBar.Value = status.ActiveClientFeatureRowsFilesExported;
                        ExportFileProgressBar.Text = ExportFileProgressBar.Value + "/" + ExportFileProgressBar.Maximum;
                    }

                    if (status.ActiveClientFeatureRowsPhotosTotal < 0)
                    {
                        if (status.ExportFeatureRowsPhotos)
                        {
                            ExportPhotoGroup.Visibility = Visibility.Visible;
                            ExportPhotoProgressBar.Maximum = 1;
                            ExportPhotoProgressBar.Value = 0;
                            ExportPhotoProgressBar.Text = "";
                        }
                        else
                        {
                            ExportPhotoGroup.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        ExportPhotoGroup.Visibility = Visibility.Visible;
                        ExportPhotoProgressBar.Maximum = status.ActiveClientFeatureRowsPhotosTotal;
                        ExportPhotoProgressBar.Value = status.ActiveClientFeatureRowsPhotosExported;
                        ExportPhotoProgressBar.Text = ExportPhotoProgressBar.Value + "/" + ExportPhotoProgressBar.Maximum;
                    }

                    ExportStatusRunningGroup.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Draws the sync panel each tick. While idle or stopped for lack of disk space, it shows
        /// the time left until the next run and starts a run once that time reaches zero. While
        /// running, it shows an animated label, the elapsed time and one progress bar per kind of
        /// item. For each bar, a positive total gives a "done/total" bar, zero gives a full bar
        /// reading "0/0", and a negative total gives an empty bar with no text.
        /// </summary>
        private void PublishSyncStatus()
        {
            var config = LocalDB.GetConfigurationData();
            var status = config.GenerateSyncStatus();

            var now = DateTime.Now;
            // With no recorded start time, the last run is assumed to be one full interval ago.
            // The delay then equals the interval, which makes the next sync due at once.
            var last = config.SyncStart ?? now.AddMinutes(-config.WaitIntervalInMinutes);
            var delay = now.Subtract(last);

            if (status.CurrentStatus != CurrentSyncStatus.Running || SyncManager.StoppedByLackOfFreeSpace)
            {
                StatusRunningGroup.Visibility = Visibility.Hidden;
                StatusWaitingGroup.Visibility = Visibility.Visible;

                var wait = delay.TotalMinutes;
                var next = new TimeSpan(0, 0, 0, 0);

                // With an interval of 60: waited 20 gives 40 minutes left; waited 130 leaves
                // remainder 10, which is over 5, so 50 minutes are left; waited 62 leaves
                // remainder 2, so next stays zero and a sync is started. A remainder of 5 or less
                // past a whole interval counts as due.
                if (!SyncManager.StoppedByLackOfFreeSpace)
                {
                    if (wait < config.WaitIntervalInMinutes)
                        next = TimeSpan.FromMinutes(config.WaitIntervalInMinutes - wait);
                    else if (wait % config.WaitIntervalInMinutes > 5)
                        next = TimeSpan.FromMinutes(config.WaitIntervalInMinutes - (wait % config.WaitIntervalInMinutes));
                }

                LblNextSyncStatus.Content = SyncManager.StoppedByLackOfFreeSpace ? "Espaço em Disco Insuficiente!" : "Aguardando Sincronização";
                LblNextSyncWait.Content = FormatTimeSpan(next);

                // When disk space ran out, next is never set above zero, so Synchronize is called
                // again on every tick. Its exceptions are discarded so that the refresh loop keeps
                // running.
                if (next.TotalSeconds <= 0)
                {
                    try
                    {
                        SyncManager.Synchronize(false);
                    }
                    catch { }
                }
            }
            else
            {
                StatusRunningGroup.Visibility = Visibility.Visible;
                StatusWaitingGroup.Visibility = Visibility.Hidden;

                // The label is split on spaces to see whether it already names the active client.
                // "Sincronizando Cliente 7" splits into 3 pieces with "7" at index 2. Each tick
                // adds " ." (one more piece), and once there are more than 5 pieces, that is after
                // three dots, the text starts over. A change of client also resets it.
                var addDots = LblSyncStatus.Content.ToString().Split(new[] { ' ' });

                if (status.ActiveClientID <= 0)
                {
                    LblSyncStatus.Content = "Sincronizando";
                }
                else if (addDots.Length < 3 || addDots[2] != status.ActiveClientID.ToString() || addDots.Length > 5)
                {
                    LblSyncStatus.Content = "Sincronizando Cliente " + status.ActiveClientID;
                }
                else
                {
                    LblSyncStatus.Content += " .";
                }

                var delayText = FormatTimeSpan(delay);
                // A zero is added in front when the text is shorter than 12 characters, the length
                // of a two-digit-hour value such as 01:02:03.456.
                LblSyncDuration.Content = delayText.Length < 12 ? "0" + delayText : delayText;

                if (status.ActiveClientFeaturesTotal > 0)
                {
                    FeatureProgressBar.Maximum = status.ActiveClientFeaturesTotal;
                    // The feature in progress is counted as well: 2 of 5 finished shows "3/5", and
                    // 5 of 5 shows "5/5" without going past the total.
                    FeatureProgressBar.Value = status.ActiveClientFeaturesSynchronized < status.ActiveClientFeaturesTotal ? status.ActiveClientFeaturesSynchronized + 1 : status.ActiveClientFeaturesSynchronized;
                    FeatureProgressBar.Text = FeatureProgressBar.Value + "/" + FeatureProgressBar.Maximum;
                }
                else if (status.ActiveClientFeaturesTotal == 0)
                {
                    FeatureProgressBar.Maximum = 100;
                    FeatureProgressBar.Value = 100;
                    FeatureProgressBar.Text = "0/0";
                }
                else
                {
                    FeatureProgressBar.Maximum = 100;
                    FeatureProgressBar.Value = 0;
                    FeatureProgressBar.Text = "";
                }

                if (status.ActiveFeatureDataTotal > 0)
                {
                    DataProgressBar.Maximum = status.ActiveFeatureDataTotal;
                    DataProgressBar.Value = status.ActiveFeatureDataSynchronized;
                    DataProgressBar.Text = DataProgressBar.Value + "/" + DataProgressBar.Maximum;
                }
                else if (status.ActiveFeatureDataTotal == 0)
                {
                    DataProgressBar.Maximum = 100;
                    DataProgressBar.Value = 100;
                    DataProgressBar.Text = "0/0";
                }
                else
                {
                    DataProgressBar.Maximum = 100;
                    DataProgressBar.Value = 0;
                    DataProgressBar.Text = "";
                }

                if (status.ActiveFeatureLinksTotal > 0)
                {
                    LinkProgressBar.Maximum = status.ActiveFeatureLinksTotal;
                    LinkProgressBar.Value = status.ActiveFeatureLinksSynchronized;
                    LinkProgressBar.Text = LinkProgressBar.Value + "/" + LinkProgressBar.Maximum;
                }
                else if (status.ActiveFeatureLinksTotal == 0)
                {
                    LinkProgressBar.Maximum = 100;
                    LinkProgressBar.Value = 100;
                    LinkProgressBar.Text = "0/0";
                }
                else
                {
                    LinkProgressBar.Maximum = 100;
                    LinkProgressBar.Value = 0;
                    LinkProgressBar.Text = "";
                }

                if (status.ActiveFeatureFileFoldersTotal > 0)
                {
                    FileFolderProgressBar.Maximum = status.ActiveFeatureFileFoldersTotal;
                    FileFolderProgressBar.Value = status.ActiveFeatureFileFoldersSynchronized;
                    FileFolderProgressBar.Text = FileFolderProgressBar.Value + "/" + FileFolderProgressBar.Maximum;
                }
                else if (status.ActiveFeatureFileFoldersTotal == 0)
                {
                    FileFolderProgressBar.Maximum = 100;
                    FileFolderProgressBar.Value = 100;
                    FileFolderProgressBar.Text = "0/0";
                }
                else
                {
                    FileFolderProgressBar.Maximum = 100;
                    FileFolderProgressBar.Value = 0;
                    FileFolderProgressBar.Text = "";
                }

                if (status.ActiveFeatureFilesTotal > 0)
                {
                    FileProgressBar.Maximum = status.ActiveFeatureFilesTotal;
                    FileProgressBar.Value = status.ActiveFeatureFilesSynchronized;
                    FileProgressBar.Text = FileProgressBar.Value + "/" + FileProgressBar.Maximum;
                }
                else if (status.ActiveFeatureFilesTotal == 0)
                {
                    FileProgressBar.Maximum = 100;
                    FileProgressBar.Value = 100;
                    FileProgressBar.Text = "0/0";
                }
                else
                {
                    FileProgressBar.Maximum = 100;
                    FileProgressBar.Value = 0;
                    FileProgressBar.Text = "";
                }

                if (status.ActiveFeaturePhotoFoldersTotal > 0)
                {
                    PhotoFolderProgressBar.Maximum = status.ActiveFeaturePhotoFoldersTotal;
                    PhotoFolderProgressBar.Value = status.ActiveFeaturePhotoFoldersSynchronized;
                    PhotoFolderProgressBar.Text = PhotoFolderProgressBar.Value + "/" + PhotoFolderProgressBar.Maximum;
                }
                else if (status.ActiveFeaturePhotoFoldersTotal == 0)
                {
                    PhotoFolderProgressBar.Maximum = 100;
                    PhotoFolderProgressBar.Value = 100;
                    PhotoFolderProgressBar.Text = "0/0";
                }
                else
                {
                    PhotoFolderProgressBar.Maximum = 100;
                    PhotoFolderProgressBar.Value = 0;
                    PhotoFolderProgressBar.Text = "";
                }

                if (status.ActiveFeaturePhotosTotal > 0)
                {
                    PhotoProgressBar.Maximum = status.ActiveFeaturePhotosTotal;
                    PhotoProgressBar.Value = status.ActiveFeaturePhotosSynchronized;
                    PhotoProgressBar.Text = PhotoProgressBar.Value + "/" + PhotoProgressBar.Maximum;
                }
                else if (status.ActiveFeaturePhotosTotal == 0)
                {
                    PhotoProgressBar.Maximum = 100;
                    PhotoProgressBar.Value = 100;
                    PhotoProgressBar.Text = "0/0";
                }
                else
                {
                    PhotoProgressBar.Maximum = 100;
                    PhotoProgressBar.Value = 0;
                    PhotoProgressBar.Text = "";
                }
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024, stopping at GB, and formats it with
        /// two decimals in the current culture. 500 gives "500.00 bytes"; 1536 gives "1.50 KB";
        /// 5,000,000,000 is divided three times to about 4.66 and gives "4.66 GB". Values of 1024
        /// GB or more stay in GB.
        /// </summary>
        private static string FormatBytes(float bytes)
        {
            var sizes = new List<string> { " bytes", " KB", " MB", " GB" };
            for (var i = 0; i < 3; i++)
            {
                if (!(bytes < 1024))
                {
                    bytes = bytes / 1024;
                    continue;
                }

                return string.Format("{0:0.00}", bytes) + sizes[i];
            }

            return string.Format("{0:0.00}", bytes) + sizes[3];
        }

        /// <summary>
        /// Hours are taken from TotalHours and floored, so spans of a day or more keep counting up
        /// instead of wrapping. 1 h 2 min 3.456 s gives "01:02:03.456", and 26 h gives
        /// "26:00:00.000".
        /// </summary>
        private static string FormatTimeSpan(TimeSpan delay)
        {
            return Math.Floor(delay.TotalHours).ToString("00") + delay.ToString(@"\:mm\:ss\.fff");
        }
        #endregion
    }
}
