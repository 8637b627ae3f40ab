/*
 * Drives one data recording on a controller through asynchronous request and reply exchanges. Each
 * public operation first checks that no other operation is running, then stores the API and its
 * completion callback and sends one or more commands. A private reply handler then ends in either
 * HandleOperationComplete or HandleError, and both clear the busy flag and raise the matching
 * callback. A usual sequence is SendRecordingParams, StartRecording, optionally ForceTrigger, then
 * WaitForRecToEnd and one of the upload methods. Only one operation may be active per instance,
 * because each call overwrites the shared fields: the API, the resolver, the command list and the
 * wait counters.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace SyvaZo.Extensions.RecData
{
    /// <summary>
    /// Delegate for handing different recording operations
    /// </summary>
    public class SyvaZoDataRecManager
    {
        // API instance
        private CommAPI _API;

        // Function to invoke when done
        private Action _InvokeOnDone;

        // Is there currently an async operation in progress?
        private bool _InProgress;

        // Recording process is consist of multiple commands to slave. Current index holds the index for these commands
        private int _CommandsIndex;
        /// <summary>
        /// Rebuilt from the API and the rec system ID by every public operation. It supplies the
        /// controller-specific command names and, for uploads, the header layout used to parse the
        /// reply.
        /// </summary>
        private RecParamsResolver _Resolver;

        // Timeout for waiting activities
        private uint _TimeoutMs;

        // Elapsed time for waiting activities
        private uint _ElapsedMs;

        // Rec status query interval
        private const int IntervalMs = 50;
        /// <summary>
        /// With AutoReset off, each Start raises Elapsed only once. A new status query is therefore
        /// sent only after the previous reply was handled and the timer was restarted.
        /// </summary>
        private readonly Timer _QueryRecStat = new Timer
        {
            Interval = IntervalMs,
            AutoReset = false
        };

        // Recording commands to send
        private List<string> _RecParams;

        // Initialization properties
        private readonly int _RecSysID;

        // Used for iterative upload
        private RecUploadNextHandler _RecUploadNextHandler;

        #region Actions

        /// <summary>
        /// Completion callbacks, one per operation. ValidatePreOperation stores the relevant one
        /// and HandleOperationComplete raises it once.
        /// </summary>
        public Action OnSendRecordingParams { get; set; }
        public Action OnStartRecording { get; set; }
        public Action OnForceTrigger { get; set; }
        public Action OnStopRecording { get; set; }
        public Action OnWaitForRecToEnd { get; set; }
        /// <summary>
        /// Raised with the parsed upload by both UploadRecData and UploadRecDataNonblocking.
        /// Neither stores a completion action, so this is their only success signal.
        /// </summary>
        public Action<RecordingDataContainer> OnUploadRecData { get; set; }
        /// <summary>
        /// Progress values are passed straight through from the iterative upload handler, which
        /// also decides their range.
        /// </summary>
        public Action<int> OnRecUploadNextProgress { get; set; }
        /// <summary>
        /// Receives the text of every failure: a call refused while another operation runs, an
        /// exception thrown during validation, an error reported by the controller, or a
        /// status-wait timeout.
        /// </summary>
        public Action<string> OnError { get; set; }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="recSysID">ID of rec system - many systems could be available in one controller</param>
        public SyvaZoDataRecManager(int recSysID = 1)
        {
            _RecSysID = recSysID;

            // Each one-shot tick sends the next status query. The reply handler alone decides
            // whether to start the timer again.
            _QueryRecStat.Elapsed += (s, e) => { QueryRecStat(); };
        }

        /// <summary>
        /// Sending the recording params (trigs, vectors, duration, etc).
        /// </summary>
        /// <param name="recSetup">recording setup container</param>
        /// <param name="api">API instance</param>
        public void SendRecordingParams(RecordingSetupContainer recSetup, CommAPI api)
        {
            try
            {
                // Must run first. It rejects a concurrent operation, stores the API used by the
                // bulk send and the reply handlers, and marks the instance busy, so any later
                // throw must clear the flag through HandleError.
                if (!ValidatePreOperation(api, OnSendRecordingParams))
                    return;

                // Validate inputs
                if (recSetup == null)
                {
                    throw new Exception("Invalid input argument: recSetup is null");
                }
                // Each recorded parameter takes one vector of the controller, so more names than
                // its maximum are rejected before anything is sent.
                if (recSetup.ParamsToRecord.Count > api.IdentityContainer.MaxNumOfRecVectors)
                {
                    //-------------------------------------------------------------
                    //--------------------Limitation found-------------------------
                    //-------------------------------------------------------------
                    throw new Exception(string.Format("Invalid input argument: paramsToRecord, controller support maximum {0} parameters to record",
                                                                                                    api.IdentityContainer.MaxNumOfRecVectors));
                }
                if (recSetup.TriggersContainer == null)
                {
                    throw new Exception("Invalid input argument: triggersContainer is null");
                }
                if (recSetup.DurationSec <= 0)
                {
                    throw new Exception("Invalid input argument: duration must be positive");
                }
                if (recSetup.Gap < 0)
                {
                    throw new Exception("Invalid input argument: gap must be positive");
                }

                // The resolver is created here, after validation, because its header decides
                // whether more than one trigger is allowed.
                _Resolver = new RecParamsResolver(api, _RecSysID);
                if (!_Resolver.Header.AdvancedRecSupported &&
                    recSetup.TriggersContainer.Triggers.Count > 1)
                {
                    throw new ArgumentException("Invalid input argument: triggersContainer, controller does not support multi triggers");
                }

                // Reset so the one-by-one path starts with the first command. Only
                // RecParamsReplyReceived advances it.
                _CommandsIndex = 0;

                // Prepare the recording command list
                _RecParams = DataRecParams.ParamsToRecParamArray(recSetup.ParamsToRecord, api, _RecSysID);
                // The list order is: parameter commands, then length, then gap, then trigger
                // commands. Length and gap entries are built as "A", the resolver's command name,
                // "=" and the calculated value.
                _RecParams.Add(string.Format("A{0}={1}", _Resolver.RecLength,
                        DataRecParams.CalculateLengthValue(recSetup.Gap, recSetup.DurationSec, api)));
                _RecParams.Add(string.Format("A{0}={1}", _Resolver.RecGap,
                        DataRecParams.CalculateActualGapValue(recSetup.Gap, api)));
                _RecParams.AddRange(recSetup.TriggersContainer.GetDownloadCommands(_Resolver));

                // Sending commands to the controller - Sync or bulk

                if (api.MessagesInBulk == 1)
                {
                    // Not using bulk feature, send commands in sync 1 by 1
                    SendNextRecParams();
                }
                else
                {
                    // Using bulk feature, send all commands at once
                    string bulkTxString = _RecParams.Aggregate("", (current, recParam) => current + (recParam + ";"));
                    // Bulk path: each command gets a trailing ';' (commands X and Y become "X;Y;")
                    // and all are sent as one message, so a single reply covers all of them.
                    _API.Send(new SyvaZoMessage(RecParamsBulkReplyReceived,
                                                bulkTxString,
                                                MessageType.BulkMessage,
                                                2000));
                }
            }
            catch (Exception exp)
            {
                // Errors are raised from a thread pool task, so OnError never runs inside this
                // call.
                Task.Run(() => 
                { 
                    HandleError(exp.Message); 
                });
            }
        }

        /// <summary>
        /// Start recording - after SendRecordingParams succeeded
        /// </summary>
        /// <param name="api">API instance</param>
        public void StartRecording(CommAPI api)
        {
            // A fresh resolver per call keeps the command name matched to the connected controller
            // and rec system. StartRecording, ForceTrigger and StopRecording differ only in
            // command and callback.
            _Resolver = new RecParamsResolver(api, _RecSysID);
            SendCommand(api, "A" + _Resolver.RecStart, OnStartRecording);
        }

        public void ForceTrigger(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api, _RecSysID);
            SendCommand(api, "A" + _Resolver.RecTrigForce, OnForceTrigger);
        }

        /// <summary>
        /// Force stop recording
        /// </summary>
        /// <param name="api">API instance</param>
        public void StopRecording(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api, _RecSysID);
            SendCommand(api, "A" + _Resolver.RecStop, OnStopRecording);
        }

        /// <summary>
        /// Wait for recording to end - after StartRecording
        /// </summary>
        /// <param name="timeoutMs">Timeout in milli-seconds</param>
        /// <param name="api">API instance</param>
        public void WaitForRecToEnd(uint timeoutMs, CommAPI api)
        {
            try
            {
                if (!ValidatePreOperation(api, OnWaitForRecToEnd))
                    return;

                // _ElapsedMs counts status replies in steps of IntervalMs, not wall-clock time.
                // For example, timeoutMs 1000 makes the 20th reply report a timeout, and timeoutMs
                // 0 times out on the first reply.
                _TimeoutMs = timeoutMs;
                _ElapsedMs = 0;

                _Resolver = new RecParamsResolver(api, _RecSysID);

                // The first query goes out at once; later ones are spaced by the timer.
                QueryRecStat();

            }
            catch (Exception exp)
            {
                Task.Run(() => 
                { 
                    HandleError(exp.Message); 
                });
            }
        }

        /// <summary>
        /// Upload the recording data after WaitForRecToEnd completed successfully
        /// </summary>
        /// <param name="api">API instance</param>
        public void UploadRecData(CommAPI api)
        {
            try
            {
                // No completion action is stored, so success is signalled only through
                // OnUploadRecData.
                if (!ValidatePreOperation(api, null))
                    return;

                _Resolver = new RecParamsResolver(api, _RecSysID);

                // The whole recording comes back in one reply and is parsed in
                // RecUploadReplyReceived.
                api.Send(new SyvaZoMessage(RecUploadReplyReceived,
                                           "A" + _Resolver.RecUpload));
            }
            catch (Exception exp)
            {
                Task.Run(() => 
                { 
                    HandleError(exp.Message); 
                });
            }
        }

        /// <summary>
        /// Upload recording data in non-blocking manner (iteratively)
        /// OnUploadRecData will be acknowledged when the parsing is complete
        /// </summary>
        /// <param name="api">API instance</param>
        public void UploadRecDataNonblocking(CommAPI api)
        {
            try
            {
                if (!ValidatePreOperation(api, null))
                    return;

                _Resolver = new RecParamsResolver(api, _RecSysID);

                // The iterative path needs a RecUploadNext entry in the controller's message set.
                // Without it the call fails through HandleError, which also clears the busy flag
                // set just above.
                if (!api.MessagesContainer.Contains("RecUploadNext"))
                {
                    HandleError("RecUploadNext is not supported by the connected controller");
                    return;
                }

                // The completion lambda clears the busy flag before raising OnUploadRecData, so
                // that callback may start the next operation. The handler's errors are routed
                // through HandleError.
                _RecUploadNextHandler = new RecUploadNextHandler(api,
                                                                 _Resolver,
                                                                 rdc =>
                                                                 {
                                                                     _InProgress = false;
                                                                     OnUploadRecData?.Invoke(rdc);
                                                                 },
                                                                 OnRecUploadNextProgress,
                                                                 HandleError);
                _RecUploadNextHandler.Start();
            }
            catch (Exception exp)
            {
                Task.Run(() => 
                { 
                    HandleError(exp.Message); 
                });
            }
        }

        /// <summary>
        /// Cancel ongoing recording upload
        /// </summary>
        public void CancelUpload()
        {
            // Clears the busy flag even when no upload is running, so the next operation is
            // accepted.
            _RecUploadNextHandler?.Cancel();
            _InProgress = false;
        }

        private void SendCommand(CommAPI api, string command, Action invokeOnDone)
        {
            try
            {
                // Shared by start, force-trigger and stop. The stored action is raised when the
                // single command's reply succeeds.
                if (!ValidatePreOperation(api, invokeOnDone))
                    return;

                api.Send(new SyvaZoMessage(CommandReplyReceived,
                                           command));
            }
            catch (Exception exp)
            {
                Task.Run(() => 
                { 
                    HandleError(exp.Message); 
                });
            }
        }

        /// <summary>
        /// Send the next recording parameter
        /// </summary>
        private void SendNextRecParams()
        {
            // Sends the command at _CommandsIndex. The index advances only in the reply handler,
            // so exactly one command is outstanding at a time.
            _API.Send(new SyvaZoMessage(RecParamsReplyReceived, _RecParams[_CommandsIndex]));
        }

        /// <summary>
        /// Handle replies from setting recording parameters command
        /// If all good, send the next command
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e">Event args</param>
        private void RecParamsReplyReceived(object sender, AACommEventArgs e)
        {
            // Advanced before the error check, so after a rejection it already points past the
            // failed command.
            _CommandsIndex++;

            // In case bad params
            if (e.IsError)
            {
                // The first rejected command ends the sequence and later commands are not sent.
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
                return;
            }

            // All good, was it the last command?
            if (_CommandsIndex >= _RecParams.Count)
            {
                HandleOperationComplete();
            }
            else
            {
                // Ohh well, we need to continue...
                SendNextRecParams();
            }
        }

        /// <summary>
        /// Handle reply from setting rec params bulk command
        /// </summary>
        /// <param name="sender">Caller</param>
        /// <param name="e">Reply event args</param>
        private void RecParamsBulkReplyReceived(object sender, AACommEventArgs e)
        {
            // A reply with no "ERR" anywhere counts as success for every bulk command. Otherwise
            // the digits between "ERR" and the next '>' are the code: "...ERR21>" gives 21, and
            // text that does not parse leaves 0.
            int index = e.MsgReceived.IndexOf("ERR");
            if (index < 0)
            {
                HandleOperationComplete();
            }
            else
            {
                int indexEnd = e.MsgReceived.IndexOf('>', index);
                int.TryParse(e.MsgReceived.Substring(index + "ERR".Length, indexEnd - index - "ERR".Length), out int errorCode);

                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionByCode(errorCode));
            }
        }

        /// <summary>
        /// Handle replies of general command
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e">Event args</param>
        private void CommandReplyReceived(object sender, AACommEventArgs e)
        {
            // In case bad command
            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
            }
            
            // Operation was successful
            else
            {
                HandleOperationComplete();
            }
        }

        /// <summary>
        /// Handle replies of recording upload command
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e">Event args</param>
        private void RecUploadReplyReceived(object sender, AACommEventArgs e)
        {
            // In case bad command
            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
                return;
            }

            try
            {
                // Cleared before parsing so the callback can start another operation. A parse
                // failure is still reported through HandleError.
                _InProgress = false;

                // Uses the header chosen by the resolver built in UploadRecData; it fixes where
                // each field lies in the reply.
                RecordingDataContainer recDataContainer = new RecordingDataContainer(e.MsgReceived, _Resolver.Header, _API);

                OnUploadRecData?.Invoke(recDataContainer);
            }
            catch (Exception exp)
            {
                HandleError(exp.Message);
            }
        }

        /// <summary>
        /// Keep querying for rec status until we are done
        /// </summary>
        private void QueryRecStat()
        {
            _API.Send(new SyvaZoMessage(RecStatReplyReceived, "A" + _Resolver.RecStat));
        }

        /// <summary>
        /// Handle for replies of recstat
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e">Event args</param>
        private void RecStatReplyReceived(object sender, AACommEventArgs e)
        {
            // Stops the one-shot timer so it cannot fire while this reply is handled.
            _QueryRecStat?.Stop();

            // Perform timeout checking
            _ElapsedMs += IntervalMs;
            if (_ElapsedMs >= _TimeoutMs)
            {
                HandleError($"Timeout waiting for recording to complete ({_TimeoutMs} msec)");
                return;
            }

            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
                return;
            }

            // The reply must be a bare integer; any other text ends the wait with an error.
            if (!int.TryParse(e.MsgReceived, out int recStat))
            {
                HandleError("Failed reading RecStat, received: '" + e.MsgReceived + "'");
                return;
            }

            // Status 4 and above: recording ended
            if (recStat >= 4)
            {
                // Values of 4 or more end the wait successfully. Lower values restart the timer,
                // so the next query goes out IntervalMs after this reply.
                HandleOperationComplete();
            }
            else
            {
                // If still recording or waiting for trigger, keep querying
                _QueryRecStat.Start();
            }
        }

        /// <summary>
        /// Validate the common inputs and settings to all recording operation
        /// </summary>
        /// <param name="api">API instance</param>
        /// <param name="invokeOnDone">Action to invoke on complete</param>
        private bool ValidatePreOperation(CommAPI api, Action invokeOnDone)
        {
            // Checked before anything is stored, so a rejected call leaves the running operation's
            // API and callback in place. It reports through OnError alone, from a thread pool task:
            // HandleError would clear the running operation's busy flag.
            if (_InProgress)
            {
                Task.Run(() => OnError?.Invoke("Async operation in progress!"));
                return false;
            }

            RecParamsResolver.ValidateAPI(api);

            // Every reply handler reads these three fields, so they must be set before an
            // operation's first send.
            _API = api;
            _InProgress = true;
            _InvokeOnDone = invokeOnDone;
            return true;
        }

        /// <summary>
        /// Handle errors from the different operations
        /// </summary>
        /// <param name="err">Error message</param>
        private void HandleError(string err)
        {
            // The flag is cleared before invoking so the error callback may start a new operation.
            _InProgress = false;
            OnError?.Invoke(err);
        }

        /// <summary>
        /// Handle a successful operation
        /// </summary>
        private void HandleOperationComplete()
        {
            // Same order as HandleError: the done callback sees the instance idle. An upload has
            // no stored action, so nothing is invoked for it here.
            _InProgress = false;
            _InvokeOnDone?.Invoke();
        }
    }
}
