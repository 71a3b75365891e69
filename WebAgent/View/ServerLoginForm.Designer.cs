using System.ComponentModel;
using System.Windows.Forms;
using WebAgent.Properties;

namespace WebAgent.View
{
    partial class ServerLoginForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var resources = new ComponentResourceManager(typeof(ServerLoginForm));
            this._contextMenu = new ContextMenuStrip(this.components);
            this._cutMenuItem = new ToolStripMenuItem();
            this._copyMenuItem = new ToolStripMenuItem();
            this._pasteMenuItem = new ToolStripMenuItem();
            this._errorLayout = new global::System.Windows.Forms.TableLayoutPanel();
            this._warningIcon = new global::System.Windows.Forms.PictureBox();
            this._message = new global::System.Windows.Forms.Label();
            this._retry = new global::System.Windows.Forms.Button();
            this._browser = new WebBrowserEx();
            this._contextMenu.SuspendLayout();
            this._errorLayout.SuspendLayout();
            ((global::System.ComponentModel.ISupportInitialize)(this._warningIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // _contextMenu
            // 
            this._contextMenu.Items.AddRange(new ToolStripItem[] {
            this._cutMenuItem,
            this._copyMenuItem,
            this._pasteMenuItem});
            this._contextMenu.Name = "_contextMenu";
            resources.ApplyResources(this._contextMenu, "_contextMenu");
            // 
            // _cutMenuItem
            // 
            this._cutMenuItem.Name = "_cutMenuItem";
            resources.ApplyResources(this._cutMenuItem, "_cutMenuItem");
            // 
            // _copyMenuItem
            // 
            this._copyMenuItem.Name = "_copyMenuItem";
            resources.ApplyResources(this._copyMenuItem, "_copyMenuItem");
            // 
            // _pasteMenuItem
            // 
            this._pasteMenuItem.Name = "_pasteMenuItem";
            resources.ApplyResources(this._pasteMenuItem, "_pasteMenuItem");
            // 
            // _errorLayout
            // 
            resources.ApplyResources(this._errorLayout, "_errorLayout");
            this._errorLayout.Controls.Add(this._warningIcon, 1, 1);
            this._errorLayout.Controls.Add(this._message, 2, 1);
            this._errorLayout.Controls.Add(this._retry, 2, 2);
            this._errorLayout.Name = "_errorLayout";
            // 
            // _warningIcon
            // 
            this._warningIcon.Image = Properties.Resources.warning;
            resources.ApplyResources(this._warningIcon, "_warningIcon");
            this._warningIcon.Name = "_warningIcon";
            this._warningIcon.TabStop = false;
            // 
            // _message
            // 
            resources.ApplyResources(this._message, "_message");
            this._message.Name = "_message";
            // 
            // _retry
            // 
            resources.ApplyResources(this._retry, "_retry");
            this._retry.Name = "_retry";
            this._retry.UseVisualStyleBackColor = true;
            // 
            // _browser
            // 
            this._browser.AllowWebBrowserDrop = false;
            this._browser.ContextMenuStrip = this._contextMenu;
            resources.ApplyResources(this._browser, "_browser");
            this._browser.IsWebBrowserContextMenuEnabled = false;
            this._browser.Name = "_browser";
            this._browser.ScriptErrorsSuppressed = true;
            this._browser.ScrollBarsEnabled = false;
            this._browser.WebBrowserShortcutsEnabled = false;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._errorLayout);
            this.Controls.Add(this._browser);
            this.Name = "ServerLoginForm";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this._contextMenu.ResumeLayout(false);
            this._errorLayout.ResumeLayout(false);
            this._errorLayout.PerformLayout();
            ((global::System.ComponentModel.ISupportInitialize)(this._warningIcon)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private WebBrowserEx _browser;
        private ContextMenuStrip _contextMenu;
        private ToolStripMenuItem _cutMenuItem;
        private ToolStripMenuItem _copyMenuItem;
        private ToolStripMenuItem _pasteMenuItem;
        private TableLayoutPanel _errorLayout;
        private PictureBox _warningIcon;
        private Label _message;
        private Button _retry;
    }
}
