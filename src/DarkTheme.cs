/*
 * Builds the implicit styles, keyed by control type, that App installs as application resources at
 * startup. Every style sets ApplyToDerivedTypes, so subclasses such as ContentPage, which derives
 * from TemplatedPage, pick them up too. Each platform-dependent value goes through iifPlatform:
 * iOS gets the second argument and every other platform the first. The private colors are shared
 * between several styles, so changing one recolors every control that uses it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace AlsaLia {
    internal static class DarkTheme {

        /// <summary>
        /// Button background used on every platform other than iOS, where buttons are transparent.
        /// </summary>
        private static   Color buttonColor = Color.FromRgb(119, 119, 119);
        private static   Color buttonBorderColor = Color.FromRgb(51, 51, 51);   // For the contour effect
        private static   Color itemForeColor = Color.FromRgb(151, 151, 151);
        /// <summary>
        /// Used on iOS for button text and for cell detail and entry-cell label colors.
        /// </summary>
        private static   Color highlightColor = Color.FromRgb(0, 122, 255);   // Selected or Button text

        /// <summary>
        /// Builds a new dictionary on each call. Because each Style is added without a key, it
        /// becomes the implicit style for its target type.
        /// </summary>
        internal static ResourceDictionary getResources() {
            ResourceDictionary resources = new ResourceDictionary();
            // Page background: dark gray outside iOS and a near-black gray on iOS.
            resources.Add(new Style(typeof(TemplatedPage)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = TemplatedPage.BackgroundColorProperty, Value = iifPlatform<Color>(Color.FromRgba("303030"), Color.FromRgba("171717"))}                   
                }
            });
            resources.Add(new Style(typeof(NavigationPage)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = NavigationPage.BarTextColorProperty, Value = iifPlatform<Color>(Colors.White, Color.FromRgba(0, 122, 255,255))},
                    new Setter{ Property = NavigationPage.BarBackgroundColorProperty, Value = iifPlatform<Color>(Color.FromRgba("212121"), Color.FromRgba("171717"))}
                }
            });
            // TabbedPage does not derive from NavigationPage, so its bar colors need their own
            // style even though the values match the navigation bar's.
            resources.Add(new Style(typeof(TabbedPage)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = TabbedPage.BarTextColorProperty, Value = iifPlatform<Color>(Colors.White, Color.FromRgba(0, 122, 255,255))},
                    new Setter{ Property = TabbedPage.BarBackgroundColorProperty, Value = iifPlatform<Color>(Color.FromRgba("212121"), Color.FromRgba("171717"))}
                }
            });
            // Outside iOS buttons get a flat look: gray fill, white 16-point text and square
            // corners. On iOS they have a transparent fill, bold blue 18-point text and a corner
            // radius of 6.
            resources.Add(new Style(typeof(Button)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = Button.FontSizeProperty, Value = iifPlatform<int>(16, 18)},
                    new Setter{ Property = Button.FontAttributesProperty, Value = iifPlatform<FontAttributes>(FontAttributes.None, FontAttributes.Bold)},
                    new Setter{ Property = Button.CornerRadiusProperty, Value = iifPlatform<int>(0, 6)},
                    new Setter{ Property = Button.BorderWidthProperty, Value = 0},
                    new Setter{ Property = Button.BackgroundColorProperty, Value = iifPlatform<Color>(buttonColor, Colors.Transparent)},
                    new Setter{ Property = Button.BorderColorProperty, Value = buttonBorderColor},
                    new Setter{ Property = Button.TextColorProperty, Value = iifPlatform<Color>(Colors.White, highlightColor)}
                }
            });
            // Entry text uses the shared gray item color; its background is white outside iOS and
            // dark gray on iOS.
            resources.Add(new Style(typeof(Entry)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = Entry.TextColorProperty, Value = itemForeColor},
                    new Setter{ Property = Entry.PlaceholderColorProperty, Value = itemForeColor},
                    new Setter{ Property = Entry.BackgroundColorProperty, Value = iifPlatform<Color>(Colors.White, Color.FromRgba(64,64,64,255))}
                }
            });
            resources.Add(new Style(typeof(Editor)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = Editor.TextColorProperty, Value = itemForeColor},
                    new Setter{ Property = Editor.BackgroundColorProperty, Value = iifPlatform<Color>(Colors.White, Color.FromRgba(64,64,64,255))}
                }
            });
            // Frames get no shadow, a fixed dark border, and a light background outside iOS or a
            // near-black one on iOS.
            resources.Add(new Style(typeof(Frame)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = Frame.BorderColorProperty, Value = Color.FromRgb(73, 73, 73)},
                    new Setter{ Property = Frame.HasShadowProperty, Value = false},
                    new Setter{ Property = Frame.BackgroundColorProperty, Value = iifPlatform<Color>(Color.FromRgb(237, 237, 238), Color.FromRgb(31, 31, 31))}
                }
            });
            resources.Add(new Style(typeof(SearchBar)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = SearchBar.TextColorProperty, Value = Colors.Red}
                }
            });
            // Every Label, and every type derived from it, gets the gray item color at size 15
            // unless a page sets its own values.
            resources.Add(new Style(typeof(Label)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = Label.TextColorProperty, Value = itemForeColor},
                    new Setter{ Property = Label.FontSizeProperty, Value = 15}
                }
            });
            // ImageCell derives from TextCell, so the TextCell bindable properties are valid here
            // and keep image cells colored like text cells.
            resources.Add(new Style(typeof(ImageCell)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = TextCell.TextColorProperty, Value = Colors.White},
                    new Setter{ Property = TextCell.DetailColorProperty, Value = iifPlatform<Color>(Color.FromRgb(31, 174, 206), highlightColor)}
                }
            });
            resources.Add(new Style(typeof(TextCell)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = TextCell.TextColorProperty, Value = Colors.White},
                    new Setter{ Property = TextCell.DetailColorProperty, Value = iifPlatform<Color>(Color.FromRgb(31, 174, 206), highlightColor)}
                }
            });
            resources.Add(new Style(typeof(EntryCell)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = EntryCell.LabelColorProperty, Value = iifPlatform<Color>(Color.FromRgb(31, 174, 206), highlightColor)}
                }
            });
            // List background is transparent outside iOS, so the page background shows through; on
            // iOS it is a fixed near-black.
            resources.Add(new Style(typeof(ListView)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = ListView.SeparatorColorProperty, Value = Color.FromRgba("494949")},
                    new Setter{ Property = ListView.BackgroundColorProperty, Value = iifPlatform<Color>(Colors.Transparent, Color.FromRgb(28, 28, 29))},
                    new Setter{ Property = ListView.SeparatorVisibilityProperty, Value = SeparatorVisibility.Default}
                }
            });
            // A null value outside iOS is what this setter applies there; on iOS the spinner is
            // green.
            resources.Add(new Style(typeof(ActivityIndicator)) {
                ApplyToDerivedTypes = true,
                CanCascade = true,
                Setters = {
                    new Setter{ Property = ActivityIndicator.ColorProperty, Value = iifPlatform<Color>(null, Color.FromRgba(0, 122, 0, 255))}
                }
            });
            return resources;
        }


        /// <summary>
        /// Only iOS takes iosValue; Android, Windows, Mac Catalyst and any other platform get
        /// androidValue.
        /// </summary>
        private static T iifPlatform<T>(T androidValue, T iosValue) {
            return Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? iosValue : androidValue;
        }

    }
}
