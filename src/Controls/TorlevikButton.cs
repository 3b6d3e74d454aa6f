namespace AlsaLia.Controls
{
    /// <summary>
    /// Bouton spécifique à l'application
    /// qui prend en charge la couleur de fond et
    /// la couleur de texte en cas de changement de activation/désactivation
    /// </summary>
    public class TorlevikButton : Button
    {
        public TorlevikButton() : base()
        {
            this.BackgroundColor = Colors.Orange;
            this.TextColor = Colors.White;
            this.FontSize = 12;
        }

        /// <summary>
        /// Only the text colour follows IsEnabled, after the base handler runs. The orange
        /// background from the constructor is never changed, so a disabled button stays orange with
        /// grey text.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "IsEnabled")
            {
                if (this.IsEnabled)
                {
                    this.TextColor = Colors.White;
                }
                else
                {
                    this.TextColor = Colors.Grey;
                }
            }
        }
    }
}
