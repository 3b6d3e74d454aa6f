using BarcodeScanning;
using System.Text;

namespace AlsaLia;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder(true)
			.UseMauiApp<App>()
            .UseBarcodeScanning() // récupère le scan de barre pour une <entry>
            .ConfigureMauiHandlers((handlers) =>
			{
            });

        // Registers code page encodings that are not available by default on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // enregistre la bibliothèque d'encodages

        return builder.Build();    
    }
}
