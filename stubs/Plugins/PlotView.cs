// Stand-in for OxyPlot.Xamarin.Forms, which is not served here: a View that holds its PlotModel; it
// draws nothing, and the text screen lists the model's pie slices.
using OxyPlot;
using Xamarin.Forms;

namespace OxyPlot.Xamarin.Forms
{
    public class PlotView : View
    {
        public PlotModel Model { get; set; }
    }
}
