// Stand-in for OxyPlot.Wpf's ShapesRenderContext, the render context the desktop program's SVG export is given
// (as text measurer): it draws nothing and measures every text as empty.
using System.Collections.Generic;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class ShapesRenderContext : RenderContextBase
    {
        public ShapesRenderContext(Canvas canvas)
        {
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            return OxySize.Empty;
        }
    }
}
