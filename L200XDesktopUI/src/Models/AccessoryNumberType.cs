/*
 * Names the accessory kinds, numbered from 1: None is 1, PRM 2, Bioblock 3.
 */
namespace L200XDesktopUI.Models
{
    public enum AccessoryNumberType
    {
        None = 1,
        PRM,
        Bioblock
    }
}
