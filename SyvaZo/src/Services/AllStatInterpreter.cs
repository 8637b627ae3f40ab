/*
 * Decodes replies to a bulk per-axis status query into numbers. The reply is a comma-separated
 * list of integers, ordered first by axis (ascending, for the axes set in a mask) and then by
 * group (for the groups set in another mask). Each group contributes the fixed run of values
 * listed in GroupMnemonics. ParseAllStatData fills typed per-axis fields through FillAllStatData,
 * while ResolveRawReply rebuilds the same list as text. Both convert every value through Resolve
 * and depend on controller feature flags read at construction.
 */
using SyvaZo.Extensions.RecData;
using SyvaZo.Shared;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace SyvaZo.Services
{
    public class AllStatInterpreter
    {
        #region Public interface

        /// <summary>
        /// Feature flags and the axis count are read once here, so one instance matches one
        /// controller identity.
        /// </summary>
        public AllStatInterpreter(CommAPI api)
        {
            RecParamsResolver.ValidateAPI(api);

            _MessagesContainer = api.MessagesContainer;
            _MotorTempSupported = api.IdentityContainer.Features_01.AllStat_MotorTemp_Supported;
            _64bitSupported = api.IdentityContainer.Features_02.AllStat_64bit_Supported;
            _NumOfAxes = api.IdentityContainer.NumberOfAxes;
        }

        /// <summary>
        /// Example: axesMask 5 (binary 101) selects axes A and C, and groupsMask 513 selects groups
        /// 0 and 9, so each axis takes 13 + 2 = 15 values. A reads items 0 to 14 and C reads items
        /// 15 to 29. Only axis bits below numOfAxes count, and extra trailing items are ignored.
        /// </summary>
        public AllStatData ParseAllStatData(int axesMask, int numOfAxes, int groupsMask, string allStatReply)
        {
            var result = new AllStatData
            {
                IsParsedOK = true
            };

            // A BitArray built from one int has 32 entries with bit 0 first, so axis 0 is the
            // lowest bit.
            var axesBits = new BitArray(new int[] { axesMask }).Cast<bool>().Select(bit => bit).ToArray();
            // Capping at 32 keeps axesBits from being indexed out of range.
            numOfAxes = Math.Min(numOfAxes, axesBits.Length);

            var groupsBits = new BitArray(new int[] { groupsMask }).Cast<bool>().Select(bit => bit).ToArray();

            var dataStr = allStatReply.Split(',');
            var data = new List<long>();
            foreach (var dataItem in dataStr)
            {
                // A failed parse leaves 0, so empty or non-numeric items decode as 0 instead of
                // failing.
                long.TryParse(dataItem, out long ul);
                data.Add(ul);
            }

            // Shared read position, advanced by each axis in turn through the ref argument.
            var idx = 0;

            for (int axis = 0; axis < numOfAxes; axis++)
            {
                if (axesBits[axis])
                {
                    try
                    {
                        switch (axis)
                        {
                            case 0:  FillAllStatData(groupsBits, data, ref idx, ref result.A); break;
                            case 1:  FillAllStatData(groupsBits, data, ref idx, ref result.B); break;
                            case 2:  FillAllStatData(groupsBits, data, ref idx, ref result.C); break;
                            case 3:  FillAllStatData(groupsBits, data, ref idx, ref result.D); break;
                            case 4:  FillAllStatData(groupsBits, data, ref idx, ref result.E); break;
                            case 5:  FillAllStatData(groupsBits, data, ref idx, ref result.F); break;
                            case 6:  FillAllStatData(groupsBits, data, ref idx, ref result.G); break;
                            case 7:  FillAllStatData(groupsBits, data, ref idx, ref result.H); break;
                            case 8:  FillAllStatData(groupsBits, data, ref idx, ref result.I); break;
                            case 9:  FillAllStatData(groupsBits, data, ref idx, ref result.J); break;
                            case 10: FillAllStatData(groupsBits, data, ref idx, ref result.K); break;
                            case 11: FillAllStatData(groupsBits, data, ref idx, ref result.L); break;
                            default: throw new ArgumentException("unexpected axis");
                        }
                    }
                    catch
                    {
                        // A reply too short for the masks, or an axis bit above 11, lands here.
                        // The result is marked failed and the loop stops, leaving earlier axes
                        // filled and the failing axis possibly only partly filled.
                        result.IsParsedOK = false;
                        break;
                    }
                }
            }

            return result;
        }

        #endregion

        #region Private Members

        private readonly ControllerMessagesContainer _MessagesContainer;
        private readonly bool _MotorTempSupported;
        private readonly bool _64bitSupported;
        private readonly int _NumOfAxes;

        /// <summary>
        /// One row per group, in reply order, naming the mnemonic used to resolve each value;
        /// repeated names such as the three "Vel" entries share one conversion. Row lengths are 13,
        /// 10, 16, 17, 7, 16, 6, 7, 5 and 2, so all groups together give 99 values per axis, or 98
        /// without motor temperature. FillAllStatData assigns fields in this same order, so the
        /// rows and the assignments must change together.
        /// </summary>
        private static readonly string[][] GroupMnemonics = new string[][]
        {
            new string[]{ "MotorOn", "InjectType", "Pos", "Vel", "PosErr", "VelErr", "MotionStat", "ConFlt", "MotionReason", "StatReg", "LimitStat", "HomingStat", "DInPort", },
            new string[]{ "Vel", "Vel", "Vel", "MotorCurr", "ScheduleSet", "MotionSamples", "MotionSamples", "MotionSamples", "InTargetStat", "ComtStatus", },
            new string[]{ "ProgStat", "ProgStat", "ProgStat", "ProgStat", "ProgStat", "ProgStat", "ProgStat", "ProgStat",
                                 "ProgErr", "ProgErr", "ProgErr", "ProgErr", "ProgErr", "ProgErr", "ProgErr", "ProgErr", },
            new string[]{ "FifoStatus", "FifoStatus", "FifoStatus", "FifoStatus", "FifoStatus",
                                 "CNCAStatus", "CNCAStatus", "CNCAStatus", "CNCAStatus", "CNCAStatus", "CNCAStatus", "CNCAStatus", "CNCAStatus",
                                 "CNCAStatus", "CNCAStatus", "CNCAStatus", "CNCAStatus", },
            new string[]{ "CiStatus", "CiStatus", "CiStatus", "CiStatus", "CiStatus", "CiStatus", "CiStatus", },
            new string[]{ "Ia", "Ib", "Id", "Iq", "Va", "Vb", "Vc", "AInPort", "AInPort", "AInPort", "AInPort",
                                 "VBus", "VLogic", "PwrTemp", "MotorTemp", "Time", },
            new string[]{ "PosRef", "VelRef", "CurrRef", "dPosRef", "CNCAPosRef", "CNCAdPosRef", },
            new string[]{ "LockEn", "LockCntr", "LockVal", "EventOn", "EventCntr", "EventNextPos", "EventSelect", },
            new string[]{ "UserParam", "UserParam", "UserParam", "UserParam", "UserParam", },
            new string[]{ "DInPortHigh", "BoardTemp" },
        };

        /// <summary>
        /// Position of "MotorTemp" in row 5, used to skip that entry when the controller does not
        /// send it.
        /// </summary>
        private const int Group5MotorTempIdx = 14;

        #endregion

        #region Private helper functions

        /// <summary>
        /// Without 64-bit support, the raw integer is returned as a double. With it, the mnemonic's
        /// entry from the messages container and the raw value are passed to
        /// FloatHelper.ResolveFloatingPoint.
        /// </summary>
        private double Resolve(string mnemonic, long rawVal)
        {
            if (_64bitSupported)
            {
                return FloatHelper.ResolveFloatingPoint(_MessagesContainer.GetDataFromMnemonic(mnemonic), rawVal, _64bitSupported, false);
            }
            else
            {
                return rawVal;
            }
        }

        /// <summary>
        /// Reads the enabled groups for one axis in group order 0 to 9, starting at dataIdx; mask
        /// bits above 9 are ignored. The position is copied into a local because the local function
        /// R cannot capture a ref parameter, and it is written back at the end.
        /// </summary>
        private void FillAllStatData(bool[] groupsBits, List<long> data, ref int dataIdx, ref AllStatAxisData a)
        {
            var idx = dataIdx;

            // Resolves the next value with the given mnemonic and advances the shared position.
            double R(string gn)
            {
                return Resolve(gn, data[idx++]);
            }


            if (groupsBits[0])//Group 0 - General status
            {
                var T = GroupMnemonics[0];
                // t walks the mnemonic row in step with the field assignments below.
                var t = 0;

                a.MotorOn = R(T[t++]);
                a.InjectType = R(T[t++]);
                a.Pos = R(T[t++]);
                a.Vel_1 = R(T[t++]);
                a.PosErr = R(T[t++]);
                a.VelErr = R(T[t++]);
                a.MotionStat = R(T[t++]);
                a.ConFlt = R(T[t++]);
                a.MotionReason = R(T[t++]);
                a.StatReg = R(T[t++]);
                a.LimitStat = R(T[t++]);
                a.HomingStat = R(T[t++]);
                a.DInPort = R(T[t++]);
            }

            if (groupsBits[1])//Group 1 - General status
            {
                var T = GroupMnemonics[1];
                var t = 0;

                a.Vel_2 = R(T[t++]);
                a.Vel_3 = R(T[t++]);
                a.Vel_4 = R(T[t++]);
                a.MotorCurr = R(T[t++]);
                a.ScheduleSet = R(T[t++]);
                a.MotionSamples_1 = R(T[t++]);
                a.MotionSamples_2 = R(T[t++]);
                a.MotionSamples_3 = R(T[t++]);
                a.InTargetStat = R(T[t++]);
                a.ComtStatus_1 = R(T[t++]);
            }

            if (groupsBits[2])//Group 2 - Program status
            {
                var T = GroupMnemonics[2];
                var t = 0;

                a.ProgStat_1 = R(T[t++]);
                a.ProgStat_2 = R(T[t++]);
                a.ProgStat_3 = R(T[t++]);
                a.ProgStat_4 = R(T[t++]);
                a.ProgStat_5 = R(T[t++]);
                a.ProgStat_6 = R(T[t++]);
                a.ProgStat_7 = R(T[t++]);
                a.ProgStat_8 = R(T[t++]);

                //Group 2 - Program error
                a.ProgErr_1 = R(T[t++]);
                a.ProgErr_2 = R(T[t++]);
                a.ProgErr_3 = R(T[t++]);
                a.ProgErr_4 = R(T[t++]);
                a.ProgErr_5 = R(T[t++]);
                a.ProgErr_6 = R(T[t++]);
                a.ProgErr_7 = R(T[t++]);
                a.ProgErr_8 = R(T[t++]);
            }

            if (groupsBits[3])//Group 3 - Synchro registers
            {
                var T = GroupMnemonics[3];
                var t = 0;

                //Group 3 - Nodes
                a.FifoStatus_1 = R(T[t++]);
                a.FifoStatus_2 = R(T[t++]);
                a.FifoStatus_3 = R(T[t++]);
                a.FifoStatus_4 = R(T[t++]);
                a.FifoStatus_5 = R(T[t++]);

                //Group 3 - CNCs
                a.CNCAStatus_1 = R(T[t++]);
                a.CNCAStatus_2 = R(T[t++]);
                a.CNCAStatus_3 = R(T[t++]);
                a.CNCAStatus_4 = R(T[t++]);
                a.CNCAStatus_5 = R(T[t++]);
                a.CNCAStatus_6 = R(T[t++]);
                a.CNCAStatus_7 = R(T[t++]);
                a.CNCAStatus_8 = R(T[t++]);
                a.CNCAStatus_9 = R(T[t++]);
                a.CNCAStatus_10 = R(T[t++]);
                a.CNCAStatus_11 = R(T[t++]);
                a.CNCAStatus_12 = R(T[t++]);
            }

            if (groupsBits[4])//Group 4 - Cyclic Interpolation registers
            {
                var T = GroupMnemonics[4];
                var t = 0;

                a.CiStatus_1 = R(T[t++]);
                a.CiStatus_2 = R(T[t++]);
                a.CiStatus_3 = R(T[t++]);
                a.CiStatus_4 = R(T[t++]);
                a.CiStatus_5 = R(T[t++]);
                a.CiStatus_6 = R(T[t++]);
                a.CiStatus_7 = R(T[t++]);
            }

            if (groupsBits[5])//Group 5 - Board Status
            {
                var T = GroupMnemonics[5];
                var t = 0;

                a.Ia = R(T[t++]);
                a.Ib = R(T[t++]);
                a.Id = R(T[t++]);
                a.Iq = R(T[t++]);
                a.Va = R(T[t++]);
                a.Vb = R(T[t++]);
                a.Vc = R(T[t++]);
                a.AInPort_1 = R(T[t++]);
                a.AInPort_2 = R(T[t++]);
                a.AInPort_3 = R(T[t++]);
                a.AInPort_4 = R(T[t++]);
                a.VBus = R(T[t++]);
                a.VLogic = R(T[t++]);
                a.PwrTemp = R(T[t++]);
                // Without motor temperature the reply carries no value for it, so only the
                // mnemonic is skipped. The data position stays put, Time takes the next value, and
                // MotorTemp keeps whatever it held before.
                if (_MotorTempSupported)
                {
                    a.MotorTemp = R(T[t++]);
                }
                else
                {
                    t++;
                }
                a.Time = R(T[t++]);
            }

            if (groupsBits[6])//Group 6 - Motion Registers
            {
                var T = GroupMnemonics[6];
                var t = 0;

                a.PosRef = R(T[t++]);
                a.VelRef = R(T[t++]);
                a.CurrRef = R(T[t++]);
                a.dPosRef = R(T[t++]);
                a.CNCAPosRef = R(T[t++]);
                a.CNCAdPosRef = R(T[t++]);
            }

            if (groupsBits[7])//Group 7 - Position Lock and Position event registers
            {
                var T = GroupMnemonics[7];
                var t = 0;

                a.LockEn = R(T[t++]);
                a.LockCntr = R(T[t++]);
                a.LockVal = R(T[t++]);

                a.EventOn = R(T[t++]);
                a.EventCntr = R(T[t++]);
                a.EventNextPos = R(T[t++]);
                a.EventSelect = R(T[t++]);
            }

            if (groupsBits[8])//Group 8 - User program parameters
            {
                var T = GroupMnemonics[8];
                var t = 0;

                a.UserParam_1 = R(T[t++]);
                a.UserParam_2 = R(T[t++]);
                a.UserParam_3 = R(T[t++]);
                a.UserParam_4 = R(T[t++]);
                a.UserParam_5 = R(T[t++]);
            }

            if (groupsBits[9])//Group 9 - Status port 1
            {
                var T = GroupMnemonics[9];
                var t = 0;

                a.DInPortHigh = R(T[t++]);
                a.BoardTemp = R(T[t++]);
            }

            // Lets the next axis continue where this one stopped; if a read throws, this line is
            // never reached.
            dataIdx = idx;
        }

        /// <summary>
        /// Example: query "X[3]" with groups "1" selects axes A and B with group 0, so 26 values
        /// are resolved and rejoined with commas. The reply is returned unchanged when 64-bit
        /// values are not supported, when there is no parsable number between the first '[' and
        /// ']', when the groups text is not an integer, or on any error. Axes are bounded by the
        /// controller's axis count rather than by a passed count.
        /// </summary>
        internal string ResolveRawReply(string query, string groupsMaskStr, string reply)
        {
            if (!_64bitSupported)
            {
                return reply;
            }

            var openBracket = query.IndexOf('[');
            var closeBracket = query.IndexOf(']');
            if (openBracket < 0
                || !(closeBracket > openBracket)
                || !int.TryParse(query.Substring(openBracket + 1, (closeBracket - openBracket) - 1), out var axesMask))
            {
                return reply;
            }

            if (!int.TryParse(groupsMaskStr, out var groupsMask))
            {
                return reply;
            }

            // Both masks expand to 32 booleans with bit 0 first, as in ParseAllStatData.
            var axesBits = new BitArray(new int[] { axesMask }).Cast<bool>().ToArray();
            var groupsBits = new BitArray(new int[] { groupsMask }).Cast<bool>().ToArray();
            var numOfAxes = Math.Min(_NumOfAxes, axesBits.Length);

            var replyParts = reply.Split(',');
            var rawData = new List<long>(replyParts.Length);
            foreach (var part in replyParts)
            {
                long.TryParse(part, out var ul);
                rawData.Add(ul);
            }

            try
            {
                var idx = 0;
                var sb = new System.Text.StringBuilder(reply.Length);

                for (int axis = 0; axis < numOfAxes; axis++) //12 axes available
                {
                    if (axesBits[axis])
                    {
                        // Groups beyond the last table row are ignored, matching the ten groups
                        // FillAllStatData reads.
                        for (int group = 0; group < GroupMnemonics.Length && group < groupsBits.Length; group++)
                        {
                            if (groupsBits[group])
                            {
                                foreach (var item in GroupMnemonics[group])
                                {
                                    // Mirrors the skip in FillAllStatData, so both decoders
                                    // consume the same number of values.
                                    if (group == 5 && item == GroupMnemonics[5][Group5MotorTempIdx] && !_MotorTempSupported)
                                        continue;
                                    // Too few values throws here, and the catch returns the reply
                                    // as received. Values beyond the expected count are dropped
                                    // from the result.
                                    AppendResolved(sb, item, rawData[idx++]);
                                }
                            }
                        }
                    }
                }
                // Removes the comma left after the last value; if no value was selected, the
                // result is empty.
                if (sb.Length > 0 && sb[sb.Length - 1] == ',')
                    --sb.Length;

                return sb.ToString();
            }
            catch
            {
                return reply;
            }
        }

        /// <summary>
        /// Appends the resolved number followed by a separating comma.
        /// </summary>
        private void AppendResolved(System.Text.StringBuilder sb, string mnemonic, long rawVal)
        {
            sb.Append(Resolve(mnemonic, rawVal).ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(',');
        }

        #endregion
    }
}
