/*
 * Builds a borderless, always-on-top panel of buttons stacked top to bottom, from a resource list
 * passed in as untyped objects. Each resource button calls the MainForm's PlayResource,
 * PlayResourceStat and HideNavBar in that order. Two fixed buttons at the end call
 * ShowMainWindowTimer and ChangeClassState. Visibility shows or hides the whole panel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace miderel
{
    /// <summary>
    /// 上课时的导航面板：列出本节课的资源，以及倒计时和退出上课
    /// </summary>
    public class NavBall : Form
    {
        /// <param name="resources">页面传入的资源列表，每项含 meta_id、meta_type、tag、title</param>
        public NavBall(object resources, MainForm mainForm)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
            };
            // resources must be a sequence of string-keyed dictionaries, or these casts throw.
            // ?.ToString turns a null value into a null string.
            foreach (object item in (IEnumerable<object>)resources)
            {
                IDictionary<string, object> resource = (IDictionary<string, object>)item;
                // resource is declared inside the loop body, so each button's handler reads its
                // own item and not the last one.
                panel.Controls.Add(NewButton(resource["title"]?.ToString(), () =>
                {
                    string meta_id = resource["meta_id"]?.ToString();
                    string meta_type = resource["meta_type"]?.ToString();
                    string tag = resource["tag"]?.ToString();
                    mainForm.PlayResource(meta_id, meta_type, tag);
                    mainForm.PlayResourceStat(meta_id, meta_type, tag);
                    mainForm.HideNavBar();
                }));
            }
            panel.Controls.Add(NewButton("倒计时", () => mainForm.ShowMainWindowTimer()));
            panel.Controls.Add(NewButton("退出上课", () => mainForm.ChangeClassState()));
            Controls.Add(panel);
        }

        private static Button NewButton(string text, MethodInvoker onClick)
        {
            // The buttons have a fixed size of 200 by 36 pixels, and the AutoSize settings grow
            // the panel and the form to fit them all.
            Button button = new Button { Text = text, Width = 200, Height = 36 };
            button.Click += (sender, e) => onClick();
            return button;
        }

        public void Visibility(bool visible)
        {
            if (visible)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }
    }
}
