/*
 * Reads from the controller which parameters belong to one unit group, and each motor axis's scale
 * factor and unit text for that group, then keeps them for lookups. The constructor makes one bulk
 * round trip to read the group's CAN-code array, then one bulk round trip per axis for the factor
 * and the unit characters. The copy constructor gives each copy its own collections.
 * UpdateUnitsAndFactor replaces an axis entry after a successful write, and TryResolve answers
 * whether a CAN code belongs to this group and returns that axis's units.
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
    /// Represents unit for single axis
    /// </summary>
    public class UserUnitAxis
    {
        /// <summary>
        /// Both values are fixed at construction, so one instance can be shared between group
        /// copies.
        /// </summary>
        public double Factor { get; }
        public string Units { get; }
        internal UserUnitAxis(double factor, string units)
        {
            Factor = factor;
            Units = units;
        }
    }

    /// <summary>
    /// Represents a logical group (POS, Vel, Acc) of parameters and their info.
    /// Describes which commands belong to the group, the group's non-user 'display name' (useful for UI), and provides access to unit/factor info per axis.
    /// Used exclusively by the UserUnitsAdapter.
    /// </summary>
    public class UserUnitGroup
    {
        internal const string UnitsStr = "UnitUnits";
        internal const string GroupStr = "UnitGroup";
        internal const string FactorStr = "UnitFactor";

        /// <summary>
        /// False when the constructor returned early because the group is absent from the firmware,
        /// or when no motor axes were read.
        /// </summary>
        public bool HasUnits { get { return AxisToUnits.Count > 0; } }

        // Determines which group
        public UUGroups Group { get; }

        // Friendly name for UI
        public string Name { get; }

       // Access the unit/factor info for a specified axis
       public UserUnitAxis AxisUnits(char axis)
        {
            // The axis letter is matched case-insensitively, and a missing axis gives null.
            UserUnitAxis units;
            if (!AxisToUnits.TryGetValue(Char.ToUpper(axis), out units))
            {
                return null;
            }
            return units;
        }

        /// <summary>
        /// Mnemonics of commands that belong to this group
        /// </summary>
        public List<string> GroupMnemonics { get; } = new List<string>();

        /// <summary>
        /// CAN codes of commands that belong to this group
        /// </summary>
        internal HashSet<int> GroupCAN_Codes { get; } = new HashSet<int>();   // [optimization] For fast querying of a CAN code

        /// <summary>
        /// Fast mapping of axis indexes to unit information.
        /// </summary>
        internal Dictionary<char, UserUnitAxis> AxisToUnits { get; } = new Dictionary<char, UserUnitAxis>();

        /// <summary>
        /// Copy c'tor.
        /// </summary>
        internal UserUnitGroup(UserUnitGroup other)
        {
            // The collections are new, but they hold the same immutable UserUnitAxis objects, so
            // changing a copy never affects the original.
            Group = other.Group;
            Name = other.Name;
            GroupMnemonics = new List<string>(other.GroupMnemonics);
            GroupCAN_Codes = new HashSet<int>(other.GroupCAN_Codes);
            AxisToUnits = new Dictionary<char, UserUnitAxis>(other.AxisToUnits);
        }

        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="g"></param>
        internal UserUnitGroup(CommAPI api, UUGroups g)
        {
            Group = g;
            // Any group value other than Acc, Vel or Pos gets the name "Force".
            Name = g switch
            {
                UUGroups.Acc => "Acceleration",
                UUGroups.Vel => "Velocity",
                UUGroups.Pos => "Position",
                _ => "Force"
            };
            // Mnemonics are built from the enum name; for example, Pos gives "PosUnitGroup",
            // "PosUnitFactor" and "PosUnitUnits".
            var unitsPrefix = g.ToString();
            var groupIndexMnemonic = unitsPrefix + GroupStr;

            // This is a group container mnemonic, so this is a 'top-level' check for whether it exists at all in the FW
            var groupIndex = api.MessagesContainer.GetDataFromMnemonic(groupIndexMnemonic);
            // An early return leaves every collection empty, so HasUnits is false and TryResolve
            // always returns null.
            if (groupIndex == null)
            {
                return; // This group is not supported
            }

            // arrays indices start at 1
            var bulkMsgString = new StringBuilder();
            // Requests each array entry from 1 to MaxArrayIndex. With MaxArrayIndex 3, the message
            // holds the [1], [2] and [3] reads, each followed by the bulk separator.
            for (int i = 1; i <= groupIndex.MaxArrayIndex; i++)
            {
                // Insert message from array 1 to N, reading GroupIndex.
                bulkMsgString.Append('A').Append(groupIndexMnemonic).Append('[').Append(i).Append(']').Append(CommCommons.BulkTxSplit);
            }

            GroupMnemonics = new List<string>();
            GroupCAN_Codes = new HashSet<int>();
            AxisToUnits = new Dictionary<char, UserUnitAxis>();

            // Expects one reply per request, in request order; empty pieces from the split are
            // dropped.
            string[] results = api.SendReceive(new SyvaZoMessage(bulkMsgString.ToString(), MessageType.BulkMessage, 2000)).MsgReceived.Split(CommCommons.BulkRxSplit, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var result in results)
            {
                // Any error reply aborts construction with an exception, and the caller then
                // treats the whole refresh as failed.
                if (result.StartsWith("ERR"))
                {
                    throw new Exception($"Error reading {groupIndexMnemonic} item: {ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(result)}");
                }
                // A "0" ends the list. With replies "123", "456", "0", "789", only codes 123 and
                // 456 join the group.
                if (result == "0")
                {
                    break;
                }
                // The reply must parse as an integer CAN code known to the message container; its
                // mnemonic and code are both recorded.
                var msgData = api.MessagesContainer.CanCodeToData[int.Parse(result)];
                GroupMnemonics.Add(msgData.Mnemonic);
                GroupCAN_Codes.Add(msgData.CANCode);
            }


            var unitsFactorCommand = unitsPrefix + FactorStr;
            var unitCharCommand = unitsPrefix + UnitsStr;

            var unitsData = api.MessagesContainer.GetDataFromMnemonic(unitCharCommand);
            var numAxes = api.IdentityContainer.NumOfMotorAxes;
            for (int xAxisNumber = 0; xAxisNumber < numAxes; xAxisNumber++)
            {
                var axisChar = AACommAxisHelper.ToAxis(xAxisNumber);

                // We build a bulk message to request the unit, factor pair in a single roundtrip

                bulkMsgString.Clear();
                // The factor is requested first and the unit characters after it, so results[0] is
                // the factor and results[1..] are character codes.
                bulkMsgString.Append(axisChar).Append(unitsFactorCommand).Append(CommCommons.BulkTxSplit);

                // arrays indices start at 1
                for (int i = 1; i <= unitsData.MaxArrayIndex; i++)
                {
                    // Insert message from array 1 to N
                    bulkMsgString.Append(axisChar).Append(unitCharCommand).Append('[').Append(i).Append(']').Append(CommCommons.BulkTxSplit);
                }

                results = api.SendReceive(new SyvaZoMessage(bulkMsgString.ToString(), MessageType.BulkMessage, 2000)).MsgReceived.Split(CommCommons.BulkRxSplit, System.StringSplitOptions.RemoveEmptyEntries);

                if (results[0].StartsWith("ERR"))
                {
                    throw new Exception($"Error reading {axisChar}{unitsFactorCommand}: {ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(results[0])}");
                }
                // The factor reply is parsed with the invariant culture.
                var factor = double.Parse(results[0], System.Globalization.CultureInfo.InvariantCulture);
                var unitsStr = new StringBuilder();
                for (int i = 1; i < results.Length; i++)
                {
                    if (results[i].StartsWith("ERR"))
                    {
                        throw new Exception($"Error reading {axisChar}{unitCharCommand}[{i}]: {ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(results[i])}");
                    }
                    // A "0" ends the unit text. For example, "109", "109", "0" yields "mm".
                    if (results[i] == "0")
                    {
                        break;
                    }
                    // Each reply is a character code that must fit in a byte; a larger value makes
                    // byte.Parse throw.
                    unitsStr.Append((char)byte.Parse(results[i]));
                }

                AxisToUnits.Add(axisChar, new UserUnitAxis(factor, unitsStr.ToString()));
            }
        }

        /// <summary>
        /// Assumes no errors
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="units"></param>
        /// <param name="factor"></param>
        internal void UpdateUnitsAndFactor(char axis, string units, double factor)
        {
            // Adds or overwrites the entry for the upper-cased axis without checking the values;
            // SetUnitsSync validates them and calls this only after the controller accepted the
            // write.
            AxisToUnits[char.ToUpper(axis)] = new UserUnitAxis(factor, units);
        }

        /// <summary>
        /// Will return null if no units exist or if missing them throws an exception.
        /// Assumes canCode is an integer db type!
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="canCode"></param>
        /// <returns></returns>
        internal UserUnitAxis TryResolve(char axis, int canCode)
        {
            // Returns null unless this group has units and contains the code; otherwise returns
            // the axis entry, or null for an unknown axis.
            if (!HasUnits || !GroupCAN_Codes.Contains(canCode))
            {
                return null;
            }
            if (!AxisToUnits.TryGetValue(Char.ToUpper(axis), out var retVal))
            {
                return null;
            }
            return retVal;
        }
    }
}
