/*
 * Stand-in for the ZXing.Net.Mobile.Forms scanner page. The phone stand-in has no camera: while the
 * page is shown, it reads each image file in CameraFolder once, decodes it with ZXing.Net and raises
 * OnScanResult for every code found, waiting DelayBetweenContinuousScans between results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public int DelayBetweenContinuousScans { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        /// <summary>Where the stand-in camera finds its frames; the phone stand-in sets it.</summary>
        public static string CameraFolder = "camera";

        readonly ZXing.Mobile.MobileBarcodeScanningOptions options;
        CancellationTokenSource shown;

        public event ScanResultDelegate OnScanResult;

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options)
        {
            this.options = options;
            Title = "Scanner";
        }

        protected override void OnAppearing()
        {
            shown = new CancellationTokenSource();
            var token = shown.Token;
            Task.Run(() => Scan(token));
        }

        protected override void OnDisappearing() => shown?.Cancel();

        async Task Scan(CancellationToken token)
        {
            var reader = new BarcodeReaderGeneric();
            var seen = new HashSet<string>();
            try
            {
                while (true)
                {
                    var frames = Directory.Exists(CameraFolder) ? Directory.GetFiles(CameraFolder) : new string[0];
                    foreach (var frame in frames.OrderBy(f => f).Where(seen.Add))
                    {
                        var result = Decode(reader, frame);
                        if (result == null) continue;
                        token.ThrowIfCancellationRequested();
                        OnScanResult?.Invoke(result);
                        await Task.Delay(options.DelayBetweenContinuousScans, token);
                    }
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException) { }
        }

        static Result Decode(BarcodeReaderGeneric reader, string frame)
        {
            using (var bitmap = SKBitmap.Decode(frame)?.Copy(SKColorType.Gray8))
            {
                return bitmap == null ? null : reader.Decode(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.Gray8));
            }
        }
    }
}
