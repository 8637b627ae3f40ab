/*
 * Wraps AACommDataRecManager in blocking calls: each method clears the last result, starts the
 * matching asynchronous step and waits on a ManualResetEvent that every done or error callback
 * sets. It returns the error text, left empty when the step succeeded, and the upload also returns
 * the parsed data.
 */
using System.Threading;

namespace SyvaZo.Extensions.RecData
{
    public class AACommDataRecManagerSync
    {
        private string _Error;
        private RecordingDataContainer _RecUpload;
        /// <summary>
        /// Starts unset; Init resets it before every call, and WaitOne has no timeout, so a call
        /// returns only after some callback fires.
        /// </summary>
        private readonly ManualResetEvent _MRE = new(false);

        private readonly SyvaZoDataRecManager _Manager = new();

        public AACommDataRecManagerSync()
        {
            _Manager.OnSendRecordingParams += SetMRE;
            _Manager.OnStartRecording += SetMRE;
            _Manager.OnForceTrigger += SetMRE;
            _Manager.OnStopRecording += SetMRE;
            _Manager.OnWaitForRecToEnd += SetMRE;
            // Upload success arrives only through OnUploadRecData, so the data is stored before
            // the event is released.
            _Manager.OnUploadRecData += (recData) => { _RecUpload = recData; SetMRE(); };
            _Manager.OnError += (err) => { _Error = err; SetMRE(); };
        }

        public string SendRecordingParams(RecordingSetupContainer recSetup, CommAPI api)
        {
            Init();
            _Manager.SendRecordingParams(recSetup, api);
            _MRE.WaitOne();
            return _Error;
        }

        public string StartRecording(CommAPI api)
        {
            Init();
            _Manager.StartRecording(api);
            _MRE.WaitOne();
            return _Error;
        }

        public string ForceTrigger(CommAPI api)
        {
            Init();
            _Manager.ForceTrigger(api);
            _MRE.WaitOne();
            return _Error;
        }

        public string StopRecording(CommAPI api)
        {
            Init();
            _Manager.StopRecording(api);
            _MRE.WaitOne();
            return _Error;
        }

        public string WaitForRecToEnd(uint timeoutMs, CommAPI api)
        {
            Init();
            _Manager.WaitForRecToEnd(timeoutMs, api);
            _MRE.WaitOne();
            return _Error;
        }

        public RecordingDataContainer UploadRecData(CommAPI api, out string error)
        {
            Init();
            _Manager.UploadRecData(api);
            _MRE.WaitOne();
            error = _Error;
            return _RecUpload;
        }

        /// <summary>
        /// Must run before the step starts, so a result or error left from an earlier call cannot
        /// be returned by this one.
        /// </summary>
        private void Init()
        {
            _Error = "";
            _RecUpload = null;
            _MRE.Reset();
        }

        private void SetMRE()
        {
            _MRE.Set();
        }
    }
}
