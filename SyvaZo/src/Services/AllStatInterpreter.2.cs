/*
 * Decodes a comma-separated status reply from the controller into per-axis records.
 * ParseAllStatData turns the text into a flat list of integers and walks the enabled axes in index
 * order, passing each one to FillAllStatData with a shared read cursor. FillAllStatData copies a
 * fixed sequence of fields for every group enabled in the groups mask. The reply must therefore
 * list values axis by axis and, within an axis, group by group in that same order. The features
 * mask given to the constructor decides whether one optional field is present, which shifts every
 * later position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SyvaZo.Shared;

namespace SyvaZo.Services {
    public class AllStatInterpreter
    {
        /// <summary>
        /// Stores the feature bits once, and every axis and group parsed by this instance reads
        /// them. A reply from a controller with different features needs a new instance.
        /// </summary>
        public AllStatInterpreter(int newFeatures)
        {
            _FeaturesMask = newFeatures;
        }

        /// <summary>
        /// Returns a record whose IsParsedOK stays true only when every enabled axis found all its
        /// values. Bit n of axesMask enables axis n, where 0 to 11 fill A to L, and bit g of
        /// groupsMask enables group g (0 to 9). Disabled axes consume no values.
        /// </summary>
        public AllStatData ParseAllStatData(int axesMask, int numOfAxes, int groupsMask, string allStatReply) {
            AllStatData ret = new AllStatData() { IsParsedOK = true };

            // A BitArray built from one int yields 32 flags, lowest bit first. For example,
            // axesMask 5 (binary 101) gives true, false, true, then false for the rest.
            bool[] axesSelector = new BitArray(new[] { axesMask }).Cast<bool>().Select(bit => bit).ToArray();
            // The selector always has 32 entries, so this caps numOfAxes at 32. Indexes above 11
            // reach the default case of the switch below.
            numOfAxes = Math.Min(numOfAxes, axesSelector.Length); //data may contain up to 12 axes. In Base mode (As8000 / AGM800) - drop the extra axes
            // This also always has 32 entries, so FillAllStatData can read groupsBits[0] to [9]
            // without a bounds check.
            bool[] groupsSelector = new BitArray(new[] { groupsMask }).Cast<bool>().Select(bit => bit).ToArray();
            // A null reply throws here, before any try block, so the caller gets the exception
            // rather than IsParsedOK false.
            string[] splitStrings = allStatReply.Split(',');
            List<int> allStatData = new List<int>();
            foreach (string splitString in splitStrings) {
                // A field that fails to parse, including an empty one, becomes 0 and still takes
                // its slot, so later fields keep their positions.
                int.TryParse(splitString, out int dataElement);
                allStatData.Add(dataElement);
            }

            // This is a single cursor into allStatData shared by all axes. Each FillAllStatData
            // call moves it past the values it consumed, so when B is off, C's values start right
            // after A's. Example: axesMask 5 with groupsMask 3 reads indexes 0 to 22 for A (13 +
            // 10 values) and 23 to 45 for C.
            int dataIdx = 0;
            for (int axisIdx = 0; axisIdx < numOfAxes; axisIdx++) {
                if (!axesSelector[axisIdx]) {
                    continue; //The axis is OFF - no info...
                }
                // A reply shorter than the masks require makes the list indexer throw inside
                // FillAllStatData. That, or an enabled axis above 11, ends parsing with IsParsedOK
                // false, and any fields already filled are kept.
                try {
                    // Each case passes the matching field by ref, so the fill writes straight into
                    // ret.
                    switch (axisIdx) {
                        case 0: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.A); break;
                        case 1: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.B); break;
                        case 2: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.C); break;
                        case 3: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.D); break;
                        case 4: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.E); break;
                        case 5: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.F); break;
                        case 6: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.G); break;
                        case 7: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.H); break;
                        case 8: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.I); break;
                        case 9: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.J); break;
                        case 10: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.K); break;
                        case 11: FillAllStatData(groupsSelector, allStatData, ref dataIdx, ref ret.L); break;
                        default:
                            throw new ArgumentException("unexpected axis");
                    }
                } catch {
                    ret.IsParsedOK = false;
                    break; //nothing to do...
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the groups in fixed order from 0 to 9 and advances dataIdx once per value, leaving
        /// it on the first value of the next axis. The values per group are 13, 10, 16, 17, 7, 15
        /// or 16, 6, 7, 5 and 2.
        /// </summary>
        private void FillAllStatData(bool[] groupsBits, List<int> data, ref int dataIdx, ref AllStatAxisData axisStat) {
            if (groupsBits[0] == true) {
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
            if (groupsBits[1] == true) {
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
            if (groupsBits[2] == true) {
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
            if (groupsBits[3] == true) {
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
            if (groupsBits[4] == true) {
                axisStat.CiStatus_1 = data[dataIdx++];
                axisStat.CiStatus_2 = data[dataIdx++];
                axisStat.CiStatus_3 = data[dataIdx++];
                axisStat.CiStatus_4 = data[dataIdx++];
                axisStat.CiStatus_5 = data[dataIdx++];
                axisStat.CiStatus_6 = data[dataIdx++];
                axisStat.CiStatus_7 = data[dataIdx++];
            }
            if (groupsBits[5] == true) {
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
                // Bit 6 (value 64) of the features mask adds one value before Time. With that bit
                // clear, Time is read from the slot MotorTemp would take, so the mask must match
                // the controller that produced the reply.
                if ((0 < (_FeaturesMask & 64))) {
                    axisStat.MotorTemp = data[dataIdx++];
                }

                axisStat.Time = data[dataIdx++];
            }
            if (groupsBits[6] == true) {
                axisStat.PosRef = data[dataIdx++];
                axisStat.VelRef = data[dataIdx++];
                axisStat.CurrRef = data[dataIdx++];
                axisStat.dPosRef = data[dataIdx++];
                axisStat.CNCAPosRef = data[dataIdx++];
                axisStat.CNCAdPosRef = data[dataIdx++];
            }
            if (groupsBits[7] == true) {
                axisStat.LockEn = data[dataIdx++];
                axisStat.LockCntr = data[dataIdx++];
                axisStat.LockVal = data[dataIdx++];
                axisStat.EventOn = data[dataIdx++];
                axisStat.EventCntr = data[dataIdx++];
                axisStat.EventNextPos = data[dataIdx++];
                axisStat.EventSelect = data[dataIdx++];
            }

            if (groupsBits[8] == true) {
                axisStat.UserParam_1 = data[dataIdx++];
                axisStat.UserParam_2 = data[dataIdx++];
                axisStat.UserParam_3 = data[dataIdx++];
                axisStat.UserParam_4 = data[dataIdx++];
                axisStat.UserParam_5 = data[dataIdx++];
            }

            if (groupsBits[9] == true) {
                axisStat.DInPortHigh = data[dataIdx++];
                axisStat.BoardTemp = data[dataIdx++];
            }
        }

        /// <summary>
        /// Set only in the constructor, and this class tests only its bit 6.
        /// </summary>
        readonly int _FeaturesMask;
    }
}
