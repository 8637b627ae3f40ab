/*
 * User-unit groups numbered 0 to 3 in declared order, with Pos as the default.
 */
namespace SyvaZo.Services.UserUnits
{
    public enum UUGroups:int
    {
        Pos, Vel, Acc, Frc
    }
}
