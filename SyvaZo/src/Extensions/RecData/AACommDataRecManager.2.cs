/*
 * Drives a controller's data recorder through asynchronous request/reply exchanges over a CommAPI.
 * It covers downloading recording parameters, starting, force-triggering and stopping, polling the
 * recorder status until it reports completion, and uploading the recorded data. Each public call
 * first passes ValidatePreOperation, which stores the api, the completion callback and an
 * in-progress flag shared by all operations, so one operation must finish before another starts.
 * Replies arrive in the private handlers. Each handler either sends the next command or restarts
 * the status poll, or it ends the operation through HandleError or HandleOperationComplete; both
 * clear the flag and raise OnError or the stored callback.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace SyvaZo.Extensions.RecData
{
    public class AACommDataRecManager
    {
        /// <summary>
        /// Set by ValidatePreOperation and used by the reply handlers to send follow-up commands,
        /// so it must be assigned before any reply arrives.
        /// </summary>
        private CommAPI _API;
        /// <summary>
        /// Raised by HandleOperationComplete; it is null for uploads, which report through
        /// OnUploadRecData instead.
        /// </summary>
        private Action _InvokeOnDone;
        private bool _InProgress;
        /// <summary>
        /// Position in _RecParams of the command whose reply is awaited.
        /// </summary>
        private int _CommandsIndex;
        private RecParamsResolver _Resolver;
        /// <summary>
        /// Timeout and accumulated wait for WaitForRecToEnd; _ElapsedMs grows by IntervalMs per
        /// status reply, not by measured time.
        /// </summary>
        private uint _TimeoutMs;
        private uint _ElapsedMs;

        private const int IntervalMs = 50;

        private readonly CanDescriptionBuilder _CDB = new CanDescriptionBuilder();
        private readonly List<string> _RecParams = new List<string>();
        /// <summary>
        /// AutoReset is false, so each status reply showing the recording still running restarts it
        /// once, giving one RecStat query per interval.
        /// </summary>
        private readonly Timer _QueryRecStat = new Timer() { Interval = IntervalMs, AutoReset = false };

        public Action OnSendRecordingParams { get; set; }
        public Action OnStartRecording { get; set; }
        public Action OnForceTrigger { get; set; }
        public Action OnStopRecording { get; set; }
        public Action OnWaitForRecToEnd { get; set; }
        public Action<RecordingDataContainer> OnUploadRecData { get; set; }
        public Action<string> OnError { get; set; }

        public AACommDataRecManager()
        {
            _QueryRecStat.Elapsed += (s, e) => QueryRecStat();
        }

        public void SendRecordingParams(RecordingSetupContainer recSetup, CommAPI api)
        {
            try
            {
                ValidatePreOperation(api, OnSendRecordingParams);

                if (recSetup is null)
                {
                    throw new Exception("Invalid input argument: recSetup is null");
                }

                if (recSetup.ParamsToRecord.Count > api.IdentityContainer.MaxNumOfRecVectors)
                {
                    throw new Exception($"Invalid input argument: paramsToRecord, controller support maximum {api.IdentityContainer.MaxNumOfRecVectors} parameters to record");
                }

                if (recSetup.TriggersContainer is null)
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

                _Resolver = new RecParamsResolver(api);

                if (!_Resolver.Header.AdvancedRecSupported && recSetup.TriggersContainer.Triggers.Count > 1)
                {
                    throw new ArgumentException("Invalid input argument: triggersContainer, controller does not support multi triggers");
                }

                _CommandsIndex = 0;
                _RecParams.Clear();

                for (var i = 0; i < api.IdentityContainer.MaxNumOfRecVectors; i++)
                {
                    // Every one of the MaxNumOfRecVectors slots gets a command, and slots past the
                    // requested parameters get 0. With 8 slots and 2 parameters that is 8
                    // commands, with slots 3 to 8 set to 0.
                    var vectorCDC = i >= recSetup.ParamsToRecord.Count ? 0 : _CDB.GetCanDescriptionFromParameter(recSetup.ParamsToRecord[i], api.IdentityContainer.NumberOfAxes, api.MessagesContainer);
                    _RecParams.Add($"A{_Resolver.RecParam}[{i + 1}]={vectorCDC}");
                }

                // Length and gap are converted to controller values by DataRecParams from the
                // setup's gap and duration. The trigger commands follow, in the order
                // TriggersDataContainer produces them.
                _RecParams.Add($"A{_Resolver.RecLength}={DataRecParams.CalculateLengthValue(recSetup.Gap, recSetup.DurationSec, api)}");
                _RecParams.Add($"A{_Resolver.RecGap}={DataRecParams.CalculateActualGapValue(recSetup.Gap, api)}");
                _RecParams.AddRange(recSetup.TriggersContainer.GetDownloadCommands(_Resolver));

                // Only the first command goes out here; RecParamsReplyReceived sends each
                // following one after the previous reply, so commands reach the controller one at
                // a time.
                api.Send(new AACommMessage(RecParamsReplyReceived, _RecParams[_CommandsIndex]));
            }
            catch (Exception exp)
            {
                // Failures here, including a rejected precondition, are reported from a newly
                // started task instead of directly inside this call.
                new Task(() => HandleError(exp.Message)).Start();
            }
        }

        public void StartRecording(CommAPI api)
        {
            // The resolver is rebuilt per call so command names match the layout of the api passed
            // now; these single-command operations share SendCommand and CommandReplyReceived.
            _Resolver = new RecParamsResolver(api);
            SendCommand(api, "A" + _Resolver.RecStart, OnStartRecording);
        }

        public void ForceTrigger(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api);
            SendCommand(api, "A" + _Resolver.RecTrigForce, OnForceTrigger);
        }

        public void StopRecording(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api);
            SendCommand(api, "A" + _Resolver.RecStop, OnStopRecording);
        }

        public void WaitForRecToEnd(uint timeoutMs, CommAPI api)
        {
            try
            {
                ValidatePreOperation(api, OnWaitForRecToEnd);

                // Starts the poll loop at zero elapsed time; the first RecStat query goes out at
                // once, and later ones are paced by _QueryRecStat.
                _TimeoutMs = timeoutMs;
                _ElapsedMs = 0;
                _Resolver = new RecParamsResolver(api);

                QueryRecStat();
            }
            catch (Exception exp)
            {
                new Task(() => HandleError(exp.Message)).Start();
            }
        }

        public void UploadRecData(CommAPI api)
        {
            try
            {
                // No completion callback is stored; RecUploadReplyReceived raises OnUploadRecData
                // with the parsed data instead.
                ValidatePreOperation(api, null);
                _Resolver = new RecParamsResolver(api);

                api.Send(new AACommMessage(RecUploadReplyReceived, "A" + _Resolver.RecUpload));
            }
            catch (Exception exp)
            {
                new Task(() => HandleError(exp.Message)).Start();
            }
        }

        private void SendCommand(CommAPI api, string command, Action invokeOnDone)
        {
            try
            {
                ValidatePreOperation(api, invokeOnDone);
                api.Send(new AACommMessage(CommandReplyReceived, command));
            }
            catch (Exception exp)
            {
                new Task(() => HandleError(exp.Message)).Start();
            }
        }

        private void RecParamsReplyReceived(object sender, AACommEventArgs e)
        {
            // After the last command's reply the index equals _RecParams.Count, which the check
            // below turns into completion.
            _CommandsIndex++;

            // A rejected command ends the sequence, and the remaining commands are not sent.
            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(e));
                return;
            }

            if (_CommandsIndex >= _RecParams.Count)
            {
                HandleOperationComplete();
                return;
            }

            _API.Send(new AACommMessage(RecParamsReplyReceived, _RecParams[_CommandsIndex]));
        }

        private void CommandReplyReceived(object sender, AACommEventArgs e)
        {
            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(e));
                return;
            }

            HandleOperationComplete();
        }

        private void RecUploadReplyReceived(object sender, AACommEventArgs e)
        {
            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(e));
                return;
            }

            try
            {
                _InProgress = false;
                // _InProgress is cleared before parsing, so a parse failure goes through
                // HandleError with the flag already off; parsing uses the header chosen when
                // UploadRecData built the resolver.
                var recData = new RecordingDataContainer(e.MsgReceived, _Resolver.Header, _API);
                OnUploadRecData?.Invoke(recData);
            }
            catch (Exception exp)
            {
                HandleError(exp.Message);
            }
        }

        private void QueryRecStat()
        {
            _API.Send(new AACommMessage(RecStatReplyReceived, "A" + _Resolver.RecStat));
        }

        private void RecStatReplyReceived(object sender, AACommEventArgs e)
        {
            _QueryRecStat?.Stop();
            // Time is counted per reply. With timeoutMs 1000, the 20th reply reaches 1000 and
            // fails even if it reports completion, and a timeout of 0 fails on the first reply.
            _ElapsedMs += IntervalMs;

            if (_ElapsedMs >= _TimeoutMs)
            {
                HandleError($"Timeout waiting for recording to complete, timeout: {_TimeoutMs} ms");
                return;
            }

            if (e.IsError)
            {
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(e));
                return;
            }

            // A reply that is not an integer ends the wait with an error.
            if (!int.TryParse(e.MsgReceived, out var res))
            {
                HandleError("Failed reading RecStat, received: " + e.MsgReceived);
                return;
            }

            // Statuses below 4 restart the one-shot timer for another query, and 4 or higher
            // completes the wait.
            if (res < 4)
            {
                _QueryRecStat.Start();
                return;
            }

            HandleOperationComplete();
        }

        /// <summary>
        /// Throws if another operation is running or if the api is null or disconnected. Otherwise
        /// it claims the manager by storing the api and callback and setting _InProgress.
        /// </summary>
        private void ValidatePreOperation(CommAPI api, Action invokeOnDone)
        {
            if (_InProgress)
            {
                throw new Exception("Async operation in progress!");
            }

            RecParamsResolver.ValidateAPI(api);

            _API = api;
            _InProgress = true;
            _InvokeOnDone = invokeOnDone;
        }

        private void HandleError(string err)
        {
            _InProgress = false;
            OnError?.Invoke(err);
        }

        private void HandleOperationComplete()
        {
            _InProgress = false;
            _InvokeOnDone?.Invoke();
        }
    }
}
