/*
 * Holds one axis's status snapshot as plain int fields, and AllStatData holds twelve of these, one
 * per axis A to L. Numbered groups such as ProgStat_1 to ProgStat_8 or CNCAStatus_1 to
 * CNCAStatus_12 are separate fields rather than arrays. As a result the struct holds no references
 * and is copied whole on assignment. The struct itself applies no scaling, conversion or checking
 * to any value. A default instance has every field zero.
 */

namespace SyvaZo.Shared
{
    public struct AllStatAxisData
    {
        public int MotorOn;      //motor off/on status
        public int InjectType;     //current injection type

        /// <summary>
        /// Pos, Vel_1, PosErr and VelErr are signed ints, so negative values fit, and no units are
        /// attached at this level.
        /// </summary>
        public int Pos;
        /// <summary>
        /// Vel_1 is the first of four velocity readings; Vel_2 to Vel_4 come later, after DInPort.
        /// </summary>
        public int Vel_1;
        public int PosErr;
        public int VelErr;
        public int MotionStat;
        public int ConFlt;
        public int MotionReason;
        public int StatReg;

        public int LimitStat;      //limit state indicators
        public int HomingStat;                 //homing state indicators

        public int DInPort;      //digital (TTL) inputs bit port

        public int Vel_2;   //controller dependant (have 4 velocity measurements) could be velocity at encoder, flipped velocity, at clock etc.
        public int Vel_3;
        public int Vel_4;

        public int MotorCurr;    //approximate motor current 

        public int ScheduleSet;

        public int MotionSamples_1;				//number of samples left to reach target segment (same as smpl left for point to point)
        public int MotionSamples_2;				//controller dependant (have 2 motion samples measurements). mostly used for contouring motion control.
        public int MotionSamples_3;				//controller dependant (have 3 motion samples measurements). mostly used for contouring motion control.

        public int InTargetStat;

        public int ComtStatus_1;

        /// <summary>
        /// ProgStat_1 to ProgStat_8 and ProgErr_1 to ProgErr_8 form two runs of eight separate
        /// fields with matching numbers.
        /// </summary>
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

        /// <summary>
        /// Five FifoStatus fields, numbered 1 to 5, each kept as its own int.
        /// </summary>
        public int FifoStatus_1;
        public int FifoStatus_2;
        public int FifoStatus_3;
        public int FifoStatus_4;
        public int FifoStatus_5;

        /// <summary>
        /// Twelve CNCAStatus fields, numbered 1 to 12; a default struct has all of them zero.
        /// </summary>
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
							
        /// <summary>
        /// Ia to Vc are held as raw ints with no scaling applied in this struct.
        /// </summary>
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

        /// <summary>
        /// Reference values sit next to the measured ones above but are separate fields, so a
        /// snapshot carries both side by side.
        /// </summary>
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

        /// <summary>
        /// Five numbered user parameters stored as plain ints.
        /// </summary>
        public int UserParam_1;
        public int UserParam_2;
        public int UserParam_3;
        public int UserParam_4;
        public int UserParam_5;

        public int DInPortHigh;

        public int BoardTemp;
    }
}
