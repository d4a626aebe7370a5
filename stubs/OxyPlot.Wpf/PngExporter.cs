// Stand-in for OxyPlot.Wpf's PngExporter: ExportToBitmap gives a blank bitmap of the asked size;
// it draws nothing.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    public static class PngExporter
    {
        public static BitmapSource ExportToBitmap(IPlotModel model, int width, int height, OxyColor background, double resolution = 96)
        {
            return BitmapSource.Create(width, height, resolution, resolution, PixelFormats.Pbgra32, null, new byte[width * height * 4], width * 4);
        }
    }
}
