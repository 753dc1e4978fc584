/*
 * Shows a borderless startup window inset from the screen edges, with a status label along its
 * bottom and an optional centered picture. The constructor shows it at once, and the setters pump
 * messages so each update appears while startup keeps the thread busy.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace mChat.Core
	{
	public class mgsSplash : Form
	{
		#region Form Designer
		private System.Windows.Forms.Label lbl;
		Bitmap image;

		public mgsSplash()
		{
			InitializeComponent();
		
			Show();
			Application.DoEvents();
		}

		~mgsSplash()
		{
			if(image!=null) image.Dispose();
		}

		/// <summary>
		/// Margins double on screens at least 320 pixels both ways; a 240x320 screen gives a
		/// 180x265 window at 30,30.
		/// </summary>
		private void InitializeComponent()
		{
			int Density=1;
			int H,W;
			int Left=30,Top=30;
			Rectangle r=Screen.PrimaryScreen.Bounds;
			H=r.Height;
			W=Screen.PrimaryScreen.Bounds.Width;
			
			if((H>=320)&(W>=320)) Density=2;
			
			Left*=Density;
			Top=Left;
			W-=(Left*2);
			H-=((Top*Density)+(25*Density));

			MaximizeBox=false;
			MinimizeBox=false;
			FormBorderStyle=FormBorderStyle.None;
			ClientSize=new System.Drawing.Size(W, H);
			Location=new System.Drawing.Point(Top, Left);
			Paint += new PaintEventHandler(mgsSplash_Paint);

			lbl=new Label();
			lbl.Font=new Font("Tahoma",8,FontStyle.Bold);
			lbl.Height*=Density;
			lbl.Width=Width-2;
			lbl.Left=1;
			lbl.Top=Height-lbl.Height-1;
			lbl.Text="Preparing Sm@per...";
			Controls.Add(lbl);

		}
		#endregion

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			base.OnPaintBackground (e);
		}
	
		private void mgsSplash_Paint(object sender, PaintEventArgs e)
		{
			Pen RectPen=new Pen(System.Drawing.Color.Black);
			e.Graphics.DrawRectangle(RectPen, new Rectangle(0,0,ClientRectangle.Width-1,ClientRectangle.Height-1));
			RectPen.Dispose();
			if(image!=null)
			{
				int bx=2;
				int by=2;
				if(image.Width<(ClientRectangle.Width-4))
					bx=ClientRectangle.Width/2-image.Width/2;
				if(image.Height<(ClientRectangle.Height-4-lbl.Height))
					by=ClientRectangle.Height/2-image.Height/2;
				e.Graphics.DrawImage(image,bx,by);
			}
		}

		public void SetSplashText(string text)
		{
			lbl.Text=text;
			Application.DoEvents();
		}

		public void SetSplashImage(Bitmap bmp)
		{
			image=bmp;
			Invalidate();
			Application.DoEvents();
		}


	}

}
