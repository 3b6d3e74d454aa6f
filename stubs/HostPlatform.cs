// Stands in for the services that the MAUI platform gives an app on a device: the dispatcher of
// its UI thread (with no platform here, work handed to it runs at once on the calling thread) and
// the font sizes that named sizes such as "Medium" stand for (Android's).
using Microsoft.Maui.Controls.Internals;

namespace MauiHost
{
    public static class HostPlatform
    {
        /// <summary>Registers the platform's services, as the platform does before the app is built.</summary>
        public static void Init()
        {
            DispatcherProvider.SetCurrent(new HostDispatcher());
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new HostFontNamedSizeService());
        }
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
