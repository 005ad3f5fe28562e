/*
 * Draws a line series in three clipped passes along the screen X axis. The first pass draws the
 * whole line in light gray. The second pass paints the part between MinLimit and MaxLimit in the
 * series colour. The third pass repaints the part right of MaxLimit in gray. The limits are X data
 * values, so only horizontal position picks the colour. Markers follow the same three passes.
 */
using System.Collections.Generic;
using OxyPlot.Wpf;

namespace OxyPlot.Series
{
    /// <summary>
    /// Represents a custom two color line series
    /// </summary>
    public class CustomTwoColorLineSeries : LineSeries
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTwoColorLineSeries"/> class.
        /// </summary>
        public CustomTwoColorLineSeries()
        {
            // With infinite limits, the clamping in RenderLine pins the colour band to the full
            // plot width, provided the axis transform keeps the infinities' signs.
            MinLimit = double.NegativeInfinity;
            MaxLimit = double.PositiveInfinity;
        }

        /// <summary>
        /// Gets or sets the minimum limit.
        /// </summary>
        public double MinLimit { get; set; }

        /// <summary>
        /// Gets or sets the max limit. 
        /// </summary>
        public double MaxLimit { get; set; }

        protected override void RenderLine(
            IRenderContext rc,
            OxyRect clippingRect,
            IList<ScreenPoint> pointsToRender)
        {
            // The checks below clamp both limits into the plot's horizontal extent.
            double rightX = clippingRect.Right;
            double leftX = clippingRect.Left;
            // The limits go through the X axis transform into screen coordinates, so Y values play
            // no part in the colouring.
            double min = XAxis.Transform(MinLimit);
            double max = XAxis.Transform(MaxLimit);

            if (min < leftX)
            {
                min = leftX;
            }

            if (min > rightX)
            {
                min = rightX;
            }

            if (max < leftX)
            {
                max = leftX;
            }

            if (max > rightX)
            {
                max = rightX;
            }

            // Inverted limits give a zero-width band. For example, with a clip from 50 to 450, min
            // at 300 and max at 200, max becomes 300 and the whole line stays gray.
            if (max < min)
            {
                max = min;
            }

            // The first pass covers the full plot area and acts as a gray background that later
            // passes paint over. The left of min stays gray from this pass. The minimum segment
            // length is squared because DrawClippedLine takes a squared distance.
            var newClipping = new OxyRect(clippingRect.Left, clippingRect.Top, clippingRect.Width, clippingRect.Height);
            rc.DrawClippedLine(
                newClipping,
                pointsToRender,
                MinimumSegmentLength * MinimumSegmentLength,
                OxyColors.LightGray,
                StrokeThickness,
                Dashes,
                LineJoin,
                false);

            // When any marker type is set, the markers are drawn as size-2 circles whatever type
            // was chosen.
            if (MarkerType != MarkerType.None)
            {
                rc.DrawMarkers(pointsToRender, newClipping, MarkerType.Circle, null, 2, OxyColors.LightGray, OxyColors.LightGray, 1);
            }

            // The coloured band runs from min to max. For example, with min at 120 and max at 380,
            // it is drawn at x 120 with width 260.
            newClipping = new OxyRect(min, clippingRect.Top, max - min, clippingRect.Height);
            rc.DrawClippedLine(
                newClipping,
                pointsToRender,
                MinimumSegmentLength * MinimumSegmentLength,
                ActualColor,
                StrokeThickness,
                Dashes,
                LineJoin,
                false);

            if (MarkerType != MarkerType.None)
            {
                rc.DrawMarkers(pointsToRender, newClipping, MarkerType.Circle, null, 2, ActualColor, ActualColor, 1);
            }

            // Max is clamped to no more than the right edge, so this width is never negative.
            newClipping = new OxyRect(max, clippingRect.Top, clippingRect.Right - max, clippingRect.Height);
            rc.DrawClippedLine(
                newClipping,
                pointsToRender,
                MinimumSegmentLength * MinimumSegmentLength,
                OxyColors.LightGray,
                StrokeThickness,
                Dashes,
                LineJoin,
                false);

            if (MarkerType != MarkerType.None)
            {
                rc.DrawMarkers(pointsToRender, newClipping, MarkerType.Circle, null, 2, OxyColors.LightGray, OxyColors.LightGray, 1);
            }
        }
    }
}
