/*
 * Downloads a compiled user program to a controller that is already connected. DownloadUserProgram
 * checks the input and asks for exclusive communications; the callback waits for the send queue to
 * drain and then runs the transfer. The transfer uses binary mode when the controller lists
 * DownloadUPBin and text mode otherwise, sends the start command, then sends the prepared chunks
 * one by one. Every outcome of a started download passes through EndProcess, which releases
 * exclusive comms and reports an empty string on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions;

public class SyvaZoDownloadUP {

    private readonly AACommExclusiveCommsManager _ExComms = new();
    /// <summary>
    /// Lowest binary file-format version accepted; the version on the header's first line is
    /// compared with it.
    /// </summary>
    private readonly Version _MinFileVersion = new(1, 0, 0);
    private CommAPI _API;
    private string _FilePath;
    private bool _InProcess;

    public Action<int> OnProgress {get;set;}
    public Action<string> OnProcessEnded {get;set;}

    public void DownloadUserProgram(CommAPI api, string filePath) {
        try {
            if (_InProcess)     throw new Exception("Download is already in process!");
            if (api == null || !api.IsConnected) throw new Exception("API not connected");
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) throw new Exception("Invalid user program file");

            _API        = api;
            _FilePath   = filePath;
            _InProcess  = true;

            _ExComms.Start(_API, OnStartedExclusiveComms);
        }
        catch (Exception e) {
            // Errors are reported on a separate task, so OnProcessEnded never runs inside this
            // call; a download already in process goes on.
            new Task(() => { OnProcessEnded?.Invoke(e.Message); }).Start();
        }
    }

    private void OnStartedExclusiveComms(string state) {
        try {
            // A non-empty state means exclusive comms failed, and it becomes the error text.
            if (!string.IsNullOrEmpty(state)) throw new Exception(state);
            var maxWaitTime = 5000;
            // Polls every 100 ms for up to 5 s; reaching zero means the queue never emptied.
            while (maxWaitTime > 0) {
                if (_API.IsQueueEmpty) break;
                Thread.Sleep(100);
                maxWaitTime -= 100;
            }
            if (maxWaitTime == 0) throw new Exception("Timeout while waiting for SyvaZo queue to clear. Make sure no other communication is running");
            RunDownloadTask();
        }
        catch (Exception ex) {
            EndProcess(ex.Message);
        }
    }

    private void RunDownloadTask() {
        var isBinaryDownload = _API.MessagesContainer.Contains("DownloadUPBin");

        List<string> data;
        try {
            // FormatException messages are shown as written; other read errors get a prefix.
            data = ReadFileData(isBinaryDownload);
        } catch(FormatException ex) {
            EndProcess(ex.Message);
            return;
        } catch(Exception ex) {
            EndProcess("Error reading user program file: " + ex.Message);
            return;
        }

        _API.UserProgAdapter.Clear();

        var msg = _API.SendReceive(new SyvaZoMessage(isBinaryDownload ? "ADownloadUPBin" : "ADownloadUProg"));
        if (msg.IsError) {
            EndProcess("Failed downloading:\nSent: " + msg.MsgSent + ", Received: " + msg.MsgReceived);
            return;
        }

        var type    = isBinaryDownload ? MessageType.UserProgramBin : MessageType.UserProgram;
        var timeout = isBinaryDownload ? 10000 : 2000;

        for (var i = 0; i < data.Count; i++) {
            msg = _API.SendReceive(new SyvaZoMessage(data[i], type, timeout));
            if (msg.IsError) {
                EndProcess("Failed downloading:\nSent: " + msg.MsgSent + ", Received: " + msg.MsgReceived);
                return;
            }
            // Reported every tenth chunk: with 25 chunks, i=10 gives 40 and i=20 gives 80.
            var progress = (int)((100.0 / data.Count) * i);
            if (i % 10 == 0) OnProgress?.Invoke(progress);
        }

        _API.UserProgAdapter.Refresh(_API);
        EndProcess("");
    }

    private List<string> ReadFileData(bool isBinaryDownload) {
        var lines = File.ReadAllLines(_FilePath).ToList();
        if (!isBinaryDownload) {
            lines.Add("#123");  //looks like this is the terminator for the file for non-binary data
            return lines;
        }

        const string ErrFrmtText = "Invalid binary User Program file format";
        if (lines.Count < 2) throw new FormatException($"{ErrFrmtText}: Not enough lines.");

        var strSplits1 = lines[0].Split(':');   // File:  01.00.05
        var strSplits2 = lines[1].Split(':');   // Boot:  255.255.5255 Build 255 
        // Both header lines need a colon, and the value after it is used as the version.
        if (strSplits1.Length < 2 || strSplits2.Length < 2) throw new FormatException($"{ErrFrmtText}:\nFile and Firmware versions are missing.\nPlease recompile the project using latest version of PCSuite.");

        var fileVersion = new Version(strSplits1[1]);
        if (fileVersion < _MinFileVersion)
            throw new FormatException($"{ErrFrmtText}: Incompatible File Version {fileVersion} (expecting {_MinFileVersion})");

        // The firmware string from the header, trimmed, must equal the controller's exactly.
        if (_API.IdentityContainer.Versions.FirmwareVersionStr != strSplits2[1].Trim())
            throw new FormatException($"Incompatible target firmware version:" +
                $"\nUser Program was compiled for FW v.{strSplits2[1]}" +
                $"\nConnected controller is running FW v.{_API.IdentityContainer.Versions.FirmwareVersionStr}" +
                $"\nPlease recompile the project to match the controller FW version.");

        var bytes = File.ReadAllBytes(_FilePath);
        var sb = new StringBuilder();

        // The payload starts after both header lines plus one terminator byte each, and every byte
        // is widened to one char.
        var headerLen = lines[0].Length + lines[1].Length + 2;
        for (var i = headerLen; i < bytes.Length; i++)
            sb.Append((char)bytes[i]);

        while (sb.Length % 8 > 0) // lines have to be multiples of 8
            sb.Append((char)0);

        // For example, 13 payload bytes are padded to 16 and split into two 8-char chunks, then
        // eight '\r' close the list, three messages in all.
        var str = sb.ToString();
        var ret = new List<string>();
        for (var i = 0; i < str.Length; i += 8)
            ret.Add(str.Substring(i, 8));

        ret.Add(new string('\r', 8));
        return ret;
    }

    private void EndProcess(string msg) {
        _InProcess = false;
        // Exclusive comms are released on every path, errors included, before the result is
        // reported.
        _ExComms.End(_API, state => {});

        OnProcessEnded?.Invoke(msg);
    }
}
