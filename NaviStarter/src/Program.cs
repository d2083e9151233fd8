/*
 * Entry point that runs ProxyServerForm as the application's main form.
 */
#region

using System;
using System.Windows.Forms;

#endregion

namespace DrateMex {
    internal static class Program {
        [MTAThread]
        static void Main () {
            Application.Run (new ProxyServerForm ());
        }
    }
}
