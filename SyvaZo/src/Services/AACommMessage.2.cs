/*
 * Describes one command for the server: its text, how the server should treat it, its reply
 * timeout and an optional reply handler. The two-argument constructor works out the type and
 * timeout from the text. The other constructors take them as given, and SetTimeoutMs can change
 * the timeout later.
 */
using SyvaZo.InternalServices;
using SyvaZo.Shared;
using System;

namespace SyvaZo.Services;

public class AACommMessage
{
    public EventHandler<AACommEventArgs> OnReplyReceived { get; }
    public string Message { get; }
    public int TimeoutMs { get; private set; }
    public MessageType MessageType { get; }

    /// <summary>
    /// Starts as a Regular message with a 2000 ms timeout and keeps those defaults for empty text.
    /// A known prefix is matched on an uppercased copy with all spaces removed; it sets the type
    /// and is cut from Message. Otherwise the stripped mnemonic is looked up in
    /// MsgTypeHelper.MsgToParams, and a miss keeps the defaults.
    /// </summary>
    public AACommMessage(EventHandler<AACommEventArgs> onReplyReceived, string message)
    {
        OnReplyReceived = onReplyReceived;
        Message = message;

        MessageType = MessageType.Regular;
        TimeoutMs = 2000;

        if (Message.Replace(" ", "").Length == 0)
            return;

        var msgUpper = Message.ToUpper()
            .Replace(" ", "");

        //---------- Special Ethernet messages
        int msgPrefSize = 0;
        if (msgUpper.StartsWith("EA:"))
        {
            MessageType = MessageType.EthernetASCII;
            msgPrefSize = "EA:".Length;
        }
        else if (msgUpper.StartsWith("BM:"))
        {
            MessageType = MessageType.BulkMessage;
            msgPrefSize = "BM:".Length;
        }
        else if (msgUpper.StartsWith("BMI:"))
        {
            MessageType = MessageType.BulkMessageIgnore;
            msgPrefSize = "BMI:".Length;
        }
        else if (msgUpper.StartsWith("SBCB:"))
        {
            MessageType = MessageType.SpecialBulkB;
            msgPrefSize = "SBCB:".Length;
        }
        else if (msgUpper.StartsWith("SBC:"))
        {
            MessageType = MessageType.SpecialBulk;
            msgPrefSize = "SBC:".Length;
        }
        else if (msgUpper.StartsWith("BMCB:"))
        {
            MessageType = MessageType.BulkMessageCNCB;
            msgPrefSize = "BMCB:".Length;
        }
        else if (msgUpper.StartsWith("BMC:"))
        {
            MessageType = MessageType.BulkMessageCNC;
            msgPrefSize = "BMC:".Length;
        }

        if (msgPrefSize > 0)
        {
            // For "ea:XYZ", Message becomes "XYZ" with type EthernetASCII and the default timeout,
            // and the table lookup is skipped.
            var cut = 0;
            for (var seen = 0; seen < msgPrefSize; cut++)
            {
                if (Message[cut] != ' ')
                    seen++;
            }
            Message = Message.Substring(cut);
            return;
        }

        //----------- Standard messages
        var msgStripped = MsgTypeHelper.StripMnemonic(msgUpper, 1);

        if (MsgTypeHelper.MsgToParams.TryGetValue(msgStripped, out var x))
        {
            MessageType = x.Type;
            TimeoutMs = x.TimeoutMs;
        }
    }

    public AACommMessage(string message) : this(null, message) { }

    //
    public AACommMessage(EventHandler<AACommEventArgs> onReplyReceived, string message, 
        MessageType messageType, int timeoutMs)
    {
        OnReplyReceived = onReplyReceived;
        Message = message;
        MessageType = messageType;
        TimeoutMs = timeoutMs;
    }

    public AACommMessage(string message,
        MessageType messageType, int timeoutMs)
        : this(null, message, messageType, timeoutMs)
    { }

    /// <summary>
    /// Tests the first character without regard to case; null or empty text returns false.
    /// </summary>
    public static bool StartsWithPAxis(string msg) => !string.IsNullOrEmpty(msg) && char.ToUpper(msg[0]) == AACommAxisHelper.PAxis;

    /// <summary>
    /// Sets the timeout explicitly.
    /// </summary>
    /// <param name="timeoutMs"></param>
    public void SetTimeoutMs(int timeoutMs)
    {
        TimeoutMs = timeoutMs;
    }

    public static bool IsSpecialEthernetOnly(string message)
    {
        var msgUpper = message.ToUpper();
        // Matches the listed prefixes on the uppercased text as it stands; unlike the constructor,
        // it does not remove spaces first.
        return

            msgUpper.StartsWith("EA:") ||
            msgUpper.StartsWith("BM:") ||
            msgUpper.StartsWith("BMI:") ||
            msgUpper.StartsWith("SBC:") ||
            msgUpper.StartsWith("SBCB:") ||
            msgUpper.StartsWith("BMC:") ||
            msgUpper.StartsWith("BMCB:");
    }
}
