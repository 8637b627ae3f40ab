/*
 * Holds one parsed AllStat snapshot as plain value structs. AllStatAxisData has one double per
 * status item for a single axis. AllStatData carries an IsParsedOK flag plus one such struct for
 * each axis A to L. Because they are structs, each copy is independent. A default AllStatData has
 * every value zero and IsParsedOK false, so the flag must be checked before the zeros are trusted.
 */
namespace SyvaZo.Shared
{
    /// <summary>
    /// Every field is a double, including ones named as registers or ports, so bit tests need a
    /// cast to an integer type first.
    /// </summary>
    public struct AllStatAxisData
    {
        public double MotorOn;
        public double InjectType;
        public double Pos;
        /// <summary>
        /// Numbered names such as Vel_1 to Vel_4 are separate fields, not an array, so code that
        /// fills them has to name each one.
        /// </summary>
        public double Vel_1;
        public double PosErr;
        public double VelErr;
        public double MotionStat;
        public double ConFlt;
        public double MotionReason;
        public double StatReg;
        public double LimitStat;
        public double HomingStat;
        public double DInPort;
        public double Vel_2;
        public double Vel_3;
        public double Vel_4;
        public double MotorCurr;
        public double ScheduleSet;
        public double MotionSamples_1;
        public double MotionSamples_2;
        public double MotionSamples_3;
        public double InTargetStat;
        public double ComtStatus_1;
        /// <summary>
        /// ProgStat_1 to _8 and ProgErr_1 to _8 are two parallel sets of eight fields.
        /// </summary>
        public double ProgStat_1;
        public double ProgStat_2;
        public double ProgStat_3;
        public double ProgStat_4;
        public double ProgStat_5;
        public double ProgStat_6;
        public double ProgStat_7;
        public double ProgStat_8;
        public double ProgErr_1;
        public double ProgErr_2;
        public double ProgErr_3;
        public double ProgErr_4;
        public double ProgErr_5;
        public double ProgErr_6;
        public double ProgErr_7;
        public double ProgErr_8;

        /// <summary>
        /// C# structs default to sequential layout, so declaration order is also memory order;
        /// reordering changes any positional or interop mapping.
        /// </summary>
        public double FifoStatus_1;
        public double FifoStatus_2;
        public double FifoStatus_3;
        public double FifoStatus_4;
        public double FifoStatus_5;

        public double CNCAStatus_1;
        public double CNCAStatus_2;
        public double CNCAStatus_3;
        public double CNCAStatus_4;
        public double CNCAStatus_5;
        public double CNCAStatus_6;
        public double CNCAStatus_7;
        public double CNCAStatus_8;
        public double CNCAStatus_9;
        public double CNCAStatus_10;
        public double CNCAStatus_11;
        public double CNCAStatus_12;

        public double CiStatus_1;
        public double CiStatus_2;
        public double CiStatus_3;
        public double CiStatus_4;
        public double CiStatus_5;
        public double CiStatus_6;
        public double CiStatus_7;

        public double Ia;
        public double Ib;
        public double Id;
        public double Iq;
        public double Va;
        public double Vb;
        public double Vc;
        public double AInPort_1;
        public double AInPort_2;
        public double AInPort_3;
        public double AInPort_4;
        public double VBus;
        public double VLogic;
        public double PwrTemp;
        public double MotorTemp;

        public double Time;
        public double PosRef;
        public double VelRef;
        public double CurrRef;

        public double dPosRef;
        public double CNCAPosRef;
        public double CNCAdPosRef;
        public double LockEn;
        public double LockCntr;
        public double LockVal;
        public double EventOn;
        public double EventCntr;
        public double EventNextPos;
        public double EventSelect;
        public double UserParam_1;
        public double UserParam_2;
        public double UserParam_3;
        public double UserParam_4;
        public double UserParam_5;
        public double DInPortHigh;
        public double BoardTemp;
    }

    /// <summary>
    /// Twelve axis structs of 99 doubles each come to about 9.5 KB, all of it copied on every pass
    /// by value or assignment.
    /// </summary>
    public struct AllStatData
    {
        /// <summary>
        /// False in default(AllStatData).
        /// </summary>
        public bool IsParsedOK;
        /// <summary>
        /// One named field per axis letter rather than an array, so code choosing an axis by number
        /// must map 0 to A, 1 to B and so on by hand.
        /// </summary>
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
