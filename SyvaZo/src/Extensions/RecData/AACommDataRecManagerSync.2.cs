/*
 * Wraps AACommDataRecManager in blocking calls. Each method resets the shared state, starts the
 * matching asynchronous operation and waits on a ManualResetEvent until the manager raises a
 * completion, upload or error callback. The methods return the error text, which is empty on
 * success. The upload also hands back the parsed data, which stays null when it fails.
 */
using System.Threading;

namespace SyvaZo.Extensions.RecData
{
    public class AACommDataRecManagerSync
    {
        private string _Error;
        private RecordingDataContainer _RecUpload;
        /// <summary>
        /// Set by every manager callback; WaitOne has no timeout, so a call blocks until one of
        /// them fires.
        /// </summary>
        private readonly ManualResetEvent _MRE = new ManualResetEvent(false);
        private readonly AACommDataRecManager _Manager = new AACommDataRecManager();

        public AACommDataRecManagerSync()
        {
            _Manager.OnSendRecordingParams += SetMRE;
            _Manager.OnStartRecording += SetMRE;
            _Manager.OnForceTrigger += SetMRE;
            _Manager.OnStopRecording += SetMRE;
            _Manager.OnWaitForRecToEnd += SetMRE;
            // The data is stored before the event is set, so the waiting call finds it when it
            // wakes.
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

        private void Init()
        {
            // Clears the previous call's result and event; without Reset, the next WaitOne would
            // return at once.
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
