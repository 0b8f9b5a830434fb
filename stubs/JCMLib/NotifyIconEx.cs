// Stand-in for the outside JCMLib library, which no package registry serves: only the members
// that TunnelRat calls, wrapped around System.Windows.Forms.NotifyIcon.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JCMLib
{
	/// <summary>
	/// Tray icon with a tooltip and balloons, wrapping System.Windows.Forms.NotifyIcon.
	/// </summary>
	public class NotifyIconEx
	{
		/// <summary>
		/// The icon shown beside a balloon's text.
		/// </summary>
		public enum NotifyInfoFlags { None, Info, Warning, Error }

		/// <summary>
		/// The tray shows at most 63 characters of a tooltip.
		/// </summary>
		private const int MaxTipLength = 63;

		private NotifyIcon niIcon = new NotifyIcon();
		private string strTip = "";

		/// <summary>
		/// The tray icon goes away when the application exits.
		/// </summary>
		public NotifyIconEx()
		{
			Application.ApplicationExit += new EventHandler(OnApplicationExit);
		}

		private void OnApplicationExit(object sender, EventArgs e)
		{
			niIcon.Dispose();
		}

		public ContextMenu ContextMenu
		{
			get { return niIcon.ContextMenu; }
			set { niIcon.ContextMenu = value; }
		}

		public Icon Icon
		{
			get { return niIcon.Icon; }
			set { niIcon.Icon = value; }
		}

		public string Text
		{
			get { return Tip; }
			set { Tip = value; }
		}

		/// <summary>
		/// The tooltip. The whole text is kept; the tray is given as much as it can show.
		/// </summary>
		public string Tip
		{
			get { return strTip; }
			set
			{
				strTip = value;
				niIcon.Text = value.Length > MaxTipLength ? value.Substring(0, MaxTipLength) : value;
			}
		}

		public bool Visible
		{
			get { return niIcon.Visible; }
			set { niIcon.Visible = value; }
		}

		public void ShowBalloon(string title, string text, NotifyInfoFlags type, uint timeoutMs)
		{
			niIcon.BalloonTipTitle = title;
			niIcon.BalloonTipText = text;
			niIcon.BalloonTipIcon = (ToolTipIcon)type;
			niIcon.ShowBalloonTip((int)timeoutMs);
		}
	}
}
