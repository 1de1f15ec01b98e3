using System.Windows.Forms;

namespace Signer.Components
{
    /// <summary>
    /// Asks for a line of text. InputTextResponse holds the text after OK, and null when the
    /// dialog was cancelled or closed.
    /// </summary>
    public class InputMessage : ErrorMessage
    {
        public static string InputTextResponse;

        public InputMessage(string title, string message) : base(title, message)
        {
            InputTextResponse = null;
            TextBox textBox = new TextBox { Dock = DockStyle.Bottom };
            Controls.Add(textBox);
            // Above the buttons, which are docked to the bottom first.
            Controls.SetChildIndex(textBox, 1);
            CancelButton = addButton("Anuluj", null);
            AcceptButton = addButton("OK", (sender, e) => InputTextResponse = textBox.Text);
            ActiveControl = textBox;
        }
    }
}
