/*
 * Holds per-axis user units for each UUGroups value, as read from a connected controller.
 * RefreshSync must run first: it rebuilds every group, rejects any CAN code claimed by two groups,
 * and only then marks user units as supported. SetUnitsSync writes a new name and factor to the
 * controller in one bulk message, and updates the cached group only when no reply segment reports
 * an error. TryResolve and the copy getters look groups up in that cache, and any failed refresh
 * leaves the cache empty.
 */
using SyvaZo.InternalServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyvaZo.Services.UserUnits
{
    internal class UserUnitsAdapter
    {
        private Dictionary<UUGroups, UserUnitGroup> _Groups = new Dictionary<UUGroups, UserUnitGroup>();
        private bool _ApplyUserUnits;
        /// <summary>
        /// Every UUGroups value, read once; RefreshSync builds one group per entry, in enum order.
        /// </summary>
        private static readonly List<UUGroups> _GroupsKeys = ((UUGroups[])Enum.GetValues(typeof(UUGroups))).ToList();

        internal bool UserUnitsSupported { get; private set; }

        internal bool ApplyUserUnits
        {
            // Setting true has no effect on lookups until a refresh has succeeded, and a failed
            // refresh turns lookups off again without touching the stored flag.
            get { return UserUnitsSupported && _ApplyUserUnits; }
            set { _ApplyUserUnits = value; }
        }

        internal static string PosUnitsGroup { get { return UUGroups.Pos.ToString() + "UnitsGroup"; } }

        internal UserUnitGroup TryGetGroup(UUGroups group)
        {
            if (!_Groups.TryGetValue(group, out var g)) { return null; }

            // Callers get a new group built from the stored one, not the cached instance.
            return new UserUnitGroup(g);
        }

        internal UUErrors RefreshSync(CommAPI api)
        {
            // The cache is cleared and marked unsupported up front, so every early return below
            // leaves no groups and UserUnitsSupported false.
            Clear();
            UserUnitsSupported = false;

            if (!api.IsConnected) { return SetError(UUErrors.NotConnected); }

            if (!api.MessagesContainer.Contains(PosUnitsGroup)) { return SetError(UUErrors.NoUserUnits); }

            var groupsKeys = _GroupsKeys;
            foreach (var gk in groupsKeys)
            {
                try
                {
                    _Groups[gk] = new UserUnitGroup(api, gk);
                }
                catch { return SetError(UUErrors.ErrorReadingData); }
            }

            // A CAN code may belong to one group only, because TryGetGroupCopy and TryResolve
            // return the first group that matches; a duplicate discards every group read so far.
            var canCodes = new HashSet<int>();
            foreach (var g2 in _Groups)
            {
                foreach (var cc in g2.Value.GroupCAN_Codes)
                {
                    if (canCodes.Contains(cc)) { return SetError(UUErrors.FW_FaultDuplicatedParameter); }
                    canCodes.Add(cc);
                }
            }

            UserUnitsSupported = true;
            return UUErrors.Success;
        }
        internal UUErrors SetUnitsSync(CommAPI api, UUGroups group, char axis, string uuName, double uuFactor)
        {
            if (!api.IsConnected) { return UUErrors.NotConnected; }

            if (!_Groups.TryGetValue(group, out var g)) { return UUErrors.UnsupportedGroup; }

            var axisIdx = AACommAxisHelper.ToAxisIdx(axis);
            if ((axisIdx < 0) || (axisIdx >= api.IdentityContainer.NumOfMotorAxes))
                return UUErrors.UnsupportedAxis;

            var unitsMnemonic = group.ToString() + "UnitsUnits";
            var uMsgData = api.MessagesContainer.GetDataFromMnemonic(unitsMnemonic);
            if (uMsgData == null) { return UUErrors.InvalidState; }

            // The name may have at most MaxArrayIndex characters, the size of the controller's
            // units array.
            if (uuName.Length > uMsgData.MaxArrayIndex) { return UUErrors.InvalidName; }

            // Zero, NaN and infinite factors are refused before anything is sent.
            if ((uuFactor == 0) || double.IsNaN(uuFactor) || double.IsInfinity(uuFactor)) { return UUErrors.InvalidFactor; }

            var factMnemonic = group.ToString() + "UnitsFact";
            var fMsgData = api.MessagesContainer.GetDataFromMnemonic(factMnemonic);
            if (fMsgData == null) { return UUErrors.InvalidState; }

            var bulkSb = new StringBuilder();
            // The factor goes first, written as double or float to match the controller
            // parameter's type, followed by one assignment per units array element; each
            // assignment ends with BulkTxSplit.
            bulkSb.Append(axis).Append(factMnemonic).Append('=').Append(fMsgData.IsDouble ? uuFactor : (float)uuFactor).Append(CommCommons.BulkTxSplit);
            // Elements 1 through MaxArrayIndex are all written, and an element whose index is
            // past the name length gets 0, so a shorter name also clears what a longer one left
            // there.
            for (var uuIdx = 1; uuIdx <= uMsgData.MaxArrayIndex; uuIdx++)
                bulkSb.Append(axis).Append(unitsMnemonic).Append('[').Append(uuIdx).Append(']').Append('=').
                    Append((int)(uuIdx > uuName.Length ? 0 : (byte)uuName[uuIdx - 1])).Append(CommCommons.BulkTxSplit);

            var rxMsg = api.SendReceive(new AACommMessage(bulkSb.ToString(), Shared.MessageType.BulkMessage, 2000));
            var replySegments = rxMsg.MsgReceived.Split(CommCommons.BulkRxSplit, StringSplitOptions.RemoveEmptyEntries);

            // Any segment starting with ERR fails the whole call, and the cached group keeps its
            // old name and factor.
            if (replySegments.Any((p) => p.StartsWith("ERR"))) { return UUErrors.ErrorWritingData; }

            g.UpdateUnitsAndFactor(axis, uuName, uuFactor);

            return UUErrors.Success;
        }

        internal UserUnitGroup TryGetGroupCopy(int canCode)
        {
            foreach (var g in _Groups)
            {
                if (!g.Value.GroupCAN_Codes.Contains(canCode)) { continue; }

                return new UserUnitGroup(g.Value);
            }

            return null;
        }
        /// <summary>
        /// Returns null while user units are off or unsupported; otherwise the first group that
        /// knows this CAN code resolves it for the axis.
        /// </summary>
        internal UserUnitAxis TryResolve(char axis, int canCode)
        {
            if (!ApplyUserUnits) { return null; }

            foreach (var g in _Groups)
            {
                var tuU = g.Value.TryResolve(axis, canCode);
                if (tuU != null) { return tuU; }
            }

            return null;
        }

        internal void Clear() { _Groups.Clear(); }

        /// <summary>
        /// Every failure in RefreshSync goes through here, so a partly read set of groups never
        /// stays in the cache.
        /// </summary>
        private UUErrors SetError(UUErrors err)
        {
            Clear();
            return err;
        }
    }
}
