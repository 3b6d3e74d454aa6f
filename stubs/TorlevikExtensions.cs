// Stands in for the maker's MAUI extensions library (TorlevikExtensions), which can't be had.
namespace TorlevikExtensions
{
    public static class Extensions
    {
        /// <summary>Shows and runs the indicator, or hides and stops it.</summary>
        public static void SetActive(this ActivityIndicator indicator, bool active)
        {
            indicator.IsVisible = active;
            indicator.IsRunning = active;
        }
    }
}
