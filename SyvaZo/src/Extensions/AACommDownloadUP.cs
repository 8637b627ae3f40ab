/*
 * Downloads a compiled user program while the link is held exclusively. DownloadUserProgram checks
 * its inputs and asks AACommExclusiveCommsManager for exclusive use. Its callback,
 * OnStartedExclusiveComms, waits for the send queue to empty, then RunDownloadTask reads the file
 * as text lines or as 8-character binary chunks and sends each one. EndProcess always releases
 * exclusive use and reports the result, where an empty message means success.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyvaZo.Extensions
{
    /// <summary>
    /// Provides a mean to download user program (xml file), and to monitor progress and end process.
    /// </summary>
    public class AACommDownloadUP
    {
        /// <summary>
        /// Binary files whose header version is lower than 1.0.0 are rejected.
        /// </summary>
        private readonly Version _MinFileVersion = new Version(1, 0, 0);

        private CommAPI _API;
        private readonly AACommExclusiveCommsManager _ExComms = new AACommExclusiveCommsManager();

        private string _FilePath;
        private bool _InProcess;

        public Action<int> OnProgress { get; set; }
        public Action<string> OnProcessEnded { get; set; }


        public void DownloadUserProgram(CommAPI api, string filePath)
        {
            try
            {
                if (_InProcess)
                    throw new Exception("Download is already in process!");
                if (api == null || !api.IsConnected)
                    throw new Exception("API not connected");
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    throw new Exception("Invalid user program file");

                _API = api;
                _FilePath = filePath;
                _InProcess = true;
                // The download continues in OnStartedExclusiveComms; a non-empty state passed to
                // it means exclusive use failed.
                _ExComms.Start(_API, OnStartedExclusiveComms);
            }
            catch(Exception ex)
            {
                // Errors are reported on a pool thread; exclusive use is not started yet, and a
                // download already in process goes on.
                Task.Run(() => OnProcessEnded?.Invoke(ex.Message));
            }
        }


        private void OnStartedExclusiveComms(string state)
        {
            try
            {
                if (!string.IsNullOrEmpty(state))
                    throw new Exception(state);

                // Polls every 100 ms for up to 5000 ms. If the queue empties after 1.2 s, timeout
                // is 3800 and the download goes on; only a queue that never empties leaves it at
                // exactly 0.
                int timeout = 5000;
                while (timeout > 0)
                {
                    if (_API.IsQueueEmpty)
                        break;
                    Thread.Sleep(100);
                    timeout -= 100;
                }

                if (timeout == 0)
                    throw new Exception("Timeout while waiting for AAComm queue to clear. Make sure no other communication is running");

                RunDownloadTask();
            }
            catch (Exception ex)
            {
                EndProcess(ex.Message);
            }
        }


        private void RunDownloadTask()
        {
            // Binary mode is chosen when the controller's message set has DownloadUPBin.
            bool isBinaryDownload = _API.MessagesContainer.Contains("DownloadUPBin");
            List<string> fileLines;

            try
            {
                fileLines = ReadFileData(isBinaryDownload);
            }
            catch (FormatException ex)
            {
                EndProcess(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                EndProcess("Error reading user program file: " + ex.Message);
                return;
            }

            _API.UserProgAdapter.Clear();

            AACommEventArgs e = _API.SendReceive(new SyvaZoMessage(isBinaryDownload ? "ADownloadUPBin" : "ADownloadUProg"));
            if (e.IsError)
            {
                EndProcess("Failed downloading:\nSent: " + e.MsgSent + ", Received: " + e.MsgReceived);
                return;
            }

            MessageType msgType = isBinaryDownload ? MessageType.UserProgramBin : MessageType.UserProgram;
            int timeout = isBinaryDownload ? 10000 : 2000;

            for (int i = 0; i < fileLines.Count; i++)
            {
                e = _API.SendReceive(new SyvaZoMessage(fileLines[i], msgType, timeout));
                if (e.IsError)
                {
                    EndProcess("Failed downloading:\nSent: " + e.MsgSent + ", Received: " + e.MsgReceived);
                    return;
                }

                // Computed before i is counted as sent and reported on every tenth line: with 50
                // lines, i = 40 reports 80.
                int progress = (int)(100.0 / fileLines.Count * i);
                if (i % 10 == 0)
                    OnProgress?.Invoke(progress);
            }
            _API.UserProgAdapter.Refresh(_API);
            EndProcess(string.Empty);
        }

        
        private List<string> ReadFileData(bool isBinaryDownload)
        {
            // In text mode the file is sent as it is, with "#123" added as the final line.
            List<string> lines = File.ReadAllLines(_FilePath).ToList();

            if(!isBinaryDownload)
            {
                lines.Add("#123"); // Save User Prog
                return lines;
            }

            // 1) Validate file ver, and parse file and fw versions
            if(lines.Count < 2)
                throw new FormatException("Invalid binary User Program file format: Not enough lines.");

            // Both header lines have the form "label:value", and the value is taken after the
            // first colon.
            string[] lineFileVer = lines[0].Split(':');
            string[] lineFwVer = lines[1].Split(':');
            if (lineFileVer.Length < 2 || lineFwVer.Length < 2)
                throw new FormatException("Invalid binary User Program file format:\n" +
                    "File and Firmware versions are missing.\n" +
                    "Please recompile the project using latest version of PCSuite.");

            Version fileVer = new Version(lineFileVer[1]);
            if (fileVer < _MinFileVersion)
                throw new FormatException($"{"Invalid binary User Program file format:"} Incompatible File Version {fileVer} (expecting {_MinFileVersion})");

            // 2) Validate target FW version
            if (_API.IdentityContainer.Versions.FirmwareVersionStr != lineFwVer[1].Trim())
                throw new FormatException($"Incompatible target firmware version:\n" +
                    $"User Program was compiled for FW v.{lineFwVer[1]}\n" +
                    $"Connected controller is running FW v.{_API.IdentityContainer.Versions.FirmwareVersionStr}\n" +
                    $"Please recompile the project to match the controller FW version.");

            // 3) Read the remainder of the file as binary, convert to aligned ASCII strings.
            // Note that the file is written as UTF8, so the binary data should be a combination of bytes and ASCII characters.
            byte[] fileBytes = File.ReadAllBytes(_FilePath); 

            StringBuilder sb = new StringBuilder();
            // Skips the two header lines by counting their characters plus one terminator byte
            // each.
            for (int i = lines[0].Length + lines[1].Length + 2; i < fileBytes.Length; i++)
            {
                sb.Append((char)fileBytes[i]);
            }
            // Pads with NUL characters to a multiple of 8: 13 bytes get 3 more, making two
            // 8-character lines.
            while ((sb.Length % 8) > 0)
                sb.Append(Convert.ToChar(0));

            string exeLines = sb.ToString();
            List<string> lineList = new List<string>();
            for (int i = 0; i < exeLines.Length; i += 8)
            {
                lineList.Add(exeLines.Substring(i, 8));
            }
            lineList.Add(new string(Convert.ToChar(13), 8)); // End signal - A line with all CR in it

            return lineList;
        }

        /// <summary>
        /// Ends exclusive use with a callback that does nothing, then clears nothing further before
        /// reporting msg through OnProcessEnded.
        /// </summary>
        private void EndProcess(string msg)
        {
            _InProcess = false;
            _ExComms.End(_API, (string state) => { });
            OnProcessEnded?.Invoke(msg);
        }
    }
}
