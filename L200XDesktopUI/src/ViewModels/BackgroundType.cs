/*
 * Names the three kinds of source for background data.
 */
namespace L200XDesktopUI.ViewModels
{
    public enum BackgroundType
    {
        RBNFile,
        BGTFile,
        DataRecord
    }
}
