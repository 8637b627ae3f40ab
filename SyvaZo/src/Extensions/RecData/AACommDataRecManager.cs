/*
 * Runs each recording step as an asynchronous exchange with the controller, one step at a time: a
 * public method checks its input and sends a command, a private reply handler checks the answer,
 * and the step ends in either the done callback it was given or OnError. Validation stores the
 * CommAPI, marks the manager busy and remembers the done callback, so a second call before the
 * first finishes fails. Parameters go out one message per reply or as a single bulk string.
 * Waiting for the end polls RecStat every 50 ms through a one-shot timer, and the upload step
 * builds a RecordingDataContainer from the reply.
 */
using SyvaZo.Shared;
using SyvaZo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace SyvaZo.Extensions.RecData
{
    public class AACommDataRecManager
    {
        /// <summary>
        /// Connection captured by ValidatePreOperation; every reply handler and the polling timer
        /// send through it.
        /// </summary>
        private CommAPI _API;
        /// <summary>
        /// Callback for the step in progress; HandleOperationComplete invokes it once that step
        /// succeeds.
        /// </summary>
        private Action _InvokeOnDone;

        /// <summary>
        /// Set while a step awaits its reply; both the success and error paths clear it, and every
        /// new step checks it first.
        /// </summary>
        private bool _InProgress;
        /// <summary>
        /// Position in _RecParams of the next message when commands are sent one by one.
        /// </summary>
        private int _CommandsIndex;
        private RecParamsResolver _Resolver;
        private uint _TimeoutMs;
        /// <summary>
        /// Grows by 50 ms per RecStat reply rather than by measured time, so the timeout is
        /// effectively a count of replies times IntervalMs.
        /// </summary>
        private uint _ElapsedMs;

        private List<string> _RecParams;
        /// <summary>
        /// AutoReset is off, so each Start yields a single Elapsed, and the next poll is sent only
        /// after the previous reply has been handled.
        /// </summary>
        private readonly System.Timers.Timer _QueryRecStat = new() { Interval = IntervalMs, AutoReset = false };
        private const int IntervalMs = 50;

        public Action OnSendRecordingParams { get; set; }
        public Action OnStartRecording { get; set; }
        public Action OnForceTrigger { get; set; }
        public Action OnStopRecording { get; set; }
        public Action OnWaitForRecToEnd { get; set; }
        public Action<RecordingDataContainer> OnUploadRecData { get; set; }

        public Action<string> OnError { get; set; }


        /// <summary>
        /// Each timer tick sends one RecStat query; only RecStatReplyReceived starts the timer
        /// again.
        /// </summary>
        public AACommDataRecManager() => _QueryRecStat.Elapsed += (_, _) => QueryRecStat();

        public void SendRecordingParams(RecordingSetupContainer recSetup, CommAPI api)
        {
            try
            {
                // Validation sets _InProgress first, so any later throw inside this try reaches
                // HandleError, which clears it again.
                if (!ValidatePreOperation(api, OnSendRecordingParams))
                    return;

                if (recSetup == null)
                    throw new Exception("Invalid input argument: recSetup is null");

                if (recSetup.ParamsToRecord.Count > api.IdentityContainer.MaxNumOfRecVectors)
                    throw new Exception($"Invalid input argument: paramsToRecord, controller support maximum {api.IdentityContainer.MaxNumOfRecVectors} parameters to record");

                if (recSetup.TriggersContainer == null)
                    throw new Exception("Invalid input argument: triggersContainer is null");

                if (recSetup.DurationSec <= 0)
                    throw new Exception("Invalid input argument: duration must be positive");

                if (recSetup.Gap < 0)
                    throw new Exception("Invalid input argument: gap must be positive");

                // The header chosen for this controller decides whether more than one trigger is
                // allowed and how the command names are formed.
                _Resolver = new RecParamsResolver(api);
                if (!_Resolver.Header.AdvancedRecSupported && recSetup.TriggersContainer.Triggers.Count > 1)
                    throw new ArgumentException("Invalid input argument: triggersContainer, controller does not support multi triggers");
                _CommandsIndex = 0;

                // Commands are ordered as the recorded signals, then length, then gap, then the
                // trigger commands from TriggersDataContainer.
                _RecParams = DataRecParams.ParamsToRecParamArray(recSetup.ParamsToRecord, api);
                _RecParams.Add($"A{_Resolver.RecLength}={DataRecParams.CalculateLengthValue(recSetup.Gap, recSetup.DurationSec, api)}");
                _RecParams.Add($"A{_Resolver.RecGap}={DataRecParams.CalculateActualGapValue(recSetup.Gap, api)}");
                _RecParams.AddRange(recSetup.TriggersContainer.GetDownloadCommands(_Resolver));

                // With MessagesInBulk equal to 1, each command waits for the reply to the previous
                // one; otherwise all commands go out in one message.
                if (api.MessagesInBulk == 1)
                    SendNextRecParams();
                else
                {
                    // Example: commands "a=1" and "b=2" become "a=1;b=2;", with a separator after
                    // the last one as well.
                    var bulk = _RecParams.Aggregate("", (current, recParam) => current + recParam + ";");
                    _API.Send(new SyvaZoMessage(RecParamsBulkReplyReceived, bulk, MessageType.BulkMessage, 2000));
                }
            }
            catch (Exception exp)
            {
                // Errors are reported from a separate task, so OnError does not run inside the
                // caller's own call.
                new Task(() => HandleError(exp.Message)).Start();
            }
        }

        /// <summary>
        /// Start, force and stop differ only in the command sent; each builds a fresh resolver, so
        /// on controllers with advanced recording the name carries the "[1]" index.
        /// </summary>
        public void StartRecording(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api);
            SendCommand(api, $"A{_Resolver.RecStart}", OnStartRecording);
        }

        public void ForceTrigger(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api);
            SendCommand(api, $"A{_Resolver.RecTrigForce}", OnForceTrigger);
        }


        public void StopRecording(CommAPI api)
        {
            _Resolver = new RecParamsResolver(api);
            SendCommand(api, $"A{_Resolver.RecStop}", OnStopRecording);
        }


        /// <summary>
        /// Polling begins at once with a first RecStat query, and the elapsed count restarts from
        /// zero on every call.
        /// </summary>
        public void WaitForRecToEnd(uint timeoutMs, CommAPI api)
        {
            try
            {
                if (!ValidatePreOperation(api, OnWaitForRecToEnd))
                    return;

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

        /// <summary>
        /// No done callback is stored; success reaches the caller only through OnUploadRecData with
        /// the parsed data.
        /// </summary>
        public void UploadRecData(CommAPI api)
        {
            try
            {
                if (!ValidatePreOperation(api, null))
                    return;
                _Resolver = new RecParamsResolver(api);
                api.Send(new SyvaZoMessage(RecUploadReplyReceived, $"A{_Resolver.RecUpload}"));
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
                if (!ValidatePreOperation(api, invokeOnDone))
                    return;
                api.Send(new SyvaZoMessage(CommandReplyReceived, command));
            }
            catch (Exception exp)
            {
                new Task(() => HandleError(exp.Message)).Start();
            }

        }

        private void SendNextRecParams()
        {
            _API.Send(new SyvaZoMessage(RecParamsReplyReceived, _RecParams[_CommandsIndex]));
        }

        /// <summary>
        /// The index advances before the error check, and the first error ends the chain, so
        /// commands after the failing one are never sent.
        /// </summary>
        private void RecParamsReplyReceived(object sender, AACommEventArgs e)
        {
            _CommandsIndex++;
            if (e.IsError)
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
            else if (_CommandsIndex >= _RecParams.Count)
                HandleOperationComplete();
            else
                SendNextRecParams();
        }

        private void RecParamsBulkReplyReceived(object sender, AACommEventArgs e)
        {
            // The reply is searched for the first "ERR"; the text between it and the next '>' is
            // parsed as the error code, e.g. "...ERR12>..." gives 12, and a failed parse leaves
            // the code at 0 before it is looked up.
            var errIndex = e.MsgReceived.IndexOf("ERR");
            if (errIndex < 0)
                HandleOperationComplete();
            else
            {
                string ESymbol = "ERR";
                var endEIndex = e.MsgReceived.IndexOf('>', errIndex);
                _ = int.TryParse(e.MsgReceived.Substring(errIndex + ESymbol.Length, endEIndex - errIndex - ESymbol.Length), out int errorCode);
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionByCode(errorCode));
            }
        }

        private void CommandReplyReceived(object sender, AACommEventArgs e)
        {
            if (e.IsError)
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
            else
                HandleOperationComplete();
        }

        private void RecUploadReplyReceived(object sender, AACommEventArgs e)
        {
            if (e.IsError)
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
            else
            {
                try
                {
                    // The busy flag is cleared before parsing, so a parse failure is still
                    // reported through HandleError with the manager free.
                    _InProgress = false;
                    var recData = new RecordingDataContainer(e.MsgReceived, _Resolver.Header, _API);
                    OnUploadRecData?.Invoke(recData);
                }
                catch (Exception exp)
                {
                    HandleError(exp.Message);
                }
            }
        }

        private void QueryRecStat()
        {
            _API.Send(new SyvaZoMessage(RecStatReplyReceived, $"A{_Resolver.RecStat}"));
        }

        /// <summary>
        /// A status below 4 starts the timer for another query 50 ms later, 4 or more completes the
        /// wait, and a non-numeric reply ends in an error.
        /// </summary>
        private void RecStatReplyReceived(object sender, AACommEventArgs e)
        {
            _QueryRecStat?.Stop();
            // The timeout test comes before the error and status checks, so with timeoutMs 1000,
            // replies 1 to 19 are handled normally and the 20th ends in the timeout error, while a
            // timeoutMs of 50 or less fails on the first reply.
            _ElapsedMs += IntervalMs;
            if (_ElapsedMs >= _TimeoutMs)
                HandleError($"Timeout waiting for recording to complete ({_TimeoutMs} msec)");
            else if (e.IsError)
                HandleError(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));
            else if (!int.TryParse(e.MsgReceived, out int stat))
                HandleError($"Failed reading RecStat, received: '{e.MsgReceived}'");
            else if (stat < 4)
                _QueryRecStat.Start();
            else
                HandleOperationComplete();
        }

        /// <summary>
        /// Only one step may run at a time; a rejected call returns false before _API and
        /// _InvokeOnDone are replaced, so the running step keeps its own connection and callback.
        /// It reports through OnError alone, since HandleError would clear the running step's flag.
        /// </summary>
        private bool ValidatePreOperation(CommAPI api, Action invokeOnDone)
        {
            if (_InProgress)
            {
                new Task(() => OnError?.Invoke("Async operation in progress!")).Start();
                return false;
            }

            RecParamsResolver.ValidateAPI(api);

            _API = api;
            _InProgress = true;
            _InvokeOnDone = invokeOnDone;
            return true;
        }

        /// <summary>
        /// Both end paths clear the busy flag before calling back, so a callback may start the next
        /// step right away.
        /// </summary>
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
