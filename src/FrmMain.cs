/*
 * Main window that hosts the web app in an embedded browser and ends the message loop when it
 * closes. ShowApp is shared with the sign-in window, so both forms load the same app page with the
 * same script bridge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace privizo.WinApp
{
    /// <summary>
    /// 主窗口，关闭时退出程序
    /// </summary>
    public class FrmMain : Form
    {
        public FrmMain()
        {
            Text = "单词教学宝";
            ClientSize = new Size(1280, 800);
            ShowApp(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Main runs the message loop without a main form, so this window closing would not end
            // the process without an explicit Exit.
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// 在窗口中打开应用主页，页面加载完成前显示 loading 图片
        /// </summary>
        internal static void ShowApp(Form form)
        {
            var loading = new PictureBox { Dock = DockStyle.Fill, Image = Properties.Resources.loading, SizeMode = PictureBoxSizeMode.CenterImage };
            var webBrowser = new WebBrowser { Dock = DockStyle.Fill, ObjectForScripting = JSBridge.GetInstance() };
            webBrowser.DocumentCompleted += (sender, e) => loading.Visible = false;
            // Added before the browser, so it sits in front in the z-order and covers the browser
            // until DocumentCompleted hides it.
            form.Controls.Add(loading);
            form.Controls.Add(webBrowser);
            webBrowser.Navigate(Settings.Application.GetAppUrl());
        }
    }
}
