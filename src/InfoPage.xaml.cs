/*
 * Modal page that shows Globals.AppVersion and closes through the navigation of the page that
 * opened it.
 */
using System;

namespace AlsaLia
{
    public partial class InfoPage : ContentPage
    {
        Page page;

        public InfoPage(Page page)
        {
            this.page = page;
            InitializeComponent();

            TorlevikTunnel.PlatformMaui.Api.SetUseSafeArea(this);
			lblVersion.Text = "V. " + Globals.AppVersion;
			
			if (Globals.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
			{
				stackLayout.Margin = new Thickness(0, 35, 0, 0);
			}
        }

        async void Button_Clicked(object sender, EventArgs e)
        {
            // Disabling the button first stops a second tap from popping the modal stack twice.
            btnOk.IsEnabled = false;
            await page.Navigation.PopModalAsync();
        }
    }
}
