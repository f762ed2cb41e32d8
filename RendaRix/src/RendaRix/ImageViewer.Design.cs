/*
 * Builds the viewer's layout: a toolbar above an auto-scrolling panel holding a hidden zooming
 * PictureBox and a nearest-neighbour ImageBox.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RendaRix
{
	public partial class ImageViewer
	{
		#region Fields

		private IContainer components;
		
		private ToolStrip toolStrip1;
		private Panel imagePanel;
		private PictureBox pictureBox;
		private ImageBox imageBox;
		
		#endregion
		
		#region Methods

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Layout stays suspended until every child is configured.
		/// </summary>
		private void InitializeComponent()
		{
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.imagePanel = new System.Windows.Forms.Panel();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.imageBox = new RendaRix.ImageBox();
			this.imagePanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.ImageScalingSize = new System.Drawing.Size(24, 24);
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Padding = new System.Windows.Forms.Padding(0);
			this.toolStrip1.Size = new System.Drawing.Size(512, 38);
			this.toolStrip1.TabIndex = 1;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// imagePanel
			// 
			this.imagePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.imagePanel.AutoScroll = true;
			this.imagePanel.Controls.Add(this.imageBox);
			this.imagePanel.Controls.Add(this.pictureBox);
			this.imagePanel.Location = new System.Drawing.Point(0, 28);
			this.imagePanel.Name = "imagePanel";
			this.imagePanel.Size = new System.Drawing.Size(512, 484);
			this.imagePanel.TabIndex = 2;
			// 
			// pictureBox
			// 
			this.pictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pictureBox.Location = new System.Drawing.Point(0, 0);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(87, 79);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pictureBox.TabIndex = 1;
			this.pictureBox.TabStop = false;
			this.pictureBox.Visible = false;
			// 
			// imageBox
			// 
			this.imageBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.imageBox.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			this.imageBox.Location = new System.Drawing.Point(3, 3);
			this.imageBox.Margin = new System.Windows.Forms.Padding(0);
			this.imageBox.Name = "imageBox";
			this.imageBox.Size = new System.Drawing.Size(506, 478);
			this.imageBox.TabIndex = 2;
			this.imageBox.ZoomIncrement = 5;
			// 
			// ImageViewer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.imagePanel);
			this.Controls.Add(this.toolStrip1);
			this.Name = "ImageViewer";
			this.Size = new System.Drawing.Size(512, 512);
			this.imagePanel.ResumeLayout(false);
			this.imagePanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
