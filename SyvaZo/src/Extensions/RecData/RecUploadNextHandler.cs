/*
 * Runs a sequential recording upload as a chain of asynchronous replies. Start sends step 1, and
 * its reply handler resets the counters and sends step 2. N2Received then keeps sending step 2
 * until a packet marks completion. Each reply's header integer holds a packet counter, a
 * continue/complete byte and a recording counter, which are checked before the values are
 * appended. Progress, the finished RecordingDataContainer and any error go to the callbacks given
 * at construction.
 */
using System;
using System.Text;
using SyvaZo.Services;

namespace SyvaZo.Extensions.RecData
{
    internal class RecUploadNextHandler
    {
        private readonly CommAPI _API;
        private readonly RecParamsResolver _Resolver;
        private readonly Action<RecordingDataContainer> _OnComplete;
        private readonly Action<int> _OnProgress;
        private readonly Action<string> _OnError;
        
        /// <summary>
        /// -1 means no packet yet; the first packet's recording counter is stored, and every later
        /// packet must carry the same one.
        /// </summary>
        private int _RecordingCounter;
        /// <summary>
        /// The expected number of the next packet; as a ushort it wraps from 65535 to 0, matching
        /// the 16-bit field it is compared with.
        /// </summary>
        private ushort _PacketCounter;
        private int _RecPointsCounter;
        /// <summary>
        /// Values are kept as comma-terminated text, e.g. values 5 and 7 give "5,7,".
        /// </summary>
        private readonly StringBuilder _Data = new StringBuilder();
        private bool _Cancelled;
        private const char Comma = ',';
        private static readonly char[] _CommaSplitter = { Comma };

        internal RecUploadNextHandler(CommAPI api, RecParamsResolver resolver,
                                      Action<RecordingDataContainer> onComplete,
                                      Action<int> onProgress, Action<string> onError)
        {
            _API = api;
            _Resolver = resolver;
            _OnComplete = onComplete;
            _OnProgress = onProgress;
            _OnError = onError;
        }

        internal void Start()
        {
            // Clears an earlier cancel so the same handler can run again; the counters are reset
            // later, once step 1 succeeds.
            _Cancelled = false;
            _API.Send(new SyvaZoMessage(N1Received, $"A{_Resolver.GetRecUploadNext(1)}"));
        }

        internal void Cancel()
        {
            // The request already in flight is not stopped; the next reply handler sees the flag
            // and returns without sending or calling back.
            _Cancelled = true;
        }

        private void N1Received(object sender, AACommEventArgs e)
        {
            if (_Cancelled) return;
            if (e.IsError)
            {
                _OnError?.Invoke(
                    $"Failed initiating sequential upload: {ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e)}");
                return;
            }

            _RecordingCounter = -1;
            _PacketCounter = 0;
            _RecPointsCounter = 0;
            _Data.Clear();
            _API.Send(new SyvaZoMessage(N2Received, $"A{_Resolver.GetRecUploadNext(2)}"));
        }

        private void N2Received(object sender, AACommEventArgs e)
        {
            if (_Cancelled) return;

            try
            {
                // Controller errors are thrown as FormatException so that the single catch below
                // reports every failure through _OnError.
                if (e.IsError)
                    throw new FormatException(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(e));

                var parts = e.MsgReceived.Split(_CommaSplitter, StringSplitOptions.RemoveEmptyEntries);
                // The first field is the header. BitConverter uses machine byte order,
                // little-endian on common platforms. For example, 16842755 (0x01010003) gives
                // bytes 03 00 01 01: packet 3, identifier 1, recording counter 1.
                var headerBytes = BitConverter.GetBytes(int.Parse(parts[0]));

                byte recordingCounter = headerBytes[3];
                if (_RecordingCounter == -1)
                {
                    _RecordingCounter = recordingCounter;
                }
                else if (recordingCounter != _RecordingCounter)
                {
                    throw new FormatException("Recording counter changed during sequential upload");
                }

                // The low two bytes form the packet number; a skipped or repeated packet fails the
                // upload.
                var packetCounter = (ushort)((headerBytes[1] << 8) | headerBytes[0]);
                if (packetCounter != _PacketCounter)
                {
                    throw new FormatException("Inconsistent packet counter during sequential upload");
                }

                _PacketCounter++;
                // Empty entries were dropped by the split, so parts.Length - 1 counts only values.
                for (int i = 1; i < parts.Length; i++)
                {
                    _Data.Append(parts[i]).Append(Comma);
                }

                var identifier = headerBytes[2];
                // Progress is the running total of values received, not a packet count or a
                // percentage.
                _RecPointsCounter += (parts.Length - 1);
                _OnProgress?.Invoke(_RecPointsCounter);

                // 0 requests another packet and 1 builds the result from all collected text; any
                // other byte is an error.
                switch (identifier)
                {
                    case 0: // continue
                        _API.Send(new SyvaZoMessage(N2Received, $"A{_Resolver.GetRecUploadNext(2)}"));
                        break;

                    case 1: // complete
                        {
                            var result = new RecordingDataContainer(_Data.ToString(), _Resolver.Header, _API);
                            _OnComplete?.Invoke(result);
                            break;
                        }

                    default:
                        throw new FormatException($"Invalid state in RecUploadNext packet: {identifier}");
                }
            }
            catch (Exception ex)
            {
                // No further request is sent after an error, so the chain ends here.
                _OnError?.Invoke($"Sequential recording data error: {ex.Message}");
            }
        }
    }
}
