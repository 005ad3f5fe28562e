/*
 * Event with no data, used only as a signal by its type.
 */
namespace L200XDesktopUI.EventModels
{
    public class InstrumentConfigurationChangedEvent
    {
    }
}
