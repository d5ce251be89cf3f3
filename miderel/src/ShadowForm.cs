/*
 * Draws a shadow for a borderless form using a second Skin form that is black, 30 percent opaque
 * and a few pixels larger on every side. Moving, resizing, showing, hiding and closing the form
 * are each passed on to the Skin. changeSkinSize rescales that margin.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MyShadowForm
{
    /// <summary>
    /// 无边框窗体（标题栏由页面绘制），背后的Skin窗体绘制阴影，并跟随窗体的位置、大小和显示
    /// </summary>
    public class ShadowForm : Form
    {
        private const int SHADOW_WIDTH = 6;

        private int shadowWidth = SHADOW_WIDTH;

        public Form Skin { get; private set; }

        public ShadowForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            Skin = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                BackColor = Color.Black,
                Opacity = 0.3,
            };
            // The Skin's window is made before the form's, so that it lies behind it.
            IntPtr skinHandle = Skin.Handle;
        }

        /// <summary>
        /// 按DPI缩放阴影
        /// </summary>
        public void changeSkinSize(double factor)
        {
            // The cast truncates, so a factor of 1.5 gives 9 pixels and 1.25 gives 7 rather than
            // 7.5.
            shadowWidth = (int)(SHADOW_WIDTH * factor);
            FollowSkin();
        }

        private void FollowSkin()
        {
            Rectangle bounds = Bounds;
            // Inflate grows each side. A form at (100, 100) that is 800 by 600, with a 6-pixel
            // margin, gives a Skin at (94, 94) that is 812 by 612.
            bounds.Inflate(shadowWidth, shadowWidth);
            Skin.Bounds = bounds;
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            FollowSkin();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FollowSkin();
        }

        protected override void SetVisibleCore(bool value)
        {
            if (value)
            {
                // The Skin is sized and shown before the form itself becomes visible.
                FollowSkin();
                Skin.Show();
            }
            else
            {
                Skin.Hide();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Skin.Close();
        }
    }
}
