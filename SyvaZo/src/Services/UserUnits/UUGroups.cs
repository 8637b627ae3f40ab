/*
 * Numbers the four user-unit groups 0 to 3, in declaration order.
 */
namespace SyvaZo.Services.UserUnits
{
    public enum UUGroups
    {
        Pos = 0,
        Vel = 1,
        Acc = 2,
        Frc = 3,
    }
}
