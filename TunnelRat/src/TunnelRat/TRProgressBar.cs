/*
 * Paints a bar whose filled width is proportional to Value, with the whole-number share of Max
 * centred over it as a percentage. OnLoad adds a sunken-border panel and records its client size
 * and border thickness, which Drawbar then uses on every paint. Setting Value repaints at once.
 * The Min, Max and Value setters check each other, but Min is only checked against Max once Max
 * has been set explicitly.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TunnelRat
{
	/// <summary>
	/// Progress bar control that draws its value as a percentage over a coloured bar
	/// </summary>
	public class TRProgressBar : System.Windows.Forms.UserControl
	{
		private Panel pnlBorder;
		private int iWidth;
		private int iHeight;
		private int iBorderThickness;	
		private SizeF stringsize;

		private int pMin			= 0;
		private int pMax			= 100;
		/// <summary>
		/// Stays true until Max is first assigned, so Min may be set above the default 100 before
		/// Max; after that the Min setter enforces Min &lt;= Max.
		/// </summary>
		private bool pMaxDefault	= true;
		private int pValue			= 0;
		private Color pTextColor	= Color.Red;
		private Color pBarColor		= Color.Blue;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TRProgressBar()
		{			
			InitializeComponent();
			stringsize = new SizeF();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// TRProgressBar
			// 
			this.Name = "TRProgressBar";
			this.Size = new System.Drawing.Size(336, 24);
		}
		#endregion
		public int Min
		{
			get
			{return pMin;}
			set
			{
				if (value > pMax && !pMaxDefault)
					throw new ApplicationException("Min cannot be greater than Max");
				pMin = value;
			}
		}

		public int Max
		{
			get
			{return pMax;}
			set
			{
				// Keeping Max at 1 or more stops Drawbar from dividing by zero.
				if (value < 1)
					throw new ApplicationException("Max cannot be less than 1");
				if (value < pMin || value < pValue)
					throw new ApplicationException("Max cannot be less than Min or Value");
				pMax = value;
				pMaxDefault = false;
			}
		}

		public int Value
		{
			get
			{return pValue;}

			set
			{
				if (value > pMax)
					throw new ApplicationException("Value cannot exceed Max");
				if( value < pMin)
					throw new ApplicationException("Value cannot be less than Min");

				pValue = value;
				// Invalidate queues a repaint and DoEvents processes it now, so the bar moves even
				// while the UI thread is busy, for example in an update loop.
				Invalidate(new Rectangle(0,0, this.Width, this.Height));
				Application.DoEvents();
			}
		}

		public Color TextColor
		{
			get
			{return pTextColor;}
			set
			{pTextColor = value;}
		}
		
		public Color BarColor
		{
			get
			{return pBarColor;}
			set
			{pBarColor = value;}
		}


		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			pnlBorder = new Panel();
			pnlBorder.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D ;
			pnlBorder.Size = this.Size ;
			
			this.Controls.Add(pnlBorder);
			pnlBorder.BackColor = System.Drawing.Color.Transparent;
			pnlBorder.Show();

			iHeight = pnlBorder.ClientSize.Height ;
			iWidth = pnlBorder.ClientSize.Width;
			
			// Half the height lost to the 3D border, for example a control 24 high with 20 client
			// rows gives 2.
			iBorderThickness = (this.Height -iHeight)/2;		
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);
			Drawbar(e);
			
		}

		protected void Drawbar( System.Windows.Forms.PaintEventArgs e)
		{
			int barWidth;
			// Fraction of Max times the inner width, for example Value 50, Max 100 and width 356
			// give 178 pixels. Min is not subtracted.
			barWidth = (int)( (float)this.pValue / this.pMax  *iWidth);
			// The same share of Max in whole percent, so Value 100 of Max 200 reads 50%.
			string strPercent = this.pValue * 100 / this.pMax + "%";


			stringsize = e.Graphics.MeasureString(strPercent, this.Font);

			Brush fontBrush = new SolidBrush(pTextColor);
			Brush barBrush = new SolidBrush(pBarColor);
			Brush fillBrush = new SolidBrush(this.BackColor);

			e.Graphics.FillRectangle(fillBrush,iBorderThickness ,iBorderThickness  , iWidth , this.Height);
			e.Graphics.FillRectangle(barBrush, iBorderThickness, iBorderThickness , barWidth  , this.Height);
			// Centres the text horizontally, and vertically using 80% of its measured height.
			e.Graphics.DrawString(strPercent, this.Font ,fontBrush , (float)iWidth/2 - (stringsize.Width/2) , (float)iHeight/2 - (stringsize.Height*(0.8f))/2 );
			fontBrush.Dispose();
			barBrush.Dispose();
			fillBrush.Dispose();
		}

	}
}
