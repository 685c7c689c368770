/*
 * Sign-in window that shows the same web app and closes itself when the script bridge raises
 * OnCloseSignInForm. The application exits on close only if no main window is open by then.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace privizo.WinApp
{
    /// <summary>
    /// 登录窗口，打开主窗口后关闭
    /// </summary>
    public class FrmSignIn : Form
    {
        public FrmSignIn()
        {
            Text = "登录";
            ClientSize = new Size(480, 640);
            StartPosition = FormStartPosition.CenterScreen;
            FrmMain.ShowApp(this);
            JSBridge.GetInstance().OnCloseSignInForm += CloseSignInForm;
        }

        private void CloseSignInForm(object sender, EventArgs e)
        {
            // Unsubscribing first keeps a later OnCloseSignInForm from reaching this form once it
            // is closed.
            JSBridge.GetInstance().OnCloseSignInForm -= CloseSignInForm;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (!System.Windows.Forms.Application.OpenForms.OfType<FrmMain>().Any())
            {
                System.Windows.Forms.Application.Exit();
            }
        }
    }
}
