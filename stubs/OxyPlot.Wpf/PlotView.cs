// Stand-in for OxyPlot.Wpf's PlotView: the plot control with its Model and InvalidatePlot. It
// attaches itself to the model, so PlotModel.PlotView and PlotModel.InvalidatePlot reach it, and
// updates the model on InvalidatePlot; it draws nothing.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel)e.OldValue, (PlotModel)e.NewValue)));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public void InvalidatePlot(bool updateData = true)
        {
            var model = this.Model;
            if (model != null)
            {
                ((IPlotModel)model).Update(updateData);
            }
        }

        void OnModelChanged(PlotModel oldModel, PlotModel newModel)
        {
            if (oldModel != null)
            {
                ((IPlotModel)oldModel).AttachPlotView(null);
            }

            if (newModel != null)
            {
                ((IPlotModel)newModel).AttachPlotView(this);
            }
        }

        PlotModel IPlotView.ActualModel { get { return this.Model; } }
        Model IView.ActualModel { get { return this.Model; } }
        /// <summary>
        /// ActualController gives null in this stub, unlike OxyPlot's PlotView, which falls back to
        /// a default PlotController.
        /// </summary>
        IController IView.ActualController { get { return null; } }
        OxyRect IView.ClientArea { get { return new OxyRect(0, 0, this.ActualWidth, this.ActualHeight); } }
        /// <summary>
        /// These do nothing here, while OxyPlot's PlotView shows the tracker and zoom rectangle and
        /// sets the cursor and the clipboard.
        /// </summary>
        void IPlotView.HideTracker() { }
        void IPlotView.ShowTracker(TrackerHitResult trackerHitResult) { }
        void IPlotView.SetClipboardText(string text) { }
        void IView.SetCursorType(CursorType cursorType) { }
        void IView.HideZoomRectangle() { }
        void IView.ShowZoomRectangle(OxyRect rectangle) { }
    }
}
