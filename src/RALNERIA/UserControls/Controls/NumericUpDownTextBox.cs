/*
 * Value reads Text as an int, giving 0 for empty or non-numeric text, and the Up and Down keys
 * step it. So "9" with Up becomes "10", and Down does nothing once the value is 0.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace RALNERIA.UserControls.Controls
{
    /// <summary>
    /// TextBox numerico: accetta solo cifre, i tasti Su e Giù cambiano il valore di 1
    /// </summary>
    public class NumericUpDownTextBox : TextBox
    {
        public int Value
        {
            get { int value; return int.TryParse(Text, out value) ? value : 0; }
            set { Text = value.ToString(); }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // A single non-digit anywhere in the composed text rejects all of it.
            foreach (char c in e.Text)
                if (!char.IsDigit(c)) e.Handled = true;
            base.OnPreviewTextInput(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Down is handled only above 0. At 0 the key is left unhandled and passes on to the
            // base TextBox.
            if (e.Key == Key.Up) { Value++; e.Handled = true; }
            else if (e.Key == Key.Down && Value > 0) { Value--; e.Handled = true; }
            base.OnPreviewKeyDown(e);
        }
    }
}
