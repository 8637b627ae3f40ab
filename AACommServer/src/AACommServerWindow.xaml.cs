/*
 * Hosts the server's main window: it creates the communication model, subscribes to its events and
 * mirrors them into bindable counters and collections for messages, debug entries, clients and
 * channels. Model events are marshalled onto the window's dispatcher before they touch the
 * observable collections. Simulation and tray options are restored from user settings at startup,
 * pushed to the model, written back on every change and saved when the process ends. Closing asks
 * for confirmation unless the close was requested internally, then kills the process.
 */
using System.Windows.Threading;

namespace AACommServer {
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Configuration;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Win32;
    using System.Windows;
    using ZalmeVan;
    using System.Windows.Controls;


// -------------------------------------------------------------------------
/// <summary>
/// Interaction logic for AACommServerWnd.xaml
/// </summary>
public partial class AACommServerWnd : INotifyPropertyChanged
{
    /// <summary>
    /// Created in the constructor. If creation throws, it stays null and the constructor closes the
    /// window before wiring any event.
    /// </summary>
    private readonly AACommServerModel _CommServer;

    private int _NumOfLoggedMsgs;
    public int NumOfLoggedMsgs
    {
        get => _NumOfLoggedMsgs;
        set {
            _NumOfLoggedMsgs = value;
            OnPropertyChanged(nameof(NumOfLoggedMsgs));
        }
    }
    private int _TotalMsgs;
    public int TotalMsgs {
        get => _TotalMsgs;
        set {
            _TotalMsgs = value;
            OnPropertyChanged(nameof(TotalMsgs));
        }
    }
    private int _NumOfDebugMsgs;
    public int NumOfDebugMsgs
    {
        get => _NumOfDebugMsgs;
        set {
            _NumOfDebugMsgs = value;
            OnPropertyChanged(nameof(NumOfDebugMsgs));
        }
    }

    private string _TitleText;
    public string TitleText {
        get => _TitleText;
        set {
            _TitleText = value;
            OnPropertyChanged(nameof(TitleText));
        }
    }

    private bool _IsMinimizeToTray;

    /// <summary>
    /// This setter, like those of AllowSim and SimParamsFile, also writes the user setting, which
    /// is persisted only when KillThyself calls Save.
    /// </summary>
    public bool IsMinimizeToTray {
        get => _IsMinimizeToTray;
        set {
            _IsMinimizeToTray = value;
            OnPropertyChanged(nameof(IsMinimizeToTray));
            Properties.Settings1.Default.IsMinimizeToTray = value;
        }
    }

    private bool _AllowSim;
    public bool AllowSim {
        get => _AllowSim;
        set {
            _AllowSim = value;
            // Forwarded to the model before the UI is notified.
            _CommServer.AllowSim = value;
            OnPropertyChanged(nameof(AllowSim));
            Properties.Settings1.Default.AllowSim = value;
        }
    }

    private string _SimParamsFile;
    public string SimParamsFile {
        get => _SimParamsFile;
        set {
            _SimParamsFile = value;
            _CommServer.SimParamsFile = value;
            OnPropertyChanged(nameof(SimParamsFile));
            Properties.Settings1.Default.SimParamsFile = value;
        }
    }
    
    /// <summary>
    /// Pass-through to the model that raises no PropertyChanged, so bindings are not told of
    /// changes made elsewhere.
    /// </summary>
    public bool IsActivateLog {
        get => _CommServer.IsActivateLog;
        set => _CommServer.IsActivateLog = value;
    }


    /// <summary>
    /// Write-only: it sets a process-wide flag on the logger and keeps no local state.
    /// </summary>
    public bool ExtendedLogEnabled
    {
        set => ZalmeVan.GlobalLogger.ExtendedLogEnabled = value;
    }

    /// <summary>
    /// Has a private setter because OnLog swaps in a trimmed collection; the other collections are
    /// only modified in place.
    /// </summary>
    public ObservableCollection<LogEntry> LogEntries { get; private set; } = new ObservableCollection<LogEntry>();
    public ObservableCollection<DebugLogEntry> DebugLogEntries { get; } = new ObservableCollection<DebugLogEntry>();
    public ObservableCollection<ActiveClient> ActiveClients { get; } = new ObservableCollection<ActiveClient>();
    public ObservableCollection<ActiveClient> ActiveChannels { get; } = new ObservableCollection<ActiveClient>();

    private readonly System.Windows.Forms.NotifyIcon _NotifyIcon;
    /// <summary>
    /// When true, the Closing handler skips the confirmation prompt.
    /// </summary>
    private bool _CloseWithoutMsg;

