/*
 * Android launcher activity that forces portrait orientation on phones and stores the package
 * version name in Globals.AppVersion, which the info page displays.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using BarcodeScanning;
using Microsoft.Maui.Devices;

namespace AlsaLia;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle bundle)
    {
        base.OnCreate(bundle);

        // sur un Phone on force l'orientation en portrait
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            RequestedOrientation = ScreenOrientation.Portrait;

		// VersionName is read from the installed package at runtime.
		Globals.AppVersion = this.ApplicationContext.PackageManager.GetPackageInfo(this.ApplicationContext.PackageName, 0).VersionName;
    }
}
