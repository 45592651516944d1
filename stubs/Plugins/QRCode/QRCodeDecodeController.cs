// Stand-in of the QR decoder plugin's camera controller (a camera and scanner are devices that are not rebuilt):
// no camera frames arrive; a scan result is handed in by the game's own code or a test through ReportScan,
// which raises onQRScanFinished as a decoded frame would.
using UnityEngine;

namespace QRCode
{
public class QRCodeDecodeController : MonoBehaviour
{
    public delegate void QRScanFinished(string str);
    public event QRScanFinished onQRScanFinished;
    public bool IsWorking { get; private set; } = true;

    public void StopWork() { IsWorking = false; }

    public void ReportScan(string text)
    {
        if (IsWorking) onQRScanFinished?.Invoke(text);
    }
}
}
