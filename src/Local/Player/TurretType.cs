/*
 * Names four turret kinds as constants of one enum type.
 */
namespace OverThrust.Local.Player
{
    public enum TurretType
    {
        MachineGun,
        Shotgun,
        Sniper,
        Pistol
    }
}
