using System;
using System.Windows.Forms;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>Shows an error to the user.</summary>
    public static class FormError
    {
        public static void ShowError(Exception ex)
        {
            ShowError(ex.Message + Environment.NewLine + Environment.NewLine + ex);
        }

        public static void ShowError(string message)
        {
            MessageBox.Show(message, "PrintableCal", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
