/*
 * Turns a comma-separated status reply into per-axis field values in an AllStatData.
 * ParseAllStatData first converts the reply into a flat list of integers. It then walks the axes
 * selected by a bit mask in ascending order, and for each one FillAllStatData reads the fields of
 * every group selected by a second mask, in a fixed group order. Both methods share one running
 * read position, so the reply must hold exactly the axes and groups the masks name, in that order.
 * The feature mask given at construction decides whether one extra debug-group value is read per
 * axis.
 */
using System;
using System.Collections;
using System.Linq;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    /// <summary>
    /// The feature mask is its only state, so one instance can parse any number of replies with
    /// different axis and group masks.
    /// </summary>
    public class AllStatInterpreter
    {
        /// <summary>
        /// Set once in the constructor. Only bit 6 (value 64) is tested, to decide whether the
        /// debug group carries a motor temperature value. If it doesn't match the layout of the
        /// reply, every value after that point is read one slot off.
        /// </summary>
        private readonly int _FeaturesMask;

        public AllStatInterpreter(int newFeatures)
        {
            _FeaturesMask = newFeatures;
        }

        /// <summary>
        /// Parsing stops at the first axis whose fields can't be read, sets IsParsedOK to false and
        /// returns; fields already written stay in the result. Extra values beyond what the masks
        /// call for are ignored, since the reply's length is never checked against the masks.
        /// Example: axesMask 5 (axes 0 and 2) with groupsMask 3 (fast and slow groups, 13 + 10
        /// values) reads data[0..22] into A and data[23..45] into C.
        /// </summary>
        public AllStatData ParseAllStatData(int axesMask, int numOfAxes, int groupsMask, string allStatReply)
        {
            AllStatData parsedStat = new AllStatData {IsParsedOK = true};
            // A BitArray built over one int gives 32 flags, bit 0 first, so updatedAxes[i] is true
            // when bit i of axesMask is set.
            bool[] updatedAxes = new BitArray(new[] { axesMask }).Cast<bool>().Select(bit => bit).ToArray();
            // Clamps numOfAxes to the 32 flags. A count of zero or below reads nothing and returns
            // with IsParsedOK still true.
            numOfAxes = Math.Min(numOfAxes, updatedAxes.Length);
            // Only flags 0 to 9 of the group mask are used; higher bits are ignored.
            bool[] groupsBits = new BitArray(new[] {groupsMask}).Cast<bool>().Select(bit => bit).ToArray();
            //Common order for all axes.
            string[] allStat = allStatReply.Split(',');
            System.Collections.Generic.List<int> data = new System.Collections.Generic.List<int>();
            foreach (string s in allStat)
            {
                // A field that isn't an integer becomes 0 but still takes a slot, so later
                // positions stay aligned. This includes the single empty field of an empty reply
                // and the field after a trailing comma.
                int.TryParse(s, out int val);
                data.Add(val);
            }

            // The read position is shared across all axes: each selected axis continues where the
            // previous one stopped, and unselected axes consume nothing.
            int dataIdx = 0;
            for (int axisIdx = 0; axisIdx < numOfAxes; axisIdx++)
            {
                if (updatedAxes[axisIdx])
                {
                    try
                    {
                        // Only axes 0 to 11 have a target field. A set bit for axis 12 or above,
                        // within numOfAxes, reaches the default case, whose exception is caught
                        // below and ends parsing as a failure.
                        switch (axisIdx)
                        {
                            case 0:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.A);
                                break;
                            case 1:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.B);
                                break;
                            case 2:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.C);
                                break;
                            case 3:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.D);
                                break;
                            case 4:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.E);
                                break;
                            case 5:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.F);
                                break;
                            case 6:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.G);
                                break;
                            case 7:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.H);
                                break;
                            case 8:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.I);
                                break;
                            case 9:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.J);
                                break;
                            case 10:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.K);
                                break;
                            case 11:
                                FillAllStatData(groupsBits, data, ref dataIdx, ref parsedStat.L);
                                break;
                            default:
                                throw new ArgumentException("unexpected axis");
                        }
                    }
                    catch
                    {
                        // Catches both the unexpected-axis exception and the index-out-of-range
                        // exception raised by reading past the end of the data.
                        parsedStat.IsParsedOK = false;
                        // This break leaves the axis loop, not just the switch, so no later axis
                        // is parsed.
                        break;
                    }
                }
            }

            return parsedStat;
        }

        /// <summary>
        /// Reads the selected groups for one axis, moving dataIdx past every value it consumes.
        /// Groups are taken in bit order 0 to 9, and each group's fields in a fixed order that must
        /// match the reply's layout. Writes go straight into the ref target, so a throw partway
        /// through leaves the earlier fields set.
        /// </summary>
        private void FillAllStatData(bool[] groupsBits, System.Collections.Generic.List<int> data, ref int dataIdx,
            ref AllStatAxisData axisStat)
        {
            // Fast group: 13 values.
            if (groupsBits[0])       //ALLSTAT_FAST_GROUP
            {
                axisStat.MotorOn = data[dataIdx++];
                axisStat.InjectType = data[dataIdx++];
                axisStat.Pos = data[dataIdx++];
                axisStat.Vel_1 = data[dataIdx++];
                axisStat.PosErr = data[dataIdx++];
                axisStat.VelErr = data[dataIdx++];
                axisStat.MotionStat = data[dataIdx++];
                axisStat.ConFlt = data[dataIdx++];
                axisStat.MotionReason = data[dataIdx++];
                axisStat.StatReg = data[dataIdx++];
                axisStat.LimitStat = data[dataIdx++];
                axisStat.HomingStat = data[dataIdx++];
                axisStat.DInPort = data[dataIdx++];
            }

            // Slow group: 10 values.
            if (groupsBits[1])      //ALLSTAT_SLOW_GROUP
            {
                axisStat.Vel_2 = data[dataIdx++];
                axisStat.Vel_3 = data[dataIdx++];
                axisStat.Vel_4 = data[dataIdx++];
                axisStat.MotorCurr = data[dataIdx++];
                axisStat.ScheduleSet = data[dataIdx++];
                axisStat.MotionSamples_1 = data[dataIdx++];
                axisStat.MotionSamples_2 = data[dataIdx++];
                axisStat.MotionSamples_3 = data[dataIdx++];
                axisStat.InTargetStat = data[dataIdx++];
                axisStat.ComtStatus_1 = data[dataIdx++];
            }

            // Program group: 16 values, eight status entries followed by eight error entries.
            if (groupsBits[2])      //ALLSTAT_PROGRAM_GROUP
            {
                axisStat.ProgStat_1 = data[dataIdx++];
                axisStat.ProgStat_2 = data[dataIdx++];
                axisStat.ProgStat_3 = data[dataIdx++];
                axisStat.ProgStat_4 = data[dataIdx++];
                axisStat.ProgStat_5 = data[dataIdx++];
                axisStat.ProgStat_6 = data[dataIdx++];
                axisStat.ProgStat_7 = data[dataIdx++];
                axisStat.ProgStat_8 = data[dataIdx++];
                axisStat.ProgErr_1 = data[dataIdx++];
                axisStat.ProgErr_2 = data[dataIdx++];
                axisStat.ProgErr_3 = data[dataIdx++];
                axisStat.ProgErr_4 = data[dataIdx++];
                axisStat.ProgErr_5 = data[dataIdx++];
                axisStat.ProgErr_6 = data[dataIdx++];
                axisStat.ProgErr_7 = data[dataIdx++];
                axisStat.ProgErr_8 = data[dataIdx++];
            }

            // 17 values: five FIFO entries, then twelve CNCA entries.
            if (groupsBits[3])      //ALLSTAT_MULTI_GROUP
            {
                axisStat.FifoStatus_1 = data[dataIdx++];
                axisStat.FifoStatus_2 = data[dataIdx++];
                axisStat.FifoStatus_3 = data[dataIdx++];
                axisStat.FifoStatus_4 = data[dataIdx++];
                axisStat.FifoStatus_5 = data[dataIdx++];
                axisStat.CNCAStatus_1 = data[dataIdx++];
                axisStat.CNCAStatus_2 = data[dataIdx++];
                axisStat.CNCAStatus_3 = data[dataIdx++];
                axisStat.CNCAStatus_4 = data[dataIdx++];
                axisStat.CNCAStatus_5 = data[dataIdx++];
                axisStat.CNCAStatus_6 = data[dataIdx++];
                axisStat.CNCAStatus_7 = data[dataIdx++];
                axisStat.CNCAStatus_8 = data[dataIdx++];
                axisStat.CNCAStatus_9 = data[dataIdx++];
                axisStat.CNCAStatus_10 = data[dataIdx++];
                axisStat.CNCAStatus_11 = data[dataIdx++];
                axisStat.CNCAStatus_12 = data[dataIdx++];
            }

            // 7 values.
            if (groupsBits[4])      //ALLSTAT_CommtStatus_1_GROUP
            {
                axisStat.CiStatus_1 = data[dataIdx++];
                axisStat.CiStatus_2 = data[dataIdx++];
                axisStat.CiStatus_3 = data[dataIdx++];
                axisStat.CiStatus_4 = data[dataIdx++];
                axisStat.CiStatus_5 = data[dataIdx++];
                axisStat.CiStatus_6 = data[dataIdx++];
                axisStat.CiStatus_7 = data[dataIdx++];
            }

            // 15 values, or 16 when bit 6 of the feature mask is set.
            if (groupsBits[5])      //ALLSTAT_DEBUG_GROUP
            {
                axisStat.Ia = data[dataIdx++];
                axisStat.Ib = data[dataIdx++];
                axisStat.Id = data[dataIdx++];
                axisStat.Iq = data[dataIdx++];
                axisStat.Va = data[dataIdx++];
                axisStat.Vb = data[dataIdx++];
                axisStat.Vc = data[dataIdx++];
                axisStat.AInPort_1 = data[dataIdx++];
                axisStat.AInPort_2 = data[dataIdx++];
                axisStat.AInPort_3 = data[dataIdx++];
                axisStat.AInPort_4 = data[dataIdx++];
                axisStat.VBus = data[dataIdx++];
                axisStat.VLogic = data[dataIdx++];
                axisStat.PwrTemp = data[dataIdx++];
                // The optional motor temperature sits between PwrTemp and Time, so without it Time
                // takes the slot it would have used.
                if ((_FeaturesMask & 64) > 0)
                {
                    axisStat.MotorTemp = data[dataIdx++];
                }
                axisStat.Time = data[dataIdx++];
            }

            // 6 values.
            if (groupsBits[6])  //ALLSTAT_REF_GROUP
            {
                axisStat.PosRef = data[dataIdx++];
                axisStat.VelRef = data[dataIdx++];
                axisStat.CurrRef = data[dataIdx++];
                axisStat.dPosRef = data[dataIdx++];
                axisStat.CNCAPosRef = data[dataIdx++];
                axisStat.CNCAdPosRef = data[dataIdx++];
            }
            // 7 values.
            if (groupsBits[7])  //ALLSTAT_LOCK_GROUP
            {
                axisStat.LockEn = data[dataIdx++];
                axisStat.LockCntr = data[dataIdx++];
                axisStat.LockVal = data[dataIdx++];
                axisStat.EventOn = data[dataIdx++];
                axisStat.EventCntr = data[dataIdx++];
                axisStat.EventNextPos = data[dataIdx++];
                axisStat.EventSelect = data[dataIdx++];
            }

            // 5 values.
            if (groupsBits[8])  //ALLSTAT_USER_PARAM_GROUP
            {
                axisStat.UserParam_1 = data[dataIdx++];
                axisStat.UserParam_2 = data[dataIdx++];
                axisStat.UserParam_3 = data[dataIdx++];
                axisStat.UserParam_4 = data[dataIdx++];
                axisStat.UserParam_5 = data[dataIdx++];
            }

            // 2 values. This is the last group, so a mask with every one of bits 0 to 9 set takes
            // 98 values per axis, or 99 with motor temperature.
            if (groupsBits[9])  //ALLSTAT_GROUP_HighDigIn
            {
                axisStat.DInPortHigh = data[dataIdx++];
                axisStat.BoardTemp = data[dataIdx++];
            }
        }
    }
}
