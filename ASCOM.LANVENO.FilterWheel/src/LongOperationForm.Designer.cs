namespace ASCOM.LANVENO
{
    partial class LongOperationForm<T> 
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.lblMainMessage = new System.Windows.Forms.Label();
            this.lblHomingState = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblMainMessage
            // 
            this.lblMainMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblMainMessage.Location = new System.Drawing.Point(12, 35);
            this.lblMainMessage.Name = "lblMainMessage";
            this.lblMainMessage.Size = new System.Drawing.Size(404, 35);
            this.lblMainMessage.TabIndex = 0;
            this.lblMainMessage.Text = "Please wait for the operation to compete....";
            this.lblMainMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblHomingState
            // 
            this.lblHomingState.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblHomingState.Location = new System.Drawing.Point(12, 70);
            this.lblHomingState.Name = "lblHomingState";
            this.lblHomingState.Size = new System.Drawing.Size(404, 35);
            this.lblHomingState.TabIndex = 1;
            this.lblHomingState.Text = "...";
            this.lblHomingState.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LongOperationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(428, 144);
            this.Controls.Add(this.lblHomingState);
            this.Controls.Add(this.lblMainMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LongOperationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LANVENO Focuser Homing";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
