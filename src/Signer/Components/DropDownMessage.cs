using System;
using System.Windows.Forms;

namespace Signer.Components
{
    /// <summary>
    /// Offers a choice from a list. The accept handler reads comboBox and closes the dialog with
    /// ClosedHandler once the choice suits it.
    /// </summary>
    public class DropDownMessage : ErrorMessage
    {
        public static ComboBox comboBox;

        public DropDownMessage(string title, string message, string[] items, EventHandler accept) : base(title, message)
        {
            comboBox = new ComboBox { Dock = DockStyle.Bottom, DropDownStyle = ComboBoxStyle.DropDownList };
            comboBox.Items.AddRange(items);
            if (items.Length > 0)
            {
                comboBox.SelectedIndex = 0;
            }
            Controls.Add(comboBox);
            // Above the buttons, which are docked to the bottom first.
            Controls.SetChildIndex(comboBox, 1);
            Button ok = new Button { Text = "OK", AutoSize = true };
            ok.Click += accept;
            buttons.Controls.Add(ok);
            AcceptButton = ok;
        }

        public static void ClosedHandler(object sender, EventArgs e)
        {
            comboBox.FindForm().Close();
        }
    }
}
