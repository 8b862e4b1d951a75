/*
 * Shows the fixed sign-in and sign-out notices. Each is a modal MessageBox over the given owner,
 * built from resource strings, with the module name as caption and the information icon.
 */
using System.Windows.Forms;
using FentaDex.Properties;

namespace FentaDex
{
    internal class FentaDexMessage
    {
        private const string CODE_FORMAT = "X8";

        /// <summary>
        /// ログイン成功メッセージ表示
        /// </summary>
        /// <param name="owner"></param>
        public static void ShowLoginMessage(IWin32Window owner)
        {
            MessageBox.Show(owner, Resources.LOGINED_INFO, Resources.MODULE_NAME, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// ログアウトメッセージ表示
        /// </summary>
        /// <param name="owner"></param>
        public static void ShowLogoutMessage(IWin32Window owner)
        {
            MessageBox.Show(owner, Resources.LOGOUTED_INFO, Resources.MODULE_NAME, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }
}
