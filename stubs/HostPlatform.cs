// Stands in for the services that the MAUI platform gives an app on a device: the dispatcher of
// its UI thread (with no platform here, work handed to it runs at once on the calling thread) and
// the font sizes that named sizes such as "Medium" stand for (Android's), a vibrator that does
// nothing (there is no device here) and the preferences store, kept in one small file under the
// user's local application data folder so that it lasts from one start to the next. MAUI's
// Vibration.SetDefault and Preferences.SetDefault are internal: Init() calls them through reflection.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MauiHost
{
    public static class HostPlatform
    {
        /// <summary>Registers the platform's services, as the platform does before the app is built.</summary>
        public static void Init()
        {
            DispatcherProvider.SetCurrent(new HostDispatcher());
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new HostFontNamedSizeService());
            typeof(Vibration).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [new HostVibration()]);
            typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [new HostPreferences()]);
        }
    }

    public class HostVibration : IVibration
    {
        public bool IsSupported => false;

        public void Vibrate() { }

        public void Vibrate(TimeSpan duration) { }

        public void Cancel() { }
    }

    /// <summary>Each value is kept as JSON under its shared name and key.</summary>
    public class HostPreferences : IPreferences
    {
        static readonly string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AlsaLia.preferences.json");

        static string Name(string key, string sharedName) => sharedName + "/" + key;

        Dictionary<string, JsonElement> Load() => File.Exists(fileName)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(fileName)) : [];

        void Change(Action<Dictionary<string, JsonElement>> change)
        {
            lock (this)
            {
                Dictionary<string, JsonElement> values = Load();
                change(values);
                File.WriteAllText(fileName, JsonSerializer.Serialize(values));
            }
        }

        public bool ContainsKey(string key, string sharedName = null) => Load().ContainsKey(Name(key, sharedName));

        public void Remove(string key, string sharedName = null) => Change(values => values.Remove(Name(key, sharedName)));

        public void Clear(string sharedName = null) => Change(values =>
        {
            foreach (string name in values.Keys.Where(name => name.StartsWith(sharedName + "/")).ToList()) values.Remove(name);
        });

        public void Set<T>(string key, T value, string sharedName = null) => Change(values => values[Name(key, sharedName)] = JsonSerializer.SerializeToElement(value));

        public T Get<T>(string key, T defaultValue, string sharedName = null) =>
            Load().TryGetValue(Name(key, sharedName), out JsonElement value) ? value.Deserialize<T>() : defaultValue;
    }

    public class HostDispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

        public IDispatcher GetForCurrentThread() => this;
    }

    public class HostFontNamedSizeService : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 14,
        };
    }
}
