using System;
using System.Windows.Forms;

namespace CyviRel.AuthenticationProviders.OAuth
{
    /// <summary>
    /// Form to handle authentication from the vault client.
    /// </summary>
    public class ActivateForm : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Public constructor
        /// </summary>
        public ActivateForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on Load, so the form shows only long enough for the sleep and then closes. The
        /// sleep blocks the UI thread, so nothing on this form paints or responds meanwhile.
        /// </summary>
        private void ActivateForm_Load(object sender, EventArgs e)
        {
            // Block main thread for a while so that vault client will get focus to application which opened this, but this window can have time to open and get active.
            System.Threading.Thread.Sleep(100);

            // Close the window and become invisible, released resources etc.
            this.Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if Managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer adds components; the null check keeps
            // Dispose safe when it does not.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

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
    }
}
