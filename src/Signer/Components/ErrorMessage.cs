/*
 * A fixed-size, top-most dialog showing a message in a label that fills the form, above a row of
 * buttons docked at the bottom. The public constructor adds two buttons. The protected one builds
 * only this frame, so subclasses add their own control and buttons through buttons and addButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Signer.Components
{
    /// <summary>
    /// A message with two buttons. Each button closes the dialog and then calls its handler, when
    /// it has one.
    /// </summary>
    public class ErrorMessage : Form
    {
        protected FlowLayoutPanel buttons = new FlowLayoutPanel();

        public ErrorMessage(string title, string message, EventHandler firstHandler, string firstText, EventHandler secondHandler, string secondText)
            : this(title, message)
        {
            addButton(firstText, firstHandler);
            addButton(secondText, secondHandler);
        }

        protected ErrorMessage(string title, string message)
        {
            Text = title;
            ClientSize = new Size(420, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            buttons.Dock = DockStyle.Bottom;
            // Right to left, so the first button added sits at the right edge.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Height = 36;
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(8) });
            Controls.Add(buttons);
        }

        protected Button addButton(string text, EventHandler handler)
        {
            Button button = new Button { Text = text, AutoSize = true };
            // Close runs before the handler, so the handler acts once the dialog is closing; with
            // a null handler, as InputMessage gives its cancel button, the button only closes.
            button.Click += (sender, e) =>
            {
                Close();
                if (handler != null)
                {
                    handler(sender, e);
                }
            };
            buttons.Controls.Add(button);
            return button;
        }
    }
}
