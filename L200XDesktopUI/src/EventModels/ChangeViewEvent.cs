/*
 * Names the views to switch to; the event carries the target view.
 */
namespace L200XDesktopUI.EventModels
{
    public enum ViewType
    {
        Home,
        Config,
        Process,
        Background,
        LiveData,
        Offload,
        ViewFile
    }

    public class ChangeViewEvent
    {
        public ViewType ChangeToView;
    }
}
