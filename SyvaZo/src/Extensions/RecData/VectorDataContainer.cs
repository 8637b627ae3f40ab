/*
 * Describes one recorded vector: its combined CAN code, mnemonic, user-unit value and message
 * data, plus a Values list that starts empty and is filled after construction.
 */
using System.Collections.Generic;
using SyvaZo.InternalServices;
using SyvaZo.Services;

namespace SyvaZo.Extensions.RecData
{
    public class VectorDataContainer
    {
        public int CanCode { get; }
        public string Parameter { get; }
        public MessageData MsgData { get; }
        public int UserUnits { get; }
        public List<double> Values { get; } = new List<double>();
        
        internal VectorDataContainer(int ccc, int userUnit, CommAPI api)
        {
            CanCode = ccc;
            Parameter = CanDescriptionBuilder.GetParameterFromCanDescription(ccc, api.MessagesContainer);
            UserUnits = userUnit;
            // The lookup uses only the base code split out of ccc; the other two parts are
            // discarded.
            CommCommons.ParseCCC(ccc, out var canCode, out _, out _);
            api.MessagesContainer.CanCodeToData.TryGetValue(canCode, out var msgData);
            MsgData = msgData;

            // A code missing from the message table throws KeyNotFoundException, so every
            // constructed instance has non-null MsgData.
            if (msgData == null)
                throw new KeyNotFoundException($"Message data not found for CAN code {canCode} (CCC: {ccc})");
        }
    }
}
