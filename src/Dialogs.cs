/*
 * Builds the app's dialogs: alerts and yes/no questions through DisplayAlert, and two modal pages
 * built in code for typing text and for picking from a list. Each modal method pushes its page and
 * returns the Task of a TaskCompletionSource at once. That Task completes only when a button or an
 * item tap pops the page again, and null means Cancel. The optional location field of AskString is
 * checked through Divers.checkMplaceAsync before the dialog closes. Captions come from
 * Api.Iif_langue in German, English, Dutch and French order.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;

using TorlevikApi;
using TorlevikExtensions;
using TorlevikTunnel;

namespace AlsaLia
{
    class Dialogs
    {
        // fonction générique d'affichage d’un MessageBox
        internal static void Stop(Microsoft.Maui.Controls.Page page, string message)
        {
            // The Task from DisplayAlert is dropped, so this returns while the alert is still
            // showing, and callers cannot wait for it to close.
            page.DisplayAlert("", message, "OK");
        }


        internal static Task<bool> AnswerYesNo(Microsoft.Maui.Controls.Page page, string message)
        {
            // The Task result is true for the Yes button and false for No.
            return page.DisplayAlert("", message, Api.Iif_langue(Globals.langue, "Ja", "Yes", "Ja", "Oui"), Api.Iif_langue(Globals.langue, "Nein", "No", "Neen", "Non"));
        }


        /// <summary>
        /// Returns the trimmed text, or null when cancelled; an empty entry gives an empty string,
        /// not null. With withMplace, a found location gives "input@location", so " 123 " and " A1
        /// " give "123@A1". If either field is empty, no check runs and only the input is returned.
        /// </summary>
        internal static Task<string?> AskString(Microsoft.Maui.Controls.Page page, string message, bool withMplace = false)
        {
            var tcs = new TaskCompletionSource<string?>();

            var newPage = new Microsoft.Maui.Controls.ContentPage();
            TorlevikTunnel.PlatformMaui.Api.SetUseSafeArea(newPage);

            var title = new Microsoft.Maui.Controls.Label
            {
                Text = message,
                Margin = new Microsoft.Maui.Thickness(0, 0, 0, 10)
            };

            var txtInput = new Microsoft.Maui.Controls.Entry
            {
                Text = "",
                BackgroundColor = Colors.White,
                TextColor = Colors.Black
            };

            // Created only in the withMplace layout branch below. The OK handler uses it only when
            // withMplace is true, so it is always set when used.
            Microsoft.Maui.Controls.ActivityIndicator? activityIndicator = null;

            Microsoft.Maui.Controls.Label? titleMplace = null;
            Microsoft.Maui.Controls.Entry? txtMplace = null;
            if (withMplace)
            {
                titleMplace = new Microsoft.Maui.Controls.Label() { Text = Api.Iif_langue(Globals.langue, "Welchen Standort?", "Which location?", "Welke locatie?", "Quel emplacement ?"), Margin = new Microsoft.Maui.Thickness(0, 10, 0, 10) };
                txtMplace = new Microsoft.Maui.Controls.Entry() { Text = "", BackgroundColor = Colors.White, TextColor = Colors.Black, Margin = new Microsoft.Maui.Thickness(0, 0, 0, 10) };
            }

            // bouton OK
            var btnOk = new AlsaLia.Controls.TorlevikButton
            {
                Text = "OK",
                WidthRequest = 120,
                Margin = new Microsoft.Maui.Thickness(0, 10, 5, 0),
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End
            };
            // The button is disabled at once so a second tap, or Cancel, cannot pop the modal or
            // call SetResult twice, which would throw on the TaskCompletionSource. It is turned
            // back on after every error that keeps the dialog open.
            btnOk.Clicked += async (s, e) =>
            {
                btnOk.IsEnabled = false;

                // Removing '@' from the input makes the first '@' of the joined result the
                // boundary before the location; for example, "12@3" becomes "123".
                txtInput.Text = txtInput.Text.Trim().Replace("@", "");
                if (withMplace)
                    txtMplace.Text = txtMplace.Text.Trim();

                // The location check runs only when both fields have text. Otherwise the else
                // branch closes the dialog with the input alone.
                if (withMplace && txtInput.Text != string.Empty && txtMplace.Text != string.Empty)
                {
                    activityIndicator.SetActive(true);
                    (bool found, string mplace_error) = await Divers.checkMplaceAsync(txtMplace.Text);
                    activityIndicator.SetActive(false);

                    // A lookup error and an unknown location both keep the dialog open with the
                    // fields as typed, so the user can correct the location and tap OK again.
                    if (mplace_error != null)
                    {
                        Stop(newPage, Api.Iif_langue(Globals.langue, "Standort: ", "Location: ", "Locatie: !", "Emplacement : ") + mplace_error);
                        btnOk.IsEnabled = true;
                        return;
                    }

                    if (!found)
                    {
                        Microsoft.Maui.Devices.Vibration.Default.Vibrate();
                        Stop(newPage, txtMplace.Text + "\r\n" + Api.Iif_langue(Globals.langue, "Standort nicht gefunden!", "Location not found!", "Locatie niet gevonden!", "Emplacement non trouvé !"));
                        btnOk.IsEnabled = true;
                        return;
                    }

                    // The modal is popped before the result is set, so code awaiting the Task
                    // resumes with the dialog already gone.
                    await page.Navigation.PopModalAsync();
                    tcs.SetResult(txtInput.Text + "@" + txtMplace.Text);
                }
                else
                {
                    await page.Navigation.PopModalAsync();
                    tcs.SetResult(txtInput.Text);
                }
            };

            // bouton Cancel
            var btnCancel = new AlsaLia.Controls.TorlevikButton
            {
                Text = Api.Iif_langue(Globals.langue, IifLangueEnum.Cancel),
                WidthRequest = 120,
                Margin = new Microsoft.Maui.Thickness(5, 10, 0, 0),
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start
            };
            btnCancel.Clicked += async (s, e) =>
            {
                // OK is disabled while its location check runs and after it has closed the dialog.
                // Cancel is ignored during that time, so it cannot pop the page a second time or
                // set a second result.
                if (!btnOk.IsEnabled) return;
                btnCancel.IsEnabled = btnOk.IsEnabled = false;
                await page.Navigation.PopModalAsync();
                tcs.SetResult(null);
            };

            // layout pour les boutons côte à côte
            var grid = new Microsoft.Maui.Controls.Grid
            {
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new Microsoft.Maui.Controls.ColumnDefinition { Width = Microsoft.Maui.GridLength.Star },
                    new Microsoft.Maui.Controls.ColumnDefinition { Width = Microsoft.Maui.GridLength.Star }
                }
            };
            Microsoft.Maui.Controls.GridExtensions.Add(grid, btnOk, 0, 0);
            Microsoft.Maui.Controls.GridExtensions.Add(grid, btnCancel, 1, 0);

            var layout = new Microsoft.Maui.Controls.Grid
            {
                Padding = new Microsoft.Maui.Thickness(0, 40, 0, 0),   // 40 pour accepter scan pour récupérer un person_id
                Margin = new Microsoft.Maui.Thickness(15, 0, 15, 0),
                RowSpacing = 6
            };

            // Every row is Auto-sized and matches the controls added: three rows for the title,
            // the entry and the buttons, or six rows when the location label, the location entry
            // and the activity indicator are added.
            if (!withMplace)
            {
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                Microsoft.Maui.Controls.GridExtensions.Add(layout, title, 0, 0);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, txtInput, 0, 1);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, grid, 0, 2);
            }
            else
            {
                activityIndicator = new Microsoft.Maui.Controls.ActivityIndicator { IsVisible = false, Color = Colors.White, Margin = new Microsoft.Maui.Thickness(0, 15, 0, 0) };
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                layout.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto });
                Microsoft.Maui.Controls.GridExtensions.Add(layout, title, 0, 0);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, txtInput, 0, 1);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, titleMplace, 0, 2);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, txtMplace, 0, 3);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, grid, 0, 4);
                Microsoft.Maui.Controls.GridExtensions.Add(layout, activityIndicator, 0, 5);
            }

            newPage.Content = layout;

            // The push is not awaited, so the Task is returned at once. Focus is requested right
            // after the push so that typing goes into the input field.
            page.Navigation.PushModalAsync(newPage);
            txtInput.Focus();

            return tcs.Task;
        }

        /// <summary>
        /// Affiche une liste dans un popup et retourne l'élément sélectionné.
        /// </summary>
        internal static Task<object?> AskList(Microsoft.Maui.Controls.Page page, string message, System.Collections.IEnumerable itemsSource, string bindedProperty = ".")
        {
            // The result is the tapped item itself from itemsSource, or null when Cancel is used.
            var tcs = new TaskCompletionSource<object?>();

            var title = new Microsoft.Maui.Controls.Label
            {
                Text = message,
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                Margin = new Microsoft.Maui.Thickness(0, 10, 0, 10)
            };

            var list = new Microsoft.Maui.Controls.ListView
            {
                ItemsSource = itemsSource,
                Margin = new Microsoft.Maui.Thickness(0, 10, 0, 0),
                ItemTemplate = new Microsoft.Maui.Controls.DataTemplate(() =>
                {
                    var label = new Microsoft.Maui.Controls.Label
                    {
                        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                        Margin = new Microsoft.Maui.Thickness(20, 0, 0, 0),
                        TextColor = Colors.White
                    };
                    // bindedProperty is a binding path on each item. The default "." binds the
                    // item itself, so its ToString text is shown; a property name shows that
                    // property instead.
                    label.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, bindedProperty);

                    return new Microsoft.Maui.Controls.ViewCell
                    {
                        View = new Microsoft.Maui.Controls.StackLayout
                        {
                            Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
                            Padding = new Microsoft.Maui.Thickness(0, 5),
                            Children = { label }
                        }
                    };
                })
            };

            // quand l'utilisateur sélectionne un item
            // The list is disabled at once so a second tap, or Cancel, cannot pop the modal or
            // call SetResult twice.
            list.ItemTapped += async (s, e) =>
            {
                if (!list.IsEnabled) return;
                list.IsEnabled = false;
                await page.Navigation.PopModalAsync();
                tcs.SetResult(e.Item);
            };

            // bouton Cancel
            var btnCancel = new AlsaLia.Controls.TorlevikButton
            {
                Text = Api.Iif_langue(Globals.langue, IifLangueEnum.Cancel),
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                Margin = new Microsoft.Maui.Thickness(0, 10, 0, 10),
                WidthRequest = 120
            };
            btnCancel.Clicked += async (s, e) =>
            {
                // Cancel is ignored once an item tap has disabled the list. It disables both
                // controls before popping, so neither can complete the Task again.
                if (!list.IsEnabled) return;
                btnCancel.IsEnabled = list.IsEnabled = false;
                await page.Navigation.PopModalAsync();
                tcs.SetResult(null);
            };

            // layout général
            var layout = new Microsoft.Maui.Controls.Grid
            {
                Padding = new Microsoft.Maui.Thickness(0, 10, 0, 0),
                RowDefinitions =
                {
                    new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto },
                    new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Star },
                    new Microsoft.Maui.Controls.RowDefinition { Height = Microsoft.Maui.GridLength.Auto }
                }
            };
            // The middle row is Star-sized, so the list fills the remaining height while the title
            // and Cancel keep their own size.
            Microsoft.Maui.Controls.GridExtensions.Add(layout, title, 0, 0);
            Microsoft.Maui.Controls.GridExtensions.Add(layout, list, 0, 1);
            Microsoft.Maui.Controls.GridExtensions.Add(layout, btnCancel, 0, 2);

            var newPage = new Microsoft.Maui.Controls.ContentPage();
            TorlevikTunnel.PlatformMaui.Api.SetUseSafeArea(newPage);
            newPage.Content = layout;

            // Not awaited; the returned Task completes only on an item tap or on Cancel.
            page.Navigation.PushModalAsync(newPage);

            return tcs.Task;
        }
    }
}
