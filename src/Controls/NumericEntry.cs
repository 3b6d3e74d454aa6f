namespace AlsaLia.Controls
{
    /// <summary>
    /// Entry pour les saisies numériques
    /// </summary>
    public class NumericEntry : Entry
    {
        /// <summary>
        /// Numeric keyboard is set once here; a Keyboard assigned later on an instance replaces it.
        /// </summary>
        public NumericEntry() : base()
        {
            this.Keyboard = Keyboard.Numeric;
        }
    }
}
