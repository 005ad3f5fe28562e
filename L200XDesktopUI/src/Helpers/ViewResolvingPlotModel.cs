/*
 * Extends the OxyPlot PlotModel so it can move between plot views. When the type loads, reflection
 * finds the base class's private final method ending in AttachPlotView. The explicit
 * AttachPlotView then calls that method, first detaching with null when a different view is
 * already attached.
 */
using OxyPlot;
using System.Linq;
using System.Reflection;

namespace L200XDesktopUI.Helpers
{
    public class ViewResolvingPlotModel : PlotModel, IPlotModel
    {
        private static readonly System.Type BaseType = typeof(ViewResolvingPlotModel).BaseType;
        private static readonly MethodInfo BaseAttachMethod =
            BaseType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(methodInfo => methodInfo.IsFinal && methodInfo.IsPrivate)
                    .Where(methodInfo => methodInfo.Name.EndsWith("AttachPlotView")).FirstOrDefault();

        void IPlotModel.AttachPlotView(IPlotView plotView)
        {
            if( null != plotView
                && null != PlotView
                && !PlotView.Equals(plotView)
                )
            {
                // Passing null detaches the current view before the new one is attached.
                BaseAttachMethod.Invoke(this, new object[] { null });
                BaseAttachMethod.Invoke(this, new object[] { plotView });
            }
            else
            {
                BaseAttachMethod.Invoke(this, new object[] { plotView });
            }
        }
    }
}
