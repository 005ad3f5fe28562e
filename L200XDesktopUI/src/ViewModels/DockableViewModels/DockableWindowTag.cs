/*
 * Tags for the dockable windows. UNDEFINED is set to 99, apart from the others, which run 0–11.
 */
namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    public enum DockableWindowTag
    {
        PSD,
        TOTAL_CONCENTRATION,
        MEAN_SIZE,
        OPTICAL_TRANSMISSION,
        DEPTH,
        TEMPERATURE,
        EXTERNAL_SENSOR_1,
        EXTERNAL_SENSOR_2,
        EXTERNAL_SENSOR_3,
        NUMERIC_VALUES,
        RING_VALUES,
        VSF,
        UNDEFINED = 99
    }
}
