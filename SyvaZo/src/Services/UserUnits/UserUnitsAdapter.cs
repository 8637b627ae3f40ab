/*
 * Keeps one UserUnitGroup for each UUGroups value, builds them from the controller in RefreshSync,
 * and answers unit questions for the rest of the library. RefreshSync must succeed after
 * connecting before lookups return anything. Any failure clears all groups and leaves
 * UserUnitsSupported false. SetUnitsSync validates its input, writes the factor and unit
 * characters in one bulk message, and updates the stored group only when every reply is free of
 * errors. Group lookups hand out copies, so callers cannot change the stored groups.
 */
using SyvaZo.InternalServices;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyvaZo.Services.UserUnits
{
    /// <summary>
    /// Wrapper for getting and setting user units/factor.
    /// </summary>
    internal class UserUnitsAdapter
    {
        /// <summary>
        /// The caller's preference is stored even while user units are unsupported.
        /// </summary>
        private bool _ApplyUserUnits;

        // When userUnits explicitly set to false, UI might choose to ignore its existence
        internal bool UserUnitsSupported { get; private set; }

        internal bool ApplyUserUnits
        {
            // Reads false while unsupported, whatever was set. If it was set true and a refresh
            // fails, it reads false; the next successful refresh makes it read true again without
            // being set.
            get { return UserUnitsSupported ? _ApplyUserUnits : false; }
            set { _ApplyUserUnits = value; }
        }

        // Key in a group's dictionary
        private Dictionary<UUGroups, UserUnitGroup> _Groups = new Dictionary<UUGroups, UserUnitGroup>();

        /// <summary>
        /// Resolves and returns a group by its name
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        internal UserUnitGroup TryGetGroup(UUGroups group)
        {
            // Null only for a group that was not read. A group absent from the firmware is still
            // stored with no units, so it comes back as an empty copy.
            if (!_Groups.TryGetValue(group, out var retVal))
            {
                return null;
            }
            // Always return a copy to prevent changes down the line!
            return new UserUnitGroup(retVal);
        }

        // This list is used to quickly iterate over all the groups
        private static readonly List<UUGroups> _GroupsKeys = ((UUGroups[])Enum.GetValues(typeof(UUGroups))).Cast<UUGroups>().ToList();

        /// <summary>
        /// Serial port (!) Open and refresh everything. Assumes this is called from a thread safe location, except for 'connected'
        /// </summary>
        internal UUErrors RefreshSync(CommAPI api)
        {
            // Clearing first means groups read over an earlier connection never survive a refresh.
            Clear();

            // Set before any check so that every early return leaves user units unsupported.
            UserUnitsSupported = false;

            if (!api.IsConnected)
            {
                return SetError(UUErrors.NotConnected);
            }

            // The Pos group mnemonic acts as the gate for the whole feature.
            if (!api.MessagesContainer.Contains(PosUnitGroup))
            {
                return SetError(UUErrors.NoUserUnits);
            }

            foreach (var g in _GroupsKeys)
            {
                try
                {
                    // Any exception while reading one group aborts the whole refresh, and SetError
                    // clears the groups already read.
                    _Groups[g] = new UserUnitGroup(api, g);
                }
                catch (Exception)
                {
                    return SetError(UUErrors.ErrorReadingData);
                }
            }

            // Sanity check
            HashSet<int> fastCheck = new HashSet<int>();
            // Each CAN code may belong to only one group. If code 123 appears in both Pos and Vel,
            // the refresh fails with FW_FaultDuplicatedParameter.
            foreach (var kv in _Groups)
            {
                var ug = kv.Value; // Convenience
                foreach (var canCode in ug.GroupCAN_Codes)
                {
                    if (fastCheck.Contains(canCode))
                    {
                        return SetError(UUErrors.FW_FaultDuplicatedParameter);
                    }
                    fastCheck.Add(canCode);
                }
            }

            UserUnitsSupported = true;
            return UUErrors.Success;
        }

        /// <summary>
        /// Serial port open check
        /// </summary>
        /// <param name="api"></param>
        /// <param name="group"></param>
        /// <param name="axis"></param>
        /// <param name="uuName"></param>
        /// <param name="uuFactor"></param>
        /// <returns></returns>
        internal UUErrors SetUnitsSync(CommAPI api, UUGroups group, char axis, string uuName, double uuFactor)
        {
            // Checks run in order and the first failure is returned; nothing is sent to the
            // controller until every check passes.
            if (!api.IsConnected)
            {
                return UUErrors.NotConnected;
            }

            if (!_Groups.TryGetValue(group, out var ug))
            {
                return UUErrors.UnsupportedGroup;
            }

            // The axis index must lie in 0 to NumOfMotorAxes - 1.
            var axisNumber = AACommAxisHelper.ToAxisIdx(axis);
            if ((axisNumber < 0) || (axisNumber >= api.IdentityContainer.NumOfMotorAxes))
            {
                return UUErrors.UnsupportedAxis;
            }

            var uuCmd = group.ToString() + UserUnitGroup.UnitsStr;
            var uuData = api.MessagesContainer.GetDataFromMnemonic(uuCmd);
            if (uuData == null)
            {
                return UUErrors.InvalidState;
            }

            // The name may use at most MaxArrayIndex characters. With 8 slots, "mm" passes and a
            // 9-character name is rejected.
            if (uuName.Length > uuData.MaxArrayIndex)
            {
                return UUErrors.InvalidName;
            }

            // Zero, NaN and infinities are rejected; negative factors are accepted.
            if ((uuFactor == 0) || double.IsNaN(uuFactor) || double.IsInfinity(uuFactor))
            {
                return UUErrors.InvalidFactor;
            }

            var ucfCmd = group.ToString() + UserUnitGroup.FactorStr;
            var ucfData = api.MessagesContainer.GetDataFromMnemonic(ucfCmd);
            if (ucfData == null)
            {
                return UUErrors.InvalidState;
            }

            var bulkMsg = new StringBuilder();
            // The factor goes first in the bulk message. When the parameter is not a double, the
            // value is rounded to float precision before it is appended.
            bulkMsg.Append(axis).Append(ucfCmd).Append('=').Append(ucfData.IsDouble ? uuFactor : (float)uuFactor).Append(CommCommons.BulkTxSplit);

            for (int i = 1; i <= uuData.MaxArrayIndex; i++)
            {
                // Every slot is written, and slots past the end of the name get 0, so older,
                // longer text is cleared. For example, "mm" with 4 slots writes 109, 109, 0, 0.
                bulkMsg.Append(axis).Append(uuCmd).Append('[').Append(i).Append(']').Append('=').Append((i > uuName.Length) ? 0 : (byte)uuName[i - 1]).Append(CommCommons.BulkTxSplit);
            }

            var replies = api.SendReceive(new SyvaZoMessage(bulkMsg.ToString(), MessageType.BulkMessage, 2000)).MsgReceived.Split(CommCommons.BulkRxSplit, System.StringSplitOptions.RemoveEmptyEntries);
            // If any reply is an error, the controller's or the library's refusal of the bulk, the
            // stored group keeps its old values.
            if (replies.Any(p => p.StartsWith("ERR") || p.StartsWith("PC Suite: ERR")))
            {
                return UUErrors.ErrorWritingData;
            }

            // The stored group is updated only after every reply came back without an error.
            ug.UpdateUnitsAndFactor(axis, uuName, uuFactor);
            return UUErrors.Success;
        }

        /// <summary>
        /// This function searches all the groups and returns a matching group that has a CAN parameter code.
        /// This is useful to decide which group of commands to display in the UI if a command is in multiple places at once (POS + Vel)
        /// 
        /// Returns null if no group resolved.
        /// 
        /// This function always returns a copy of the group!
        /// </summary>
        /// <param name="canCode"></param>
        /// <returns></returns>
        internal UserUnitGroup TryGetGroupCopy(int canCode)
        {
            // Takes the first group, in dictionary order, whose codes contain canCode. After a
            // successful refresh, at most one group can match.
            var firstGroup = _Groups.FirstOrDefault(g => g.Value.GroupCAN_Codes.Contains(canCode));
            // When nothing matches, FirstOrDefault returns a default pair whose Value is null.
            if (firstGroup.Value == null)
            {
                return null;
            }
            return new UserUnitGroup(firstGroup.Value); // Always return copy!
        }

        /// <summary>
        /// Returns null while ApplyUserUnits is false; otherwise asks each group in turn and
        /// returns the first non-null result.
        /// </summary>
        internal UserUnitAxis TryResolve(char axis, int canCode)
        {
            if (!ApplyUserUnits)
            {
                return null;
            }

            axis = Char.ToUpper(axis);
            foreach (var kv in _Groups)
            {
                var resolved = kv.Value.TryResolve(axis, canCode);
                if (resolved != null)
                {
                    return resolved;
                }
            }
            return null;     // Zero results found
        }

        internal void Clear() => _Groups.Clear();

        /// <summary>
        /// Used internally whenever something goes awry to clear everything out.
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        private UUErrors SetError(UUErrors err)
        {
            Clear();
            return err;
        }

        /// <summary>
        /// Constant for an easy check of whether UU is supported
        /// </summary>
        internal static string PosUnitGroup => UUGroups.Pos.ToString() + UserUnitGroup.GroupStr;
    }
}
