/*
 * Holds a parsed status snapshot. AllStatAxisData carries every status, position, current,
 * voltage, temperature and user-parameter field of one axis as a plain int. AllStatData pairs
 * twelve such axis records, A through L, with a flag that says whether parsing worked. Both are
 * mutable structs with public fields, so assigning or passing them by value copies every field.
 */
namespace SyvaZo.Shared
{
    /// <summary>
    /// Holds 99 int fields, about 396 bytes of data, so each copy of this struct moves all of them.
    /// </summary>
    public struct AllStatAxisData
    {
        public int MotorOn;
        public int InjectType;
        public int Pos;
        /// <summary>
        /// Names ending in _1, _2 and so on split one kind of value into numbered slots, such as
        /// four velocities or eight program states.
        /// </summary>
        public int Vel_1;
        public int PosErr;
        public int VelErr;
        public int MotionStat;
        public int ConFlt;
        public int MotionReason;
        public int StatReg;
        public int LimitStat;
        public int HomingStat;
        public int DInPort;
        public int Vel_2;
        public int Vel_3;
        public int Vel_4;
        public int MotorCurr;
        public int ScheduleSet;
        public int MotionSamples_1;
        public int MotionSamples_2;
        public int MotionSamples_3;
        public int InTargetStat;
        public int ComtStatus_1;
        public int ProgStat_1;
        public int ProgStat_2;
        public int ProgStat_3;
        public int ProgStat_4;
        public int ProgStat_5;
        public int ProgStat_6;
        public int ProgStat_7;
        public int ProgStat_8;
        public int ProgErr_1;
        public int ProgErr_2;
        public int ProgErr_3;
        public int ProgErr_4;
        public int ProgErr_5;
        public int ProgErr_6;
        public int ProgErr_7;
        public int ProgErr_8;
        public int FifoStatus_1;
        public int FifoStatus_2;
        public int FifoStatus_3;
        public int FifoStatus_4;
        public int FifoStatus_5;
        public int CNCAStatus_1;
        public int CNCAStatus_2;
        public int CNCAStatus_3;
        public int CNCAStatus_4;
        public int CNCAStatus_5;
        public int CNCAStatus_6;
        public int CNCAStatus_7;
        public int CNCAStatus_8;
        public int CNCAStatus_9;
        public int CNCAStatus_10;
        public int CNCAStatus_11;
        public int CNCAStatus_12;
        public int CiStatus_1;
        public int CiStatus_2;
        public int CiStatus_3;
        public int CiStatus_4;
        public int CiStatus_5;
        public int CiStatus_6;
        public int CiStatus_7;
        public int Ia;
        public int Ib;
        public int Id;
        public int Iq;
        public int Va;
        public int Vb;
        public int Vc;
        public int AInPort_1;
        public int AInPort_2;
        public int AInPort_3;
        public int AInPort_4;
        public int VBus;
        public int VLogic;
        public int PwrTemp;
        public int MotorTemp;
        public int Time;
        public int PosRef;
        public int VelRef;
        public int CurrRef;
        public int dPosRef;
        public int CNCAPosRef;
        public int CNCAdPosRef;
        public int LockEn;
        public int LockCntr;
        public int LockVal;
        public int EventOn;
        public int EventCntr;
        public int EventNextPos;
        public int EventSelect;
        public int UserParam_1;
        public int UserParam_2;
        public int UserParam_3;
        public int UserParam_4;
        public int UserParam_5;
        public int DInPortHigh;
        public int BoardTemp;
    }

    /// <summary>
    /// Embeds twelve axis structs by value, about 4.7 KB in all, so pass it by ref or use it in
    /// place when a copy is not wanted.
    /// </summary>
    public struct AllStatData
    {
        /// <summary>
        /// In a default-constructed instance this is false and every axis field is 0, so check it
        /// before reading the axis data.
        /// </summary>
        public bool IsParsedOK;
        public AllStatAxisData A;
        public AllStatAxisData B;
        public AllStatAxisData C;
        public AllStatAxisData D;
        public AllStatAxisData E;
        public AllStatAxisData F;
        public AllStatAxisData G;
        public AllStatAxisData H;
        public AllStatAxisData I;
        public AllStatAxisData J;
        public AllStatAxisData K;
        public AllStatAxisData L;
    }
}
