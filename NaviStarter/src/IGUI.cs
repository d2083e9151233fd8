/*
 * Routes user prompts through one message-box style call that returns the button the user chose.
 */
using System.Windows.Forms;

namespace DrateMex {
    /// <summary>
    /// Interface with the user
    /// </summary>
    public interface IGUI {
        DialogResult ShowMessage(string body, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton);
    }
}
