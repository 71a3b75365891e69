using System.ComponentModel;
using System.Windows.Forms;

namespace WebAgent.View
{
    partial class FileDownloadDialog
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
            var resources = new ComponentResourceManager(typeof(FileDownloadDialog));
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this._title = new Label();
            this._cancel = new Button();
            this._progress = new ProgressBar();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this._title, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this._cancel, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this._progress, 0, 1);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // _title
            // 
            resources.ApplyResources(this._title, "_title");
            this.tableLayoutPanel1.SetColumnSpan(this._title, 2);
            this._title.Name = "_title";
            // 
            // _cancel
            // 
            resources.ApplyResources(this._cancel, "_cancel");
            this._cancel.Name = "_cancel";
            this._cancel.UseVisualStyleBackColor = true;
            this._cancel.Click += new System.EventHandler(this._cancel_Click);
            // 
            // _progress
            // 
            resources.ApplyResources(this._progress, "_progress");
            this._progress.Name = "_progress";
            this._progress.Style = ProgressBarStyle.Continuous;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FileDownloadDialog";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private TableLayoutPanel tableLayoutPanel1;
        private Label _title;
        private Button _cancel;
        private ProgressBar _progress;
    }
}
