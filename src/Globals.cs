/*
 * Holds state shared across the application: the Mplace flags, the TCP server, the app version,
 * the current Config and the main tabbed page. Replacing config raises ConfigChanged, and N_DEC_Q
 * and langue read through it, falling back to 0 and the default language when it is null.
 */
using System;
using Microsoft.Maui.Devices;
using static AlsaLia.Config;

namespace AlsaLia
{
    public static class Globals
	{
		internal static bool Mplace;
		internal static bool MplaceWithLot;
		internal static TcpServer tcpServer;
        /// <summary>
        /// version de l'application PDA
        /// </summary>
        internal static string AppVersion;
		
		#region configuration

		internal delegate void ConfigChangedEventHandler(EventArgs e);
		internal static event ConfigChangedEventHandler ConfigChanged;

		// encapsule les globals dans la propertie config
		internal static int N_DEC_Q => config?.N_DEC_Q ?? 0;
        public static TorlevikApi.ApiLangues langue => config?.langue ?? default(TorlevikApi.ApiLangues);
		internal static string decimalChar => System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;


		private static Config _config;
		public static Config config 
		{ 
			get => _config;
			set
			{
				// The event fires on every assignment, even when the same Config is set again.
				_config = value;
				ConfigChanged?.Invoke(new EventArgs());
			}
		}
		#endregion


		/* Autres globals */
		#region global properties

		public static TabbedPage1 tabbedPage1;

		public static DevicePlatform Platform => DeviceInfo.Platform;
		#endregion
	}
}