    public AACommServerWnd()
    {
        InitializeComponent();

        try {
            _CommServer = new AACommServerModel();
        }
        catch (Exception ex) {
            MessageBox.Show($"Failed initializing AACommServer.\nEx: {ex.Message}\n\nPlease make sure only one instance is running.");
            RealClose();
            // Returns before DataContext and event wiring, leaving _NotifyIcon null, which
            // KillThyself tolerates through its null-conditional call.
            return;
        }
        DataContext = this;

        _CommServer.OnMsgReceived += OnMsgReceived;
        _CommServer.OnLog += OnLog;
        _CommServer.OnLogDebug += OnLogDebug;
        _CommServer.OnClientAdded += AddClientToUI;
        _CommServer.OnClientRemoved += RemoveClientFromUI;
        _CommServer.OnKillRequest += KillThyself;

        _NotifyIcon = new System.Windows.Forms.NotifyIcon {Icon = Properties.Resources.AppIcon, Visible = true};
        // Double-clicking the tray icon brings back a window hidden at startup or by
        // OnStateChanged.
        _NotifyIcon.DoubleClick += (sender, args) => { Show(); WindowState = WindowState.Normal; };
        _NotifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu();
        var exitMenuItem = new System.Windows.Forms.MenuItem {Text = "Exit"};
        exitMenuItem.Click += (sender, args) => RealClose();
        _NotifyIcon.ContextMenu.MenuItems.Add(exitMenuItem);

        try {
            // If no referenced assembly named ZalmeVan is found, assName is null and the resulting
            // exception falls to the catch below.
            var assName = Assembly.GetExecutingAssembly().GetReferencedAssemblies().FirstOrDefault(d => d.Name.Equals("ZalmeVan", StringComparison.InvariantCultureIgnoreCase));
            TitleText = $"AACommServer Window. ({assName.Name} v.{assName.Version})";
        }
        catch {
            TitleText = "AACommServer (failed loading assembly name/version!!!";
        }

        try {
            // Assigning through the property forwards the value to the model and writes it back to
            // the settings.
            AllowSim = Properties.Settings1.Default.AllowSim;
            if (AllowSim)
            {
                string fileName = Properties.Settings1.Default.SimParamsFile;
                if (File.Exists(fileName))
                    SimParamsFile = Properties.Settings1.Default.SimParamsFile;
                else {
                    // A missing file turns simulation off and, through the setter, stores false in
                    // the settings as well.
                    AllowSim = false;
                    MessageBox.Show($"Simulation parameters file:\n{fileName}\nDoesn't exist.");
                }
            }
            IsMinimizeToTray = Properties.Settings1.Default.IsMinimizeToTray;
           
            // Starts hidden in the tray when that option was saved.
            if (IsMinimizeToTray)
                Hide();
        }
        // The user settings file may be corrupt: locate it and delete it
        catch {
            try {
                // Opening the per-user configuration throws ConfigurationErrorsException, whose
                // Filename names the file that failed to load.
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal); // This will throw in the above case
            }
            catch (ConfigurationErrorsException e) {
                try {
                    File.Delete(e.Filename);
                }
                catch {
                    MessageBox.Show($"Failed initializing AACommServer User.Config file: {e.Filename}.\nThe file is corrupt.\nPlease delete it manually and restart the application.");
                    // Rethrows the delete failure out of the constructor.
                    throw;
                }
            }
        }        
    }

    private void KillThyself()
    {
        // Settings are saved first because killing the process ends it at once, with no normal
        // shutdown.
        Properties.Settings1.Default.Save();
        _NotifyIcon?.Dispose();
        _CloseWithoutMsg = true;
        // Nothing after this point, including the rest of the Closing handler, runs.
        Process.GetCurrentProcess().Kill();
    }

    private void RealClose()
    {
        _CloseWithoutMsg = true;
        Close();
    }

    private void OnMsgReceived()
    {
        // TotalMsgs counts every message. NumOfLoggedMsgs counts only those arriving while logging
        // is active, and it feeds the log entry index and the trimming check.
        TotalMsgs++;
        if (IsActivateLog)
            NumOfLoggedMsgs++;
    }

    private void OnLog(LogEntry entry)
    {
        // Assigned on the calling thread before marshalling; for example, with 41 logged messages
        // the entry gets index 42.
        entry.Index = NumOfLoggedMsgs+1;
        // Invoke runs the lambda on the UI thread and blocks until it finishes, so the entry is in
        // the collection before this method returns.
        Dispatcher.Invoke(DispatcherPriority.Normal, (Action) (() => {
            LogEntries.Add(entry);
            // The count (replies) reaches 100000, so the newest 1000 entries (requests and replies)
            // are kept and the count drops to 1000.
            if (NumOfLoggedMsgs >= 100000) {
                var newItems = new ObservableCollection<LogEntry>();
                for (int i = LogEntries.Count - 1000; i < LogEntries.Count; i++) {
                    newItems.Add(LogEntries[i]);
                }

                NumOfLoggedMsgs = 1000;
                // The trimmed copy replaces the bound collection, and the explicit notification
                // makes bindings switch to it.
                LogEntries = newItems;
                OnPropertyChanged(nameof(LogEntries));
            }
        }));
    }

