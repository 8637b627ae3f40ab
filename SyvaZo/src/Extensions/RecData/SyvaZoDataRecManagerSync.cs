/*
 * Wraps the asynchronous manager in blocking calls. Each method clears the previous result, starts
 * the matching asynchronous operation, and blocks on a ManualResetEvent until its completion
 * callback or OnError sets it. The methods return the error text, empty on success; the upload
 * also returns its data, which stays null when an error occurred. The waits have no timeout of
 * their own; WaitForRecToEnd finishes through the manager's reply-count timeout.
 */
using System.Threading;

namespace SyvaZo.Extensions.RecData
{
    public class SyvaZoDataRecManagerSync
    {
        // Inner Async version
        private readonly SyvaZoDataRecManager _Manager = new SyvaZoDataRecManager();

        // Resulting error
        private string _Error;

        // Upload data
        private RecordingDataContainer _RecUpload;

        // Sync handle
        private readonly ManualResetEvent _MRE = new ManualResetEvent(false);

        public SyvaZoDataRecManagerSync()
        {
            // Every completion and the error callback set the same event, so whichever fires first
            // releases the waiting call.
            _Manager.OnSendRecordingParams += SetMRE;
            _Manager.OnStartRecording += SetMRE;
            _Manager.OnForceTrigger += SetMRE;
            _Manager.OnStopRecording += SetMRE;
            _Manager.OnWaitForRecToEnd += SetMRE;
            _Manager.OnUploadRecData += recData =>
            {
                _RecUpload = recData;
                SetMRE();
            };
            _Manager.OnError += err =>
            {
                _Error = err;
                SetMRE();
            };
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
            // Must run before each start. Otherwise an event left set by the previous call would
            // release at once with stale results.
            _Error = "";
            _RecUpload = null;
            _MRE.Reset();
        }

        private void SetMRE() { _MRE.Set(); }
    }
}
