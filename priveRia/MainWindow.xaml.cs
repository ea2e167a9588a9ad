/*
 * Runs the main window of a CAN flashing tool. The user picks a CAN adapter, an SREC file and a
 * set of devices, and the window hands the work to a FlashHandler, a BaudrateHandler and an
 * OnlineMonitorService, which share one CanHandler and one ViewModel. Those services report back
 * through events; the handlers here move each report onto the UI dispatcher, append it to the
 * diagnostic list and drive the progress bar and a footer stopwatch. A flash run ends in two
 * steps: the upload-finished event stores its result, and the later "Stopped" message consumes it
 * to update the batch. A batch narrows retries to unflashed addresses and sends Jump To APP
 * automatically once every target is OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using priveRia.Communication;
using priveRia.File_Operation;
using priveRia.Flash;
using priveRia.Model;
using priveRia.SetBaudrateOnDevice;
using priveRia.Utils;
using Peak.Can.Basic;

namespace priveRia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Variables

        FlashHandler _flashHandler;
        BaudrateHandler _baudrateHandler;
        OnlineMonitorService _onlineMonitorService;
        /// <summary>
        /// Carries progress reports. ReportProgress calls made here are delivered to
        /// bgWorkerProgress_ProgressChanged on the UI thread that started the worker, so the
        /// progress bar is never touched from another thread.
        /// </summary>
        private BackgroundWorker bgWorkerProgress;
        
        /// <summary>
        /// The stopwatch measures the current flash or baudrate run and also stamps diagnostic
        /// lines. timerFooter fires every 10 ms on a thread-pool thread, and its only job is to
        /// repaint the stopwatch value in the footer label.
        /// </summary>
        private Stopwatch stopWatchFooter;
        private System.Timers.Timer timerFooter;
      
        /// <summary>
        /// Holds the file last chosen in this window. Flashing validates
        /// _flashHandler._srecFilePath instead, and LoadSrecFile copies this field into that one
        /// only after the file parses.
        /// </summary>
        public string srecFilePath = Directory.GetCurrentDirectory() + "/pure_output.srec";
        /// <summary>
        /// The estimated number of CAN messages in a flash run. It is the divisor of the progress
        /// percentage, and btnFlash_Click replaces this starting value with one derived from the
        /// first SREC segment.
        /// </summary>
        public int totalCanMessages = 47000;
        /// <summary>
        /// Collects the letters typed for the hidden key sequences. cheatTimer clears it 5 s after
        /// the last key. Both fields are static, so all MainWindow instances share them.
        /// </summary>
        public static string CheatPressed = "";
        public static DispatcherTimer cheatTimer = new DispatcherTimer();

        private CanHandler _canHandler;
        private ViewModel _viewModel;

        /// <summary>
        /// Set once by CleanupResources. Timer and service callbacks that arrive afterwards check
        /// it and return without touching the UI.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// True while a batch is open. Together with _activeBatchSrecPath and the two address sets,
        /// this is the batch state; ResetBatchState always clears all four together.
        /// </summary>
        private bool _isBatchActive;
        /// <summary>
        /// Records a user stop. When HandleFlashUploadFinished sees this flag, it cancels the batch
        /// even if the upload result itself is not marked cancelled.
        /// </summary>
        private bool _manualStopRequested;
        private string _activeBatchSrecPath;
        /// <summary>
        /// The sorted, distinct device addresses chosen when the batch started. They stay fixed
        /// until the batch is reset.
        /// </summary>
        private readonly List<int> _batchTargetAddresses = new List<int>();
        /// <summary>
        /// Addresses from the target list that have reported a successful flash. The batch is
        /// complete when this set covers every target.
        /// </summary>
        private readonly HashSet<int> _batchOkAddresses = new HashSet<int>();
        /// <summary>
        /// Written by flashHandler_UploadFinished and consumed, then set back to null, by
        /// HandleFlashUploadFinished. Each upload result is therefore acted on at most once.
        /// </summary>
        private FlashHandler.UploadFinishedArgs _pendingUploadFinishedArgs;

        /// <summary>
        /// The sixteen PCAN USB channel handles that GetUSBDevices probes in this order.
        /// </summary>
        private static ushort[] handlesArray =
        {
            PCANBasic.PCAN_USBBUS1,
            PCANBasic.PCAN_USBBUS2,
            PCANBasic.PCAN_USBBUS3,
            PCANBasic.PCAN_USBBUS4,
            PCANBasic.PCAN_USBBUS5,
            PCANBasic.PCAN_USBBUS6,
            PCANBasic.PCAN_USBBUS7,
            PCANBasic.PCAN_USBBUS8,
            PCANBasic.PCAN_USBBUS9,
            PCANBasic.PCAN_USBBUS10,
            PCANBasic.PCAN_USBBUS11,
            PCANBasic.PCAN_USBBUS12,
            PCANBasic.PCAN_USBBUS13,
            PCANBasic.PCAN_USBBUS14,
            PCANBasic.PCAN_USBBUS15,
            PCANBasic.PCAN_USBBUS16
        };

        public ushort PeakCANHandle { get; set; }

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();

            Initialize();

            // Set after Initialize because Initialize creates _viewModel. The bindings therefore
            // see the same instance that the handlers write to.
            this.DataContext = _viewModel;
        }

        private void Initialize()
        {
            // Created first, because every handler below takes the view model in its constructor.
            _viewModel = new ViewModel();          

            // A single CanHandler shared by flashing, baudrate switching and the online monitor.
            // It starts as TALRETOR, and TryInitializeSelectedCanDevice re-initialises it for the
            // adapter chosen in the UI before each action.
            _canHandler = new CanHandler(CanDevice.TALRETOR);
            _flashHandler = new FlashHandler(_canHandler, _viewModel);
            _baudrateHandler = new BaudrateHandler(_canHandler, _viewModel);
            _onlineMonitorService = new OnlineMonitorService(_canHandler, _viewModel);
            _onlineMonitorService.SubscribeToCanMessages();

            stopWatchFooter = new Stopwatch();
            timerFooter = new System.Timers.Timer(10);

            SubscribeEvents();

            labelSelectFiles.Content = "IF pure_output.srec is not in the same directory\n Double click to select or Drop file\n";
      


            // Each tick clears the typed key sequence. Window_KeyDown restarts the timer on every
            // key, so the sequence is lost after 5 s without a keypress.
            cheatTimer.Tick += CheatTimer_Tick;
            cheatTimer.Interval = new TimeSpan(0, 0, 5);
            cheatTimer.Start();

            ChangeVisibilityOfAdminTools(Visibility.Visible);

            Title = "priveRia 05062026-01";
            this.AllowDrop = true;
            // When this changes the selection it raises
            // comboBox_FlashingBaudrate_SelectionChanged, which writes the rate into _canHandler.
            // That is why the handler must already exist by this point.
            comboBox_FlashingBaudrate.SelectedIndex = 3; // default selection is 500 Kbps
            // Defaults are filled in before the baudrate tools are hidden, so showing them later
            // already finds a baudrate and a termination selected.
            EnsureBaudrateToolDefaults();
            ChangeVisibilityOfBaudrateTools(false);
        }

        private string FormatChannelName(ushort handle)
        {
            // Splits a handle into the device in its upper bits and the channel in its low four
            // bits. For example, 0x51 gives device value 5, channel 1 and text ending "(51h)". The
            // static overload further down also copes with handles of 0x100 and above.
            TPCANDevice device = (TPCANDevice)(handle >> 4);
            Byte channel = (Byte)(handle & 0xF);
            return string.Format("{0} {1} ({2:X2}h)", device, channel, handle);
        }
        private void CheatTimer_Tick(object sender, EventArgs e)
        {
            CheatPressed = "";
        }

        /// <summary>
        /// CleanupResources removes each of these subscriptions, so a new subscription added here
        /// needs a matching removal there.
        /// </summary>
        private void SubscribeEvents()
        {
            _flashHandler.OnCANMessageTransmitted += flashHandler_CANMessageTransmitted;

            // WorkerReportsProgress must be true, otherwise ReportProgress throws. The DoWork body
            // only keeps the worker alive.
            bgWorkerProgress = new BackgroundWorker();
            bgWorkerProgress.DoWork += bgWorkerProgress_DoWork;
            bgWorkerProgress.WorkerReportsProgress = true;
            bgWorkerProgress.WorkerSupportsCancellation = true;
            bgWorkerProgress.ProgressChanged += bgWorkerProgress_ProgressChanged;

            _flashHandler.OnProgrammingInfoUpdated += flashHandler_ProgrammingInfoUpdated;
            _flashHandler.OnUploadFinished += flashHandler_UploadFinished;

            _baudrateHandler.OnBaudrateSwitchInfoUpdated += baudrateHandler_BaudrateSwitchInfoUpdated;
            _baudrateHandler.OnBaudrateSwitchFinished += baudratehandler_BaudrateSwitchFinished;

            _onlineMonitorService.CheckCompleted += OnlineMonitorService_CheckCompleted;

            // Add Elapsed event handler for the timer
            timerFooter.Elapsed += timerFooter_Elapsed;
        }

        /// <summary>
        /// OnlineMonitorService raises this through the dispatcher, so it runs on the UI thread even
        /// though the check itself runs on a thread-pool task.
        /// </summary>
        private void OnlineMonitorService_CheckCompleted(int respondedCount)
        {
            // After cleanup has started, the window may be closing, so the result is dropped
            // instead of touching controls.
            if (_isShuttingDown)
            {
                return;
            }

            ResetFlashProgressIndicator();
            btnCheckOnlineStatus.IsEnabled = true;
            AddItemToListViewDiagnostic($"Check online status completed. {respondedCount} device(s) responded.",
                respondedCount > 0 ? DiagnosticMessageState.Positive : DiagnosticMessageState.Neutral);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Check Online Status

        private void btnCheckOnlineStatus_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the adapter choice from the UI and re-initialises the CAN handler. Without
            // a usable adapter nothing is sent.
            if (!EnsureCanDeviceForBlAppCommands())
            {
                AddItemToListViewDiagnostic("Check CAN connection. Select a communication device and port.", DiagnosticMessageState.Negative);
                return;
            }

            try
            {
                ResetFlashProgressIndicator();
                ResetDiagnosticTimestamp();
                btnCheckOnlineStatus.IsEnabled = false;
                AddItemToListViewDiagnostic("Sending TesterPresent to all addresses...", DiagnosticMessageState.Neutral);
                // The connection is opened on the UI thread, so a failure here reaches the catch
                // below. The check itself runs on the thread pool, and the button is re-enabled by
                // OnlineMonitorService_CheckCompleted.
                _canHandler.StartConnection();
                Task.Run(() => _onlineMonitorService.RunOneShotCheck());
            }
            catch (Exception ex)
            {
                btnCheckOnlineStatus.IsEnabled = true;
                AddItemToListViewDiagnostic("Check CAN connection. " + ex.Message, DiagnosticMessageState.Negative);
            }
        }

        #endregion

        #region File Transfer Progress

        private void flashHandler_UploadFinished(object sender, FlashHandler.UploadFinishedArgs e)
        {
            // Only stores the result. The batch work runs later, when the "Stopped" progress
            // message makes CheckFlashingIsFinished queue HandleFlashUploadFinished; if nothing is
            // stored by then, that method does nothing.
            _pendingUploadFinishedArgs = e;

            StopFooterTimer();
        }

        private void baudratehandler_BaudrateSwitchFinished(object sender, BaudrateHandler.BausrateSwitchFinishedArgs e)
        {
            StopFooterTimer();
            // Invoke marshals the button updates onto the UI thread and waits for them, so this
            // works whichever thread raises the event.
            Application.Current.Dispatcher.Invoke(new Action(() => {
                btnSetBaudRate.IsEnabled = true;
                btnFlash.IsEnabled = true;
            }));

        }

        private void baudrateHandler_BaudrateSwitchInfoUpdated(object sender, BaudrateHandler.BaudrateSwitchUpdateArgs e)
        {
            // Add the date and time for the current message
            DateTime theDateTime = new DateTime(e.Info.Timestamp.Ticks);
            // The timestamp's ticks are formatted as minutes, seconds and milliseconds of a
            // DateTime. For example, 75.25 s shows as "01:15.250", and the hours are not shown.
            AddItemToListViewDiagnostic(theDateTime.ToString(@"mm\:ss\.fff"),
                                    e.Info.Message,
                                    e.Info.MessageState);
        }

        private void flashHandler_ProgrammingInfoUpdated(object sender, FlashHandler.ProgrammingUpdateArgs e)
        {
            ProgrammingInfo info = e.Info;
            // The event may come from a worker thread. Off the UI thread, logging and the
            // end-of-run check are posted to the dispatcher; on it, they run inline.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DateTime theDateTime = new DateTime(info.Timestamp.Ticks);
                    AddItemToListViewDiagnostic(theDateTime.ToString(@"mm\:ss\.fff"), info.Message, info.MessageState);
                    CheckFlashingIsFinished(info.Message);
                }));
            }
            else
            {
                DateTime theDateTime = new DateTime(info.Timestamp.Ticks);
                AddItemToListViewDiagnostic(theDateTime.ToString(@"mm\:ss\.fff"),
                                        info.Message,
                                        info.MessageState);

                CheckFlashingIsFinished(info.Message);
            }
        }

        private void CheckFlashingIsFinished(string message)
        {
            // Only the exact text "Stopped" ends a run in the UI; every other message is only
            // logged. The bar is forced to 100 even if the message-count estimate was too high.
            if (message.Equals("Stopped"))
            {
                bgWorkerProgress.ReportProgress(100);

                // Re-enables the controls that FlashSequence locked, then processes the stored
                // upload result. Both are queued on the dispatcher, so they run after the
                // "Stopped" line has been posted.
                Action action = (() =>
                {
                    btnFlash.Content = "Flash";
                    btnFlash.IsEnabled = true;
                    grid_checkboxes_zone.IsEnabled = true;
                    btnJumpToBl.IsEnabled = true;
                    btnJumpToApp.IsEnabled = true;
                    btnCheckOnlineStatus.IsEnabled = true;
                    HandleFlashUploadFinished();
                });

                this.Dispatcher.BeginInvoke(action);
            }
        }

        private void AddItemToListViewDiagnostic(string timestamp, string message, DiagnosticMessageState messageState)
        {
            // Time text is always black. The information text turns red for Negative and green for
            // Positive, and stays black for Neutral.
            ListViewDiagnosticItem listViewItem = new ListViewDiagnosticItem(timestamp, message, Brushes.Black, Brushes.Black);
            if (messageState == DiagnosticMessageState.Negative)
            {
                listViewItem.ColorInfo = Brushes.Red;
            }
            else if (messageState == DiagnosticMessageState.Positive)
            {
                listViewItem.ColorInfo = Brushes.Green;
            }

            // BeginInvoke lets any thread call this, and lines appear in the order they were
            // posted. A synchronous Items.Clear in the same UI handler runs before any items that
            // handler posted earlier.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                listViewDiagnostic.Items.Add(listViewItem);
                listViewDiagnostic.ScrollIntoView(listViewDiagnostic.Items[listViewDiagnostic.Items.Count - 1]);
            }));
        }

        private void AddItemToListViewDiagnostic(string message, DiagnosticMessageState messageState)
        {
            // This overload stamps the line with the footer stopwatch, so it shows time since the
            // current run started rather than wall-clock time.
            AddItemToListViewDiagnostic(GetDiagnosticTimestamp(), message, messageState);
        }

        private string GetDiagnosticTimestamp()
        {
            // The stopwatch can be null, in which case the line shows 00:00.000.
            TimeSpan elapsedTime = stopWatchFooter == null ? TimeSpan.Zero : stopWatchFooter.Elapsed;
            DateTime theDateTime = new DateTime(elapsedTime.Ticks);
            return theDateTime.ToString(@"mm\:ss\.fff");
        }

        private void ResetDiagnosticTimestamp()
        {
            if (stopWatchFooter != null)
            {
                // Resets the stopwatch without starting it. Lines logged before StartFooterTimer
                // therefore read 00:00.000.
                stopWatchFooter.Reset();
            }

            labelFooterTimer.Content = "Elapsed Time: 00:00.000";
        }

        #endregion

        #region Progress Bar

        private void flashHandler_CANMessageTransmitted(object sender, EventArgs e)
        {
            // The counter is read before it is incremented, so the first message reports 0. With
            // totalCanMessages at 10000, the message seen with counter 2499 gives 2499 * 100 /
            // 10000 = 24. Math.Max keeps a zero estimate from dividing by zero.
            int reportValue = _flashHandler.TotalCanMessageCounter++ * 100 / Math.Max(1, totalCanMessages);
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    bgWorkerProgress.ReportProgress(reportValue);
                }));
            }
            else
            {
                bgWorkerProgress.ReportProgress(reportValue);
            }
        }

        private void bgWorkerProgress_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBarFlash.Value = e.ProgressPercentage;
            // Recomputes the label from the bar's own Value and Maximum. With a Maximum of 100 the
            // label equals the reported value.
            labelProgressPercentage.Text = CalculateProgressBarPercentage((int)progressBarFlash.Value, (int)progressBarFlash.Maximum).ToString() + " %";
        }

        private void ResetFlashProgressIndicator()
        {
            progressBarFlash.Value = 0;
            labelProgressPercentage.Text = "0 %";
        }

        private void bgWorkerProgress_DoWork(object sender, DoWorkEventArgs e)
        {
            // The loop only sleeps. Once RunWorkerAsync has run, IsBusy stays true, so
            // FlashSequence starts the worker only once.
            while (true)
            {
                Thread.Sleep(10000);
            }
        }

        private int CalculateProgressBarPercentage(int current, int max)
        {
            // Integer division that truncates, so 37 of 200 gives 18. A max of 0 would throw.
            return (current * 100) / max;
        }      
        #endregion

        #region Flash

        private bool TryValidateSelectedSrecFile(out string errorMessage)
        {
            errorMessage = null;

            // The checks run in order and stop at the first failure: path set, file present, file
            // parses, and at least one segment. Parsing again catches a file that changed after it
            // was selected.
            if (string.IsNullOrWhiteSpace(_flashHandler._srecFilePath))
            {
                errorMessage = "No SREC file is selected. Double click the file area or drop a .srec file before flashing.";
                return false;
            }

            if (!File.Exists(_flashHandler._srecFilePath))
            {
                errorMessage = "The selected SREC file could not be found. Please select the .srec file again.";
                return false;
            }

            if (!_flashHandler.ParseFile(_flashHandler._srecFilePath, false))
            {
                errorMessage = "The selected SREC file could not be read. Please select a valid .srec file.";
                return false;
            }

            if (_flashHandler.srecFile == null ||
                _flashHandler.srecFile.Segments == null ||
                _flashHandler.srecFile.Segments.Count == 0)
            {
                errorMessage = "The selected SREC file does not contain flashable data.";
                return false;
            }

            return true;
        }

        private void btnFlash_Click(object sender, RoutedEventArgs e)
        {
            try 
            { 
                // The button caption doubles as state: "Flash" means idle, and anything else means
                // a run is in progress and this click stops it.
                if (btnFlash.Content.ToString() != "Flash")
                {
                    _manualStopRequested = true;
                    CancelActiveBatch("Flash stopped by user. Active batch cancelled.", false);

                    // Because the caption is not "Flash", this takes FlashSequence's stop branch.
                    FlashSequence();
                }
                else
                {
                    ResetDiagnosticTimestamp();
                    // Logs this window's srecFilePath, which can differ from the flash handler's
                    // path if the last file chosen failed to parse.
                    FileSelectionLogger.LogSelectedFile(Utils.Utils.GetCurrentDirectory() + "//srec_logs.log", srecFilePath);

                    string selectionError;
                    if (!TryInitializeSelectedCanDevice(out selectionError))
                    {
                        AddItemToListViewDiagnostic(selectionError, DiagnosticMessageState.Negative);
                        MessageBox.Show(selectionError, "Communication Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Devices ready to flash are read once to decide whether to start at all, and
                    // again after PrepareBatchForFlash, because that step can untick devices
                    // outside the batch or already OK.
                    List<MuxDevice> selectedDevices = _viewModel.GetReadyDevices().ToList();
                    if (selectedDevices.Count > 0)
                    {
                        string srecValidationError;
                        if (!TryValidateSelectedSrecFile(out srecValidationError))
                        {
                            AddItemToListViewDiagnostic(srecValidationError, DiagnosticMessageState.Negative);
                            MessageBox.Show(srecValidationError, "SREC File", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        PrepareBatchForFlash(selectedDevices);

                        selectedDevices = _viewModel.GetReadyDevices().ToList();
                        if (selectedDevices.Count == 0)
                        {
                            AddItemToListViewDiagnostic("There is no active batch device selected for retry.", DiagnosticMessageState.Negative);
                            return;
                        }

                        ClearCheckboxStatuses(selectedDevices);

                        // Any result left over from a previous run is discarded, so the coming
                        // "Stopped" message only uses this run's result.
                        _pendingUploadFinishedArgs = null;
                        _manualStopRequested = false;

                        FlashSequence();
                        _flashHandler.TotalCanMessageCounter = 0;
                        // Only the first segment is counted. For example, a DataLength of 66000
                        // gives 66000 / 6.6 = 10000 expected messages.
                        totalCanMessages = (int)(_flashHandler.srecFile.Segments[0].DataLength / 6.6) ;
                    }
                    else
                    {
                        AddItemToListViewDiagnostic("There is no device to flash!", DiagnosticMessageState.Negative);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Flashing could not be started.\n" + ex.Message, "Alert", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearCheckboxStatuses()
        {
            ClearCheckboxStatuses(_viewModel.MuxDevices);
        }

        private void ClearCheckboxStatuses(System.Collections.Generic.IEnumerable<MuxDevice> devices)
        {
            foreach (MuxDevice device in devices)
            {
                // "Black" is the neutral status value written to each device before a run.
                device.FlashingStatus = "Black";
            }
        }

        /// <summary>
        /// Opens a new batch or narrows the selection to the open one. A batch that is already
        /// complete is discarded first, and an open batch started with a different file is
        /// cancelled with a message. Inside a running batch, ticked devices outside it or already
        /// OK are unticked and reported.
        /// </summary>
        private void PrepareBatchForFlash(List<MuxDevice> selectedDevices)
        {
            string normalizedSrecPath = _flashHandler._srecFilePath;

            if (_isBatchActive && IsBatchComplete())
            {
                ResetBatchState();
            }

            if (_isBatchActive && !string.Equals(_activeBatchSrecPath, normalizedSrecPath, StringComparison.OrdinalIgnoreCase))
            {
                CancelActiveBatch("SREC file changed before the active batch was completed. Previous batch cancelled.", true);
            }

            if (!_isBatchActive)
            {
                _activeBatchSrecPath = normalizedSrecPath;
                _batchTargetAddresses.Clear();
                // Targets are stored as distinct ascending addresses. For example, ticked devices
                // 7, 3 and 7 give [3, 7].
                _batchTargetAddresses.AddRange(selectedDevices.Select(device => device.Address).Distinct().OrderBy(address => address));

                _batchOkAddresses.Clear();
                // An empty selection opens no batch, although the start message is still logged.
                _isBatchActive = (_batchTargetAddresses.Count > 0);
                AddItemToListViewDiagnostic("Batch flash started. Target devices: " + FormatAddressList(_batchTargetAddresses), DiagnosticMessageState.Neutral);
            }
            else
            {
                List<MuxDevice> outsideBatchDevices = selectedDevices.Where(device => !_batchTargetAddresses.Contains(device.Address)).ToList();
                foreach (MuxDevice device in outsideBatchDevices)
                {
                    device.IsCheckedForFlash = false;
                }

                List<MuxDevice> alreadyOkDevices = selectedDevices.Where(device => _batchOkAddresses.Contains(device.Address)).ToList();
                foreach (MuxDevice device in alreadyOkDevices)
                {
                    device.IsCheckedForFlash = false;
                }

                if (outsideBatchDevices.Count > 0)
                {
                    AddItemToListViewDiagnostic("Selected device(s) outside active batch were ignored: " + FormatAddressList(outsideBatchDevices.Select(device => device.Address)), DiagnosticMessageState.Neutral);
                }

                if (alreadyOkDevices.Count > 0)
                {
                    AddItemToListViewDiagnostic("Already OK batch device(s) were skipped: " + FormatAddressList(alreadyOkDevices.Select(device => device.Address)), DiagnosticMessageState.Neutral);
                }
            }
        }

        private void HandleFlashUploadFinished()
        {
            FlashHandler.UploadFinishedArgs uploadFinishedArgs = _pendingUploadFinishedArgs;
            _pendingUploadFinishedArgs = null;

            if (uploadFinishedArgs == null)
            {
                return;
            }

            // A cancelled upload or a user stop ends the batch. No addresses are recorded as OK,
            // so the next run starts a fresh batch.
            if (uploadFinishedArgs.IsCancelled || _manualStopRequested)
            {
                _manualStopRequested = false;
                CancelActiveBatch("Flash stopped. Active batch cancelled.", false);
                return;
            }

            _manualStopRequested = false;

            if (!_isBatchActive)
            {
                return;
            }

            // Only addresses belonging to the batch are counted. Results for other devices do not
            // affect completion.
            foreach (MuxDevice device in uploadFinishedArgs.SucceededDevices)
            {
                if (_batchTargetAddresses.Contains(device.Address))
                {
                    _batchOkAddresses.Add(device.Address);
                }
            }

            List<int> failedAddresses = uploadFinishedArgs.FailedDevices
                .Where(device => _batchTargetAddresses.Contains(device.Address))
                .Select(device => device.Address)
                .Distinct()
                .OrderBy(address => address)
                .ToList();

            // On completion every target is unticked and Jump To APP is sent automatically.
            // Otherwise, only pending online targets stay ticked for a retry, and the user is told
            // which ones failed or remain.
            if (IsBatchComplete())
            {
                foreach (MuxDevice device in GetBatchTargetDevices())
                {
                    device.IsCheckedForFlash = false;
                }

                AddItemToListViewDiagnostic("All batch devices flashed OK. Jump To APP will be sent automatically.", DiagnosticMessageState.Positive);
                RunAutoJumpToAppForCompletedBatch();
                return;
            }

            UpdateRetrySelectionForActiveBatch();

            List<int> pendingAddresses = GetPendingBatchAddresses();
            if (failedAddresses.Count > 0)
            {
                ShowBatchFailureMessage(failedAddresses, uploadFinishedArgs.FailureMessages, pendingAddresses);
            }
            else
            {
                MessageBox.Show("Batch is not complete. Pending device(s) remain selected for retry:\n" + FormatAddressList(pendingAddresses), "Batch Flash Incomplete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// If Jump To APP fails, the batch is left set up but already complete. The next Flash
        /// press then discards it in PrepareBatchForFlash and starts a new batch.
        /// </summary>
        private async void RunAutoJumpToAppForCompletedBatch()
        {
            List<MuxDevice> devices = GetBatchTargetDevices();
            if (devices.Count == 0)
            {
                ResetBatchState();
                return;
            }

            string selectionError;
            if (!EnsureCanDeviceForBlAppCommands(out selectionError))
            {
                AddItemToListViewDiagnostic(selectionError, DiagnosticMessageState.Negative);
                MessageBox.Show(selectionError, "Communication Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disables the controls while the reset runs on the thread pool. The finally block
            // re-enables them whatever the outcome.
            btnFlash.IsEnabled = false;
            btnJumpToBl.IsEnabled = false;
            btnJumpToApp.IsEnabled = false;
            btnCheckOnlineStatus.IsEnabled = false;

            try
            {
                bool success = await Task.Run(() => _flashHandler.SendEcuResetToDevices(devices));
                if (success)
                {
                    AddItemToListViewDiagnostic("Automatic Jump To APP completed for batch devices.", DiagnosticMessageState.Positive);
                    ResetBatchState();
                }
                else
                {
                    AddItemToListViewDiagnostic("Automatic Jump To APP failed for one or more batch devices.", DiagnosticMessageState.Negative);
                    MessageBox.Show("All devices flashed OK, but automatic Jump To APP failed for one or more devices. You can retry with the manual Jump To APP button.", "Jump To APP", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AddItemToListViewDiagnostic("Automatic Jump To APP failed: " + ex.Message, DiagnosticMessageState.Negative);
                MessageBox.Show("Automatic Jump To APP failed.\n" + ex.Message, "Jump To APP", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                btnFlash.IsEnabled = true;
                btnJumpToBl.IsEnabled = true;
                btnJumpToApp.IsEnabled = true;
                btnCheckOnlineStatus.IsEnabled = true;
            }
        }

        private void ShowBatchFailureMessage(List<int> failedAddresses, Dictionary<int, string> failureMessages, List<int> pendingAddresses)
        {
            List<string> lines = new List<string>();
            foreach (int address in failedAddresses)
            {
                string message;
                // When an address has no entry, or only a blank one, in the failure messages, the
                // text "Flash failed." is used.
                if (!failureMessages.TryGetValue(address, out message) || string.IsNullOrWhiteSpace(message))
                {
                    message = "Flash failed.";
                }

                lines.Add(string.Format("Address-{0}: {1}", address, message));
            }

            MessageBox.Show(
                "Some devices could not be flashed. No automatic Jump To APP was sent; all batch devices remain in Bootloader.\n\n" +
                string.Join("\n", lines) +
                "\n\nSelected for retry: " + FormatAddressList(pendingAddresses),
                "Batch Flash NOK",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private void UpdateRetrySelectionForActiveBatch()
        {
            foreach (MuxDevice device in _viewModel.MuxDevices)
            {
                bool shouldRetry = _batchTargetAddresses.Contains(device.Address) && !_batchOkAddresses.Contains(device.Address);
                // Ticks exactly the batch targets not yet OK whose status is not "Offline", and
                // unticks every other device, including targets that are offline.
                device.IsCheckedForFlash = shouldRetry && device.ConnectionStatus != "Offline";
            }
        }

        private List<MuxDevice> GetBatchTargetDevices()
        {
            return _viewModel.MuxDevices
                .Where(device => _batchTargetAddresses.Contains(device.Address))
                .OrderBy(device => device.Address)
                .ToList();
        }

        private List<int> GetPendingBatchAddresses()
        {
            return _batchTargetAddresses
                .Where(address => !_batchOkAddresses.Contains(address))
                .OrderBy(address => address)
                .ToList();
        }

        private bool HasActiveIncompleteBatch()
        {
            return _isBatchActive && !IsBatchComplete();
        }

        private bool IsBatchComplete()
        {
            // An empty target list never counts as complete, so HasActiveIncompleteBatch stays
            // true for an open batch until the targets are recorded and all of them are OK.
            return _isBatchActive &&
                   _batchTargetAddresses.Count > 0 &&
                   _batchTargetAddresses.All(address => _batchOkAddresses.Contains(address));
        }

        private void CancelActiveBatch(string message, bool showMessage)
        {
            // Whether a batch existed is taken before the reset. Cancelling when no batch is open
            // stays silent.
            bool hadBatch = _isBatchActive || _batchTargetAddresses.Count > 0 || _batchOkAddresses.Count > 0;
            ResetBatchState();

            if (hadBatch && !string.IsNullOrWhiteSpace(message))
            {
                AddItemToListViewDiagnostic(message, DiagnosticMessageState.Neutral);
                if (showMessage)
                {
                    MessageBox.Show(message, "Batch Flash", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void ResetBatchState()
        {
            _isBatchActive = false;
            _activeBatchSrecPath = null;
            _batchTargetAddresses.Clear();
            _batchOkAddresses.Clear();
        }

        private string FormatAddressList(IEnumerable<int> addresses)
        {
            List<string> addressTexts = addresses
                .Distinct()
                .OrderBy(address => address)
                .Select(address => "Address-" + address)
                .ToList();

            // Output is distinct and ascending. For example, [5, 2, 5] gives "Address-2,
            // Address-5", and an empty input gives "-".
            return addressTexts.Count == 0 ? "-" : string.Join(", ", addressTexts);
        }

        private void FlashSequence()
        {
            if (btnFlash.Content.ToString() == "Flash")
            {
                // Starting a run starts the worker if needed, clears the log, starts the timer and
                // the flash, and locks device selection and the jump buttons.
                if (!bgWorkerProgress.IsBusy)
                {
                    bgWorkerProgress.RunWorkerAsync();
                }
                progressBarFlash.Value = 0;
                listViewDiagnostic.Items.Clear();
                btnCheckOnlineStatus.IsEnabled = false;
                StartFooterTimer();
                _flashHandler.StartFlash();
                btnFlash.Content = "Stop";
                grid_checkboxes_zone.IsEnabled = false;
                btnJumpToBl.IsEnabled = false;
                btnJumpToApp.IsEnabled = false;               
            }
            else
            {
                // The stop branch leaves Flash disabled as well. CheckFlashingIsFinished
                // re-enables it when the handler reports "Stopped".
                _manualStopRequested = true;
                if (bgWorkerProgress.IsBusy)
                {
                    bgWorkerProgress.CancelAsync();
                }
                StopFooterTimer();
                _flashHandler.StopFlash();
                btnFlash.Content = "Flash";
                btnFlash.IsEnabled = false;
                grid_checkboxes_zone.IsEnabled = false;
                btnJumpToBl.IsEnabled = false;
                btnJumpToApp.IsEnabled = false;
                btnCheckOnlineStatus.IsEnabled = false;
            }
        }
        #endregion

        /// <summary>
        /// Exactly one adapter option is expected. They are checked in order: talreTor V1, PCAN, talreTor
        /// V2, then Vector. The first one that is set wins. Each call re-initialises the CAN
        /// handler, so a changed port or device takes effect on the next action.
        /// </summary>
        private bool TryInitializeSelectedCanDevice(out string errorMessage)
        {
            errorMessage = null;

            if (_viewModel.IsTalretorConverterV1Selected)
            {
                if (comboBox_TalretorV1Serialports.SelectedValue == null)
                {
                    errorMessage = "talreTor V1 is selected. Please select a COM port.";
                    return false;
                }

                _canHandler.ComportName = comboBox_TalretorV1Serialports.SelectedValue.ToString();
                _canHandler.Reinitialize(CanDevice.TALRETOR);
                return true;
            }

            if (_viewModel.IsPcanSelected)
            {
                string selectedPcanDevice = comboBox_PcanDevices.SelectedValue as string;
                if (string.IsNullOrWhiteSpace(selectedPcanDevice) || selectedPcanDevice.Length < 2)
                {
                    errorMessage = "PCAN is selected. Please select a PCAN device.";
                    return false;
                }

                _canHandler.PcanDeviceName = selectedPcanDevice.Substring(0, 2);
                _canHandler.Reinitialize(CanDevice.PCAN);
                return true;
            }

            if (_viewModel.IsTalretorConverterV2Selected)
            {
                if (comboBox_TalretorV2SerialPorts.SelectedValue == null)
                {
                    errorMessage = "talreTor V2 is selected. Please select a COM port.";
                    return false;
                }

                _canHandler.ComportName = comboBox_TalretorV2SerialPorts.SelectedValue.ToString();
                _canHandler.Reinitialize(CanDevice.TALRETOR_STR);
                return true;
            }

            if (_viewModel.IsVectorSelected)
            {
                _canHandler.Reinitialize(CanDevice.VECTOR);
                return true;
            }

            errorMessage = "There is no communication device selected!";
            return false;
        }

        private bool EnsureCanDeviceForBlAppCommands(out string errorMessage)
        {
            // Jump To BL, Jump To APP and the online check all use the same adapter
            // re-initialisation that flashing uses.
            return TryInitializeSelectedCanDevice(out errorMessage);
        }

        private bool EnsureCanDeviceForBlAppCommands()
        {
            string errorMessage;
            return EnsureCanDeviceForBlAppCommands(out errorMessage);
        }

        private async void btnJumpToBl_Click(object sender, RoutedEventArgs e)
        {
            string selectionError;
            if (!EnsureCanDeviceForBlAppCommands(out selectionError))
            {
                AddItemToListViewDiagnostic(selectionError, DiagnosticMessageState.Negative);
                return;
            }

            // Only ready devices are addressed. The command itself runs on the thread pool so the
            // UI stays responsive.
            if (_viewModel.GetReadyDevices().Count == 0)
            {
                AddItemToListViewDiagnostic("No device selected for Jump To BL.", DiagnosticMessageState.Negative);
                return;
            }

            ResetFlashProgressIndicator();
            btnJumpToBl.IsEnabled = false;
            try
            {
                await Task.Run(() => _flashHandler.SendProgSessionToSelectedDevices());
            }
            catch (Exception ex)
            {
                AddItemToListViewDiagnostic("Jump To BL failed: " + ex.Message, DiagnosticMessageState.Negative);
            }
            finally
            {
                btnJumpToBl.IsEnabled = true;
            }
        }

        private async void btnJumpToApp_Click(object sender, RoutedEventArgs e)
        {
            // Switching to APP in the middle of a batch needs confirmation. The batch itself is
            // kept, so its pending devices may first need Jump To BL.
            if (HasActiveIncompleteBatch())
            {
                MessageBoxResult result = MessageBox.Show(
                    "Batch flashing is not complete. Selected devices will be switched to APP manually. These devices may need Jump To BL before retry.\n\nContinue?",
                    "Batch Flash Incomplete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            string selectionError;
            if (!EnsureCanDeviceForBlAppCommands(out selectionError))
            {
                AddItemToListViewDiagnostic(selectionError, DiagnosticMessageState.Negative);
                return;
            }

            if (_viewModel.GetReadyDevices().Count == 0)
            {
                AddItemToListViewDiagnostic("No device selected for Jump To APP.", DiagnosticMessageState.Negative);
                return;
            }

            ResetFlashProgressIndicator();
            btnJumpToApp.IsEnabled = false;
            try
            {
                await Task.Run(() => _flashHandler.SendEcuResetToSelectedDevices());
            }
            catch (Exception ex)
            {
                AddItemToListViewDiagnostic("Jump To APP failed: " + ex.Message, DiagnosticMessageState.Negative);
            }
            finally
            {
                btnJumpToApp.IsEnabled = true;
            }
        }

        private void btnSetBaudRate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string selectionError;
                if (!TryInitializeSelectedCanDevice(out selectionError))
                {
                    AddItemToListViewDiagnostic(selectionError, DiagnosticMessageState.Negative);
                    MessageBox.Show(selectionError, "Communication Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_viewModel.GetReadyDevices().Count > 0)
                {
                    ClearCheckboxStatuses();
                    SetBaudrateSequence();
                    // The counter is reset after the switch has been started, not before it.
                    _baudrateHandler.TotalCanMessageCounter = 0;
                }
                else
                {
                    AddItemToListViewDiagnostic("There is no device selected for baudrate configuration.", DiagnosticMessageState.Negative);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Baudrate update could not be started.\n" + ex.Message, "Alert", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void SetBaudrateSequence()
        {
            // Maps the chosen combo index to the same index as text in the view model. An index
            // outside 0–4 falls back to "3", and termination falls back to "2".
            if (comboBox_SetDeviceBaudrate.SelectedItem != null)
            {
                switch (comboBox_SetDeviceBaudrate.SelectedIndex)
                {
                    case 0:
                        _viewModel.BaudrateIndex = "0";
                        break;
                    case 1:
                        _viewModel.BaudrateIndex = "1";
                        break;
                    case 2:
                        _viewModel.BaudrateIndex = "2";
                        break;
                    case 3:
                        _viewModel.BaudrateIndex = "3";
                        break;

                    case 4:
                        _viewModel.BaudrateIndex = "4";
                        break;

                    default:
                        _viewModel.BaudrateIndex = "3";
                        break;
                }
            }
            else // Baudrate was not selected
            {
                // With no baudrate selected, the switch is stopped and the buttons are unlocked,
                // but the start check below still reads the view model's current BaudrateIndex.
                StopFooterTimer();
                _baudrateHandler.StopSwitchBaudrate();
                AddItemToListViewDiagnostic("Please select a baud rate before configuring the device.", DiagnosticMessageState.Negative);
                // Enable the write and set config buttons
                btnSetBaudRate.IsEnabled = true;
                btnFlash.IsEnabled = true;
            }

            if (comboBox_SetCANTermination.SelectedItem != null)
            {
                switch (comboBox_SetCANTermination.SelectedIndex)
                {
                    case 0:
                        _viewModel.CanTerminationStatusIndex = "0";
                        break;
                    case 1:
                        _viewModel.CanTerminationStatusIndex = "1";
                        break;
                    case 2:
                        _viewModel.CanTerminationStatusIndex = "2";
                        break;
                    default:
                        _viewModel.CanTerminationStatusIndex = "2";
                        break;
                }
            }
            else // CAN termination was not selected
            {
                StopFooterTimer();
                _baudrateHandler.StopSwitchBaudrate();
                AddItemToListViewDiagnostic("Please select a CAN termination before configuring the device.", DiagnosticMessageState.Negative);

                btnSetBaudRate.IsEnabled = true;
                btnFlash.IsEnabled = true;
            }

            // If the CAN baud rate is selected, start the Setting;
            // otherwise, clear the programming progress bar
            if (_viewModel.BaudrateIndex != "" && _viewModel.BaudrateIndex != null)
            {
                // The start condition depends only on BaudrateIndex, not on the termination
                // choice. Starting clears the log and locks both buttons until
                // BaudrateSwitchFinished.
                progressBarFlash.Value = 0;
                listViewDiagnostic.Items.Clear();
                StartFooterTimer();
                _baudrateHandler.StartSwitchBaudrate();
                // Lock the write and set config buttons
                btnSetBaudRate.IsEnabled = false;
                btnFlash.IsEnabled = false;
            }
        }

        #region Footer

        // Method to Start the Timer
        private void StartFooterTimer()
        {
            if (_isShuttingDown || timerFooter == null)
            {
                return;
            }

            // Removing the handler before adding it guarantees exactly one subscription, even
            // after repeated starts without a stop. StopFooterTimer removes it again.
            timerFooter.Elapsed -= timerFooter_Elapsed;
            timerFooter.Elapsed += timerFooter_Elapsed;
            timerFooter.Start();

            // Start the Stopwatch
            stopWatchFooter.Reset();
            stopWatchFooter.Start();
        }

        // Method to Stop the Timer
        private void StopFooterTimer()
        {
            // Null checks let this run after cleanup has disposed the timer and set it to null.
            if (stopWatchFooter != null)
            {
                stopWatchFooter.Stop();
            }

            if (timerFooter != null)
            {
                timerFooter.Stop();
                timerFooter.Elapsed -= timerFooter_Elapsed;
            }
        }

        // Timer Event Handler
        private void timerFooter_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Checked twice: here before posting, and again inside the posted action, because
            // cleanup can run between the post and its execution.
            if (_isShuttingDown || this.Dispatcher.HasShutdownStarted)
            {
                return;
            }

            // Use Dispatcher to update the UI on the main thread
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isShuttingDown)
                {
                    return;
                }

                var elapsedTime = stopWatchFooter.Elapsed;
                DateTime theDateTime = new DateTime(elapsedTime.Ticks);
                labelFooterTimer.Content = "Elapsed Time: " + theDateTime.ToString(@"mm\:ss\.fff");
            }));
        }

        #endregion

        private void labelSelectFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectFile();
        }

        private void SelectFile()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Srec File (*.srec)|*.srec";         // Filter files by extension
            dlg.Title = "Please select the data file to flash the device.";
            dlg.Multiselect = false;
            Nullable<bool> result = dlg.ShowDialog();       // Show open file dialog box          
            // Process open file dialog box results 
            if (result == true)
            {
                LoadSrecFile(dlg.FileName);
            }
        }

        /// <summary>
        /// A dropped .srec file is taken as if it had been chosen in the file dialog.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used, and its extension is compared without regard to
            // case. Any other drop is ignored.
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0 && string.Equals(Path.GetExtension(files[0]), ".srec", StringComparison.OrdinalIgnoreCase))
            {
                LoadSrecFile(files[0]);
            }
        }

        /// <summary>
        /// Reads the chosen file, shows the result on the file label and hands the path to the
        /// flash handler.
        /// </summary>
        private void LoadSrecFile(string fileName)
        {
            // The field is updated before parsing. After a failed parse it holds the failed path,
            // while the flash handler keeps its previous path.
            srecFilePath = fileName;

            if (!_flashHandler.ParseFile(srecFilePath))
            {
                MessageBox.Show("SREC FILE ERROR, check srec file!", "Alert", MessageBoxButton.OK, MessageBoxImage.Error);
                labelSelectFiles.Background = Brushes.Red;
                labelSelectFiles.FontWeight = FontWeights.ExtraBold;
                labelSelectFiles.Content = "SREC FILE ERROR, check srec file!";
                labelSelectFiles.Foreground = Brushes.White;
                return;
            }

            // Choosing a different file while a batch is still incomplete cancels that batch with
            // a message. The path comparison ignores case.
            if (HasActiveIncompleteBatch() && !string.Equals(_activeBatchSrecPath, srecFilePath, StringComparison.OrdinalIgnoreCase))
            {
                CancelActiveBatch("SREC file changed before the active batch was completed. Previous batch cancelled.", true);
            }

            labelSelectFiles.Background = Brushes.Green;
            labelSelectFiles.FontWeight = FontWeights.DemiBold;
            labelSelectFiles.Foreground = Brushes.Black;
            labelSelectFiles.Content = "Selected File: " + Path.GetFileName(srecFilePath);

            _flashHandler._srecFilePath = srecFilePath;
        }

        private void CbxTalretorSerialPorts_DropDownOpened(object sender, EventArgs e)
        {
            string[] ports = SerialPort.GetPortNames();
            comboBox_TalretorV1Serialports.ItemsSource = ports;
        }

        #region Cleanup

        private void CleanupResources()
        {
            // Runs at most once. Each step below has its own try, so a failure in one step is
            // logged and the later steps still run.
            if (_isShuttingDown)
            {
                return;
            }

            _isShuttingDown = true;

            try
            {
                cheatTimer.Stop();
                cheatTimer.Tick -= CheatTimer_Tick;
            }
            catch (Exception ex)
            {
                Utils.Utils.logger.Debug(ex, "priveRia cleanup: cheat timer stop failed.");
            }

            try
            {
                if (stopWatchFooter != null)
                {
                    stopWatchFooter.Stop();
                }

                if (timerFooter != null)
                {
                    timerFooter.Stop();
                    timerFooter.Elapsed -= timerFooter_Elapsed;
                    // The timer is disposed and set to null. StartFooterTimer and StopFooterTimer
                    // check for null, so later calls do nothing.
                    timerFooter.Dispose();
                    timerFooter = null;
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.logger.Debug(ex, "priveRia cleanup: footer timer stop failed.");
            }

            try
            {
                if (bgWorkerProgress != null && bgWorkerProgress.IsBusy)
                {
                    bgWorkerProgress.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.logger.Debug(ex, "priveRia cleanup: background worker cancel failed.");
            }

            try
            {
                if (_onlineMonitorService != null)
                {
                    _onlineMonitorService.CheckCompleted -= OnlineMonitorService_CheckCompleted;
                    _onlineMonitorService.UnsubscribeFromCanMessages();
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.logger.Debug(ex, "priveRia cleanup: online monitor unsubscribe failed.");
            }

            try
            {
                if (_flashHandler != null)
                {
                    _flashHandler.OnCANMessageTransmitted -= flashHandler_CANMessageTransmitted;
                    _flashHandler.OnProgrammingInfoUpdated -= flashHandler_ProgrammingInfoUpdated;
                    _flashHandler.OnUploadFinished -= flashHandler_UploadFinished;
                }

                if (_baudrateHandler != null)
                {
                    _baudrateHandler.OnBaudrateSwitchInfoUpdated -= baudrateHandler_BaudrateSwitchInfoUpdated;
                    _baudrateHandler.OnBaudrateSwitchFinished -= baudratehandler_BaudrateSwitchFinished;
                }
            }
            catch (Exception ex)
            {
                Utils.Utils.logger.Debug(ex, "priveRia cleanup: handler unsubscribe failed.");
            }

            try
            {
                // The connection is closed last, after all event subscriptions have been removed.
                _canHandler?.StopConnection();
            }
            catch (Exception ex)
            {
                Utils.Utils.logger.Debug(ex, "priveRia cleanup: CAN connection stop failed.");
            }
        }
        #endregion


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CleanupResources();

            // Exits the whole process, background threads included, only when the entry assembly
            // is named priveRia. Hosted elsewhere, only the window closes.
            string entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
            if (string.Equals(entryAssemblyName, "priveRia", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(Environment.ExitCode);
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key names are appended in upper case. A sequence matches only when it is typed
            // exactly, with no other keys, within 5 s gaps.
            CheatPressed += e.Key.ToString().ToUpper();
            cheatTimer.Stop();
            cheatTimer.Start();
            if (CheatPressed.Equals("ZORTEM"))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This sequence enables admin mode in the view model, shows the admin controls
                    // and tints the background.
                    _viewModel.IsAdminModeEnabled = true;
                    ChangeVisibilityOfAdminTools(Visibility.Visible);
                    BrushConverter bc = new BrushConverter();
                    this.Background = (System.Windows.Media.Brush)bc.ConvertFrom("#FFF7806C");
                }));
            }
            else if (CheatPressed.Equals("BAUD"))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ChangeVisibilityOfBaudrateTools(true);
                    BrushConverter bc = new BrushConverter();
                    this.Background = (System.Windows.Media.Brush)bc.ConvertFrom("#FFDDEEFF");
                }));
            }
        }

        private void ChangeVisibilityOfBaudrateTools(bool isVisible)
        {
            if (isVisible)
            {
                EnsureBaudrateToolDefaults();
                btnSetBaudRate.Visibility = Visibility.Visible;
                comboBox_SetDeviceBaudrate.Visibility = Visibility.Visible;
                label_SetBaudrate.Visibility = Visibility.Visible;
                label_SetCANTermination.Visibility = Visibility.Visible;
                comboBox_SetCANTermination.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the controls' layout space, so showing them again does not shift
                // the rest of the window.
                btnSetBaudRate.Visibility = Visibility.Hidden;
                comboBox_SetDeviceBaudrate.Visibility = Visibility.Hidden;
                label_SetBaudrate.Visibility = Visibility.Hidden;
                label_SetCANTermination.Visibility = Visibility.Hidden;
                comboBox_SetCANTermination.Visibility = Visibility.Hidden;
            }
        }

        private void EnsureBaudrateToolDefaults()
        {
            // Only an empty selection is replaced: baudrate index 3 and termination index 2. A
            // choice the user has made is kept.
            if (comboBox_SetDeviceBaudrate.SelectedIndex < 0)
            {
                comboBox_SetDeviceBaudrate.SelectedIndex = 3;
            }

            if (comboBox_SetCANTermination.SelectedIndex < 0)
            {
                comboBox_SetCANTermination.SelectedIndex = 2;
            }
        }

        private void ChangeVisibilityOfAdminTools(Visibility visibility)
        {
            chbx_pcan.Visibility = visibility;   
            chbx_talretor.Visibility = visibility;
           
            comboBox_TalretorV1Serialports.Visibility = visibility;         
        }

        private void comboBox_TalretorV1Serialports_DropDownOpened(object sender, EventArgs e)
        {
            List<string> connectionPorts = new List<string>();

            // The port list is rebuilt every time the drop-down opens, so adapters plugged in
            // later appear.
            for (int i = 0; i < SerialPort.GetPortNames().Length; i++)
            {
                connectionPorts.Add(SerialPort.GetPortNames()[i]);
            }
            comboBox_TalretorV1Serialports.ItemsSource = connectionPorts;
        }

        private void comboBox_PcanDevices_DropDownOpened(object sender, EventArgs e)
        {
            List<string> connectionPorts = new List<string>();

            var USBDevices = GetUSBDevices();
            // GetUSBDevices returns null rather than an empty list when no channel qualifies,
            // hence this check.
            if (USBDevices != null)
            {
                foreach (var channel in USBDevices)
                {
                    connectionPorts.Add(channel.ToString());
                }
            }

            comboBox_PcanDevices.ItemsSource = connectionPorts;
        }

        public static List<string> GetUSBDevices()
        {
            uint iBuffer = 0;
            List<string> availableChannels = null;

            for (int i = 0; i < handlesArray.Length; i++)
            {
                // A channel is skipped when its condition cannot be read. It is also skipped
                // unless it is flagged available or carries the PCAN-View flag.
                if (PCANBasic.GetValue(handlesArray[i], TPCANParameter.PCAN_CHANNEL_CONDITION, out iBuffer, sizeof(uint)) != TPCANStatus.PCAN_ERROR_OK)
                    continue;
                if ((iBuffer & PCANBasic.PCAN_CHANNEL_AVAILABLE) != PCANBasic.PCAN_CHANNEL_AVAILABLE && (iBuffer & PCANBasic.PCAN_CHANNEL_PCANVIEW) != PCANBasic.PCAN_CHANNEL_PCANVIEW)
                    continue;

                // The FD query reuses iBuffer. When the query fails the channel is listed as
                // non-FD.
                bool isFdCapable = (PCANBasic.GetValue(handlesArray[i], TPCANParameter.PCAN_CHANNEL_FEATURES, out iBuffer, sizeof(uint)) == TPCANStatus.PCAN_ERROR_OK)
                    && (iBuffer & PCANBasic.FEATURE_FD_CAPABLE) == PCANBasic.FEATURE_FD_CAPABLE;

                if (availableChannels == null)
                {
                    availableChannels = new List<string>();
                }
                availableChannels.Add(FormatChannelName(handlesArray[i], isFdCapable));
            }

            return availableChannels;
        }

        private static string FormatChannelName(ushort handle, bool isFD)
        {
            TPCANDevice device;
            byte channel;

            // Handles below 0x100 keep the device in bits 4 and up and the channel in the low four
            // bits. Larger handles keep the device from bit 8 and the channel in the low byte.
            if (handle < 0x100)
            {
                device = (TPCANDevice)(handle >> 4);
                channel = (byte)(handle & 0xF);
            }
            else
            {
                device = (TPCANDevice)(handle >> 8);
                channel = (byte)(handle & 0xFF);
            }

            if (isFD)
            {
                // The text starts with the handle in hex followed by a comma. For example, 0x51
                // gives text beginning "51,". TryInitializeSelectedCanDevice and the selection
                // handler take the first two characters as the device name.
                return string.Format("{0},{1}:FD {2} ({3:X2}h)", handle.ToString("X"), device, channel, handle);
            }
            return string.Format("{0},{1} {2} ({3:X2}h)", handle.ToString("X"), device, channel, handle);
        }

        public static bool IsIdentifyOn(ushort PCANUSBHandle)
        {
            uint iBuffer;

            // Returns true only when the identifying parameter can be read and its lowest bit is
            // set.
            if (PCANBasic.GetValue(PCANUSBHandle, TPCANParameter.PCAN_CHANNEL_IDENTIFYING, out iBuffer,
                sizeof(uint)) == TPCANStatus.PCAN_ERROR_OK && (iBuffer & 0x01) == 0x01)
            {
                return true;
            }
            return false;
        }

        public static bool SetIdentify(ushort PCANUSBHandle, bool OnOff)
        {
            uint iBuffer;

            // Writes 1 to switch identification on and 0 to switch it off. The result reports
            // whether the write succeeded.
            iBuffer = OnOff ? 1U : 0U;
            if (PCANBasic.SetValue(PCANUSBHandle, TPCANParameter.PCAN_CHANNEL_IDENTIFYING, ref iBuffer,
                sizeof(uint)) == TPCANStatus.PCAN_ERROR_OK)
            {
                return true;
            }
            return false;
        }

        private void Chbx_talretorV1_Checked(object sender, RoutedEventArgs e)
        {
            //Talretor V1
            comboBox_TalretorV1Serialports.IsEnabled = true;
            // Each adapter option enables only its own port or device combo. Vector enables none,
            // since it needs no port.
            comboBox_TalretorV2SerialPorts.IsEnabled = false;
            comboBox_PcanDevices.IsEnabled = false;
        }

        private void Chbx_talretor_Checked(object sender, RoutedEventArgs e)
        {
            //Talretor
            comboBox_TalretorV1Serialports.IsEnabled = false;
            comboBox_TalretorV2SerialPorts.IsEnabled = true;
            comboBox_PcanDevices.IsEnabled = false;
        }

        private void Chbx_pcan_Checked(object sender, RoutedEventArgs e)
        {
            //Pcan
            comboBox_TalretorV1Serialports.IsEnabled = false;
            comboBox_TalretorV2SerialPorts.IsEnabled = false;
            comboBox_PcanDevices.IsEnabled = true;
        }

        private void chbx_vector_Checked(object sender, RoutedEventArgs e)
        {
            //Vector
            comboBox_TalretorV1Serialports.IsEnabled = false;
            comboBox_TalretorV2SerialPorts.IsEnabled = false;
            comboBox_PcanDevices.IsEnabled = false;
        }

        private void ComboBox_PcanDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selectedPcanDevice = comboBox_PcanDevices.SelectedValue as string;
            // A blank selection, or one shorter than two characters, is ignored.
            if (string.IsNullOrWhiteSpace(selectedPcanDevice) || selectedPcanDevice.Length < 2)
            {
                return;
            }

            _canHandler.PcanDeviceName = selectedPcanDevice.Substring(0, 2);
            // The two hex characters become the handle, for example "51" to 0x51, and
            // identification is switched on for that channel. Nothing in this window switches it
            // off.
            SetIdentify(Convert.ToByte(_canHandler.PcanDeviceName, 16), true); // Testing Identification in each PCAN controller
        }

        private void comboBox_TalretorV2SerialPorts_DropDownOpened(object sender, EventArgs e)
        {
            List<string> connectionPorts = new List<string>();

            for (int i = 0; i < SerialPort.GetPortNames().Length; i++)
            {
                connectionPorts.Add(SerialPort.GetPortNames()[i]);
            }
            comboBox_TalretorV2SerialPorts.ItemsSource = connectionPorts;
        }

        private void comboBox_FlashingBaudrate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indices 0–4 map to 50K, 125K, 250K, 500K and 1M. Any other index leaves the current
            // rate unchanged.
            switch (comboBox_FlashingBaudrate.SelectedIndex)
            {
                case 0:
                    _canHandler.Baudrate = "50K";
                    break;
                case 1:
                    _canHandler.Baudrate = "125K";
                    break;
                case 2:
                    _canHandler.Baudrate = "250K";
                    break;
                case 3:
                    _canHandler.Baudrate = "500K";
                    break;
                case 4:
                    _canHandler.Baudrate = "1M";
                    break;
            }
        }

        /// <summary>
        /// A row of the diagnostic list. The time text and the information text each carry their
        /// own brush.
        /// </summary>
        private class ListViewDiagnosticItem
        {
            public string Time { get; set; }
            public string Information { get; set; }
            public SolidColorBrush ColorTime { get; set; }
            public SolidColorBrush ColorInfo { get; set; }

            public ListViewDiagnosticItem(string time, string information, SolidColorBrush colorTime, SolidColorBrush colorInfo)
            {
                Time = time;
                Information = information;
                ColorTime = colorTime;
                ColorInfo = colorInfo;
            }
        }        
    }
}
