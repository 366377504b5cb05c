/*
 * A form that closes itself shortly after it loads: the constructor builds it through
 * InitializeComponent, which hooks Load to a handler that sleeps 100 ms and then calls Close.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;

namespace CyviRel.SamlLoginHelper
{
    public class ActivateForm : System.Windows.Forms.Form
    {
        private IContainer components = null;

        public ActivateForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the UI thread during Load, so the 100 ms sleep blocks this form's message loop
        /// until Close is called.
        /// </summary>
        private void ActivateForm_Load(object sender, EventArgs e)
        {
            Thread.Sleep(100);
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Nothing shown assigns components, so while it stays null only the base disposal
            // runs.
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ActivateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(776, 580);
            this.Name = "ActivateForm";
            this.Text = "ActivateForm";
            this.Load += new System.EventHandler(this.ActivateForm_Load);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
