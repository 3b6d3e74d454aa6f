// Plain stand-in for the camera barcode scanner library (BarcodeScanning): the scanner is a device,
// so registering it adds nothing here and the codes are typed into the entries.
namespace BarcodeScanning
{
    public static class MauiAppBuilderExtensions
    {
        public static MauiAppBuilder UseBarcodeScanning(this MauiAppBuilder builder) => builder;
    }
}
