// Stands in for the maker's MAUI platform library (TorlevikTunnel.PlatformMaui), which can't be
// had: the app's documents folder and the safe-area setting of its pages.
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;

namespace TorlevikTunnel.PlatformMaui
{
    public static class Api
    {
        /// <summary>The user's documents folder, made when it is missing.</summary>
        public static string DefaultDirectory => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);

        /// <summary>Keeps the page inside the safe area on iOS.</summary>
        public static void SetUseSafeArea(Microsoft.Maui.Controls.Page page) => page.On<iOS>().SetUseSafeArea(true);
    }
}
