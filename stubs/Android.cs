// Plain stand-in for the Android host (Mono.Android and MAUI's Android activity), which needs the
// Android workload and a device: the types that MainActivity.cs and Resource.Designer.cs use, and
// PerformCreate, with which the start runs OnCreate as Android does. The package's version is the
// informational version of the activity's assembly, which the app's csproj declares.
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    public class PackageInfo
    {
        public string VersionName { get; init; }
    }

    public class PackageManager
    {
        /// <summary>The package is the app's assembly; its version is the assembly's informational version.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            Assembly assembly = Assembly.Load(new AssemblyName(packageName));
            return new PackageInfo { VersionName = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion };
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName { get; init; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Microsoft.Maui
{
    public class MauiAppCompatActivity
    {
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public Context ApplicationContext => new Context { PackageName = GetType().Assembly.GetName().Name };

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>What Android does when it creates the activity.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
    }
}
