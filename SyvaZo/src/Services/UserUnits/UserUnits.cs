/*
 * Reads per-axis user units from the controller for one quantity group. The constructor finds the
 * group's descriptor and bulk-reads its array to learn which CAN codes belong to the group. It
 * then bulk-reads, for each motor axis, a scale factor and a unit name sent as byte values.
 * TryResolve returns an axis's units only for CAN codes in that group. If the controller has no
 * descriptor for the group, every collection stays empty and HasUnits is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SyvaZo.InternalServices;

namespace SyvaZo.Services.UserUnits
{
    public class UserUnitAxis
    {
        public double Factor { get; }
        public string Units { get; }
        internal UserUnitAxis(double factor, string units)
        {
            Factor = factor;
            Units = units;
        }
    }

    public class UserUnitGroup
    {
        internal const string UnitsStr = "UnitsUnits";
        internal const string GroupStr = "UnitsGroup";
        internal const string FactorStr = "UnitsFact";

        public bool HasUnits => AxisToUnits.Count > 0;
        public UUGroups Group { get; }
        public string Name { get; }

        public UserUnitAxis AxisUnits(char axis)
        {
            // Returns null for an axis that was not read or set.
            return AxisToUnits.TryGetValue(axis, out var uu) ? uu : null;
        }

        public List<string> GroupMnemonics { get; } = new();
        internal HashSet<int> GroupCAN_Codes { get; } = new();
        internal Dictionary<char, UserUnitAxis> AxisToUnits { get; } = new();

        internal UserUnitGroup(UserUnitGroup other)
        {
            Group = other.Group;
            Name = other.Name;
            // The collections are copied, so changes to this group do not affect the source. The
            // immutable UserUnitAxis entries are shared.
            GroupMnemonics = new(other.GroupMnemonics);
            GroupCAN_Codes = new(other.GroupCAN_Codes);
            AxisToUnits = new(other.AxisToUnits);
        }
        internal UserUnitGroup(CommAPI api, UUGroups g)
        {
            Group = g;
            // Any group value other than Acc, Vel or Pos is named "Force".
            Name = g switch {
                UUGroups.Acc => "Acceleration",
                UUGroups.Vel => "Velocity",
                UUGroups.Pos => "Position",
                _ => "Force"
            };
            // The mnemonic is the enum name plus the suffix, for example "Vel" gives
            // "VelUnitsGroup".
            var groupStr = g + GroupStr;
            var groupData = api.MessagesContainer.GetDataFromMnemonic(groupStr); // e.g. "PosUnitsGroup"
            if (groupData == null) return; // we're not supporting this type of group
            var bulk = new StringBuilder();
            // Requests entries 1 to MaxArrayIndex in one bulk message, each prefixed with 'A'.
            for (int i = 1; i <= groupData.MaxArrayIndex; i++)
                bulk.Append('A').Append(groupStr).Append('[').Append(i).Append(']').Append(CommCommons.BulkTxSplit);
            // read the CAN util msg codes for this unit group
            var tmp = api.SendReceive(new AACommMessage(bulk.ToString(), Shared.MessageType.BulkMessage, 2000)).MsgReceived;
            var bulkResp = tmp.Split(CommCommons.BulkRxSplit, StringSplitOptions.RemoveEmptyEntries);
            foreach (var utilStr in bulkResp)
            {
                // An error reply aborts construction, leaving no partly built group for the
                // caller.
                if (utilStr.StartsWith("ERR")) throw new Exception($"Error reading {groupStr} item: {ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(utilStr)}");
                // A "0" entry ends the list, and any later entries are ignored.
                if (utilStr == "0") break;
                var can = int.Parse(utilStr);
                // A code missing from CanCodeToData throws KeyNotFoundException.
                var md = api.MessagesContainer.CanCodeToData[can];
                GroupMnemonics.Add(md.Mnemonic);
                GroupCAN_Codes.Add(md.CANCode);
            }

            // read the relevant User Unit Factor per axis
            var factorStr = g + FactorStr; // e.g. "PosUnitsFact"
            var unitsStr = g + UnitsStr;   // e.g. "PosUnitsUnits"
            var unitsData = api.MessagesContainer.GetDataFromMnemonic(unitsStr);
            var nAxes = api.IdentityContainer.NumOfMotorAxes;
            for (int i = 0; i < nAxes; i++)
            {
                var axis = AACommAxisHelper.ToAxis(i);
                bulk.Clear();
                // The factor is requested first, so unitsResp[0] is the factor and the unit
                // characters follow.
                bulk.Append(axis).Append(factorStr).Append(CommCommons.BulkTxSplit);
                for (int j = 1; j <= unitsData.MaxArrayIndex; j++)
                    bulk.Append(axis).Append(unitsStr).Append('[').Append(j).Append(']').Append(CommCommons.BulkTxSplit);
                var resp = api.SendReceive(new AACommMessage(bulk.ToString(), Shared.MessageType.BulkMessage, 2000)).MsgReceived;
                var unitsResp = resp.Split(CommCommons.BulkRxSplit, StringSplitOptions.RemoveEmptyEntries);
                if (unitsResp[0].StartsWith("ERR")) throw new Exception($"Error reading {axis}{factorStr}: {ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(unitsResp[0])}");
                var fact = double.Parse(unitsResp[0], CultureInfo.InvariantCulture);
                var utf8 = new StringBuilder();
                for (int c = 1; c < unitsResp.Length; c++)
                {
                    if(unitsResp[c].StartsWith("ERR")) throw new Exception($"Error reading {axis}{unitsStr}[{c}]: {ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(unitsResp[c])}");
                    if (unitsResp[c] == "0") break;
                    // Each reply is one byte value turned into a character until "0". Example:
                    // "109", "109", "0" gives "mm".
                    utf8.Append((char)byte.Parse(unitsResp[c]));
                }
                AxisToUnits.Add(axis, new UserUnitAxis(fact, utf8.ToString()));
            }
        }

        internal void UpdateUnitsAndFactor(char axis, string units, double factor)
        {
            // Replaces the axis entry or adds it if it is missing.
            AxisToUnits[axis] = new(factor, units);
        }

        internal UserUnitAxis TryResolve(char axis, int canCode)
        {
            // Returns null when the group is empty, when the CAN code is not in the group, or when
            // the axis has no entry.
            if (!HasUnits || !GroupCAN_Codes.Contains(canCode)) return null;
            return AxisToUnits.TryGetValue(axis, out var uu) ? uu : null;
        }
    }

}
