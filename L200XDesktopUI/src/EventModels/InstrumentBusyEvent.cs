/*
 * Event whose IsBusy field reports whether the instrument is busy.
 */
namespace L200XDesktopUI.EventModels
{
    public class InstrumentBusyEvent
    {
        public bool IsBusy;
    }
}
