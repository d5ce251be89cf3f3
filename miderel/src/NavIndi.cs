/*
 * Shows a 64-pixel square, always-on-top button at the right edge of the primary screen that shows
 * or hides a NavBall. Init must pass in the NavBall before the first click, because Mouse_click
 * reads nav.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace miderel
{
    /// <summary>
    /// 上课时的悬浮球：点击显示或隐藏导航面板
    /// </summary>
    public class NavIndi : Form
    {
        private NavBall nav;

        public NavIndi()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(64, 64);
            BackColor = Color.SteelBlue;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Places the ball at the right edge, centered vertically. For a 1920 by 1040 working
            // area with its top at 0, the ball sits at (1856, 488).
            Location = new Point(area.Right - Width, area.Top + (area.Height - Height) / 2);
            Label label = new Label
            {
                Text = "导航",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            label.Click += (sender, e) => Mouse_click();
            Controls.Add(label);
        }

        public void Init(NavBall nav)
        {
            this.nav = nav;
        }

        /// <summary>
        /// 面板隐藏时显示在悬浮球旁边，显示时隐藏
        /// </summary>
        public void Mouse_click()
        {
            if (nav.Visible)
            {
                nav.Visibility(false);
                return;
            }
            // The panel is placed just to the left of the ball, with its vertical center level
            // with the ball's.
            nav.Location = new Point(Left - nav.Width, Top + (Height - nav.Height) / 2);
            nav.Visibility(true);
        }
    }
}