    private void OnLogDebug(DebugLogEntry entry)
    {
        // Counted on the calling thread, before the entry reaches the UI thread.
        NumOfDebugMsgs++;
        Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => {
            DebugLogEntries.Add(entry);
        }));

    }

    private void AddClientToUI(SocketMessageData msgData, bool addChannel)
    {
        Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => {
            // Keeps one row per user id; a repeated add for a known user can only add a channel
            // row.
            if (ActiveClients.All(d => d.Id != msgData.UserId))
                ActiveClients.Add(new ActiveClient(msgData.UserId, msgData.Data.GetChannelTypeStr()));

            if (addChannel)
                ActiveChannels.Add(new ActiveClient(-1, msgData.Data.GetChannelTypeStr()));
        }));
    }

    private void RemoveClientFromUI(SocketMessageData msgData, int numOfUsers)
    {
        Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => {
            var client = ActiveClients.FirstOrDefault(d => d.Id == msgData.UserId);
            if (client != null)
                ActiveClients.Remove(client);
            // The channel row is removed only when no users remain, and only the first row whose
            // channel string matches is taken.
            if (numOfUsers == 0) {
                var channel = ActiveChannels.FirstOrDefault(d => d.Channel == msgData.Data.GetChannelTypeStr());
                if (channel != null)
                    ActiveChannels.Remove(channel);
            }
        }));

        // The close is recorded in the debug list only while logging is active.
        if (IsActivateLog) {
            var numOfUsersStr = numOfUsers == 0 ? "(Channel closed)" : $"(Channel NOT closed, {numOfUsers} users remain)";
            OnLogDebug(new DebugLogEntry("Request: Close HW Channel", $"{msgData.Data.GetChannelTypeStr()}, From: {msgData.Data.Name} (ID={msgData.UserId}). {numOfUsersStr}"));
        }
    }

    #region Events

    // -------------------------------------------------------------------------
    protected override void OnStateChanged(EventArgs e)
    {
        // With tray mode on, minimizing hides the window, and the tray icon's double-click
        // restores it.
        if (IsMinimizeToTray && WindowState == WindowState.Minimized)
            Hide();

        base.OnStateChanged(e);
    }

    // ---------------------------------------------------------
    private void CommunicatorWindow_OnClosing(object sender, CancelEventArgs e)
    {
        // Answering No cancels the close. Yes, or an internal close, goes on to KillThyself, which
        // ends the process instead of letting the window close normally.
        if (!_CloseWithoutMsg && MessageBoxResult.No == MessageBox.Show("AACommServer may be used by multiple clients to access the communication channels.\nClosing it will prevent any communications.\nAre you sure you want to close the AACommServer?", "Warning", MessageBoxButton.YesNo))
        {
            e.Cancel = true;
            return;
        }
        KillThyself();
    }
    #endregion

    #region ButtonClicks
    private void BTN_ClearHistory_OnClick(object sender, RoutedEventArgs e)
    {
        // Clears whichever collection is currently bound, including one swapped in by OnLog, and
        // resets the counter that drives trimming.
        NumOfLoggedMsgs = 0;
        LogEntries.Clear();
    }

    private void BTN_ClearDebug_OnClick(object sender, RoutedEventArgs e)
    {
        NumOfDebugMsgs = 0;
        DebugLogEntries.Clear();
    }

    private void BTN_CommLogSaveAs_OnClick(object sender, RoutedEventArgs e)
    {
        SaveLog(LogEntries);
    }

    private void BTN_DebugLogSaveAs_OnClick(object sender, RoutedEventArgs e)
    {
        SaveLog(DebugLogEntries);
    }

    private void BTN_Browse_OnClick(object sender, RoutedEventArgs e)
    {
        OpenFileDialog ofd = new OpenFileDialog {Filter = "Parameters file|*.par"};
        if (ofd.ShowDialog() == true)
            SimParamsFile = ofd.FileName;
    }

    // ---------------------------------------------------------
    private void SaveLog(IEnumerable<object> logItems)
    {
        // OverwritePrompt is off, and StreamWriter's default mode replaces the contents of an
        // existing file.
        var sfd = new SaveFileDialog { Filter = "Log file|*.txt", OverwritePrompt = false };
        if (sfd.ShowDialog() != true)
            return;

        using (StreamWriter sw = new StreamWriter(sfd.FileName))
        {
            // Writes one line per entry, using its ToString.
            foreach (object logItem in logItems)
                sw.WriteLine(logItem.ToString());
        }
    }
    #endregion

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        // Copying the handler first avoids a race with a subscriber removed between the null check
        // and the call.
        var handler = PropertyChanged;
        handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
}
