// Stand-in for ZXing.Net.Mobile.Forms, which is not served here. There is no camera: the page holds an
// entry for what the camera would read, and Capture raises OnScanResult with a ZXing.Result while
// IsScanning, if the options' formats allow the read.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    /// <summary>
    /// TryHarder here only changes the page's label, unlike ZXing.Net.Mobile, where it makes the
    /// decoder try harder; PossibleFormats filters the typed reads in Capture.
    /// </summary>
    public class MobileBarcodeScanningOptions
    {
        public bool TryHarder { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingDefaultOverlay : Grid
    {
        public string TopText { get; set; }
        public string BottomText { get; set; }
        public bool ShowFlashButton { get; set; }
    }

    public class ZXingScannerPage : ContentPage
    {
        private readonly MobileBarcodeScanningOptions _Options;
        private readonly ZXingDefaultOverlay _Overlay;
        private bool _Torch;

        public bool IsScanning { get; set; }

        public event ScanResultDelegate OnScanResult;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            _Options = options ?? new MobileBarcodeScanningOptions();
            _Overlay = customOverlay as ZXingDefaultOverlay;
        }

        public void ToggleTorch()
        {
            _Torch = !_Torch;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;

            string formats = _Options.PossibleFormats == null ? "any format" : string.Join(", ", _Options.PossibleFormats) + " only";
            Entry camera = new Entry { AutomationId = "txtCamera" };
            Button capture = new Button { AutomationId = "btnCapture", Text = "Capture" };
            capture.Clicked += (sender, e) => Capture(camera.Text ?? "");

            StackLayout sl = new StackLayout();
            sl.Children.Add(new Label { Text = _Overlay?.TopText });
            if (_Overlay != null) sl.Children.Add(_Overlay);
            sl.Children.Add(new Label { Text = "Camera reads " + formats + (_Options.TryHarder ? ", trying harder" : "") });
            sl.Children.Add(camera);
            sl.Children.Add(capture);
            sl.Children.Add(new Label { Text = _Overlay?.BottomText });
            Content = sl;
        }

        private void Capture(string text)
        {
            // The format is inferred from the text, not decoded: an even count of digits only
            // reads as ITF ("1234", and also ""), anything else as CODE_128 ("123").
            BarcodeFormat format = text.Length % 2 == 0 && text.All(char.IsDigit) ? BarcodeFormat.ITF : BarcodeFormat.CODE_128;
            if (!IsScanning || (_Options.PossibleFormats != null && !_Options.PossibleFormats.Contains(format))) return;
            OnScanResult?.Invoke(new Result(text, null, null, format));
        }
    }
}
