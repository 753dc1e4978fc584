/*
 * Stand-in for Microsoft.WindowsCE.Forms.Notification, the device's message balloon. Text is the
 * balloon's HTML: its plain text is shown, and each <a href=...> link becomes a link whose click
 * raises ResponseSubmitted with the href. Visible shows or hides a small window at the bottom
 * right of the screen and raises BalloonChanged; after InitialDuration seconds it hides itself.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OpenNETCF.WindowsCE.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class Notification : IDisposable
    {
        public event ResponseSubmittedEventHandler ResponseSubmitted;
        public event BalloonChangedEventHandler BalloonChanged;

        public int InitialDuration;
        public string Text = string.Empty;
        public Icon Icon;

        private BalloonForm form;
        private Timer timer;
        private bool visible;

        public Notification()
        {
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value)
                    return;
                visible = value;
                if (visible)
                    Show();
                else if (form != null)
                {
                    timer.Stop();
                    // closed rather than hidden: Mono's X11 Hide can wait forever for a balloon just shown
                    form.Dispose();
                    form = null;
                }
                if (BalloonChanged != null)
                    BalloonChanged(this, new BalloonChangedEventArgs(visible));
            }
        }

        /// <summary>
        /// The balloon window while it is shown (null before the first show, once hidden and after Dispose).
        /// </summary>
        public Form Window
        {
            get { return form; }
        }

        private void Show()
        {
            if (form != null)
                form.Dispose();
            form = new BalloonForm();
            form.Text = string.Empty;
            if (Icon != null)
                form.Icon = Icon;

            string html = Text;
            Label body = new Label();
            // The device balloon renders the HTML itself, but this stub shows only the text left
            // after the links and tags are removed. Formatting is lost, and only links can raise
            // ResponseSubmitted.
            body.Text = PlainText(Regex.Replace(html, "<a\\s[^>]*>.*?</a>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline));
            body.Location = new Point(4, 4);
            body.Size = new Size(232, 60);
            form.Controls.Add(body);

            int left = 4;
            foreach (Match m in Regex.Matches(html, "<a\\s+href\\s*=\\s*(\"([^\"]*)\"|([^\\s>]*))[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                LinkLabel link = new LinkLabel();
                link.Text = PlainText(m.Groups[4].Value);
                link.Tag = System.Web.HttpUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                link.Location = new Point(left, 68);
                link.AutoSize = true;
                link.LinkClicked += new LinkLabelLinkClickedEventHandler(link_LinkClicked);
                form.Controls.Add(link);
                left += 116;
            }

            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            form.Location = new Point(wa.Right - form.Width, wa.Bottom - form.Height);
            form.Show();

            if (timer == null)
            {
                timer = new Timer();
                timer.Tick += new EventHandler(timer_Tick);
            }
            if (InitialDuration > 0)
            {
                timer.Interval = InitialDuration * 1000;
                timer.Start();
            }
        }

        private static string PlainText(string html)
        {
            string s = Regex.Replace(html, "<br\\s*/?>|<hr\\s*/?>", "\r\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]*>", string.Empty);
            s = s.Replace("&nbsp", " ");
            return System.Web.HttpUtility.HtmlDecode(s).Trim();
        }

        private void link_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (ResponseSubmitted != null)
                ResponseSubmitted(this, new ResponseSubmittedEventArgs((string)((LinkLabel)sender).Tag));
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            Visible = false;
        }

        public void Dispose()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
            if (form != null)
            {
                form.Dispose();
                form = null;
            }
            visible = false;
        }

        private class BalloonForm : Form
        {
            public BalloonForm()
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                ClientSize = new Size(240, 92);
                BackColor = SystemColors.Info;
            }

            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }
        }
    }
}
