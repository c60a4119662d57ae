using System.Drawing;
using System.Windows.Forms;

namespace TorveTia
{
    /// <summary>
    /// 進捗表示フォーム
    /// </summary>
    public class FormProgress : Form
    {
        private readonly Label labelTarget = new Label { AutoSize = true, Location = new Point(20, 20) };
        private readonly Label labelPercent = new Label { AutoSize = true, Location = new Point(20, 50) };
        private readonly Label labelNotice = new Label { AutoSize = true, Location = new Point(20, 80) };

        public FormProgress()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(420, 120);
            this.Controls.AddRange(new Control[] { labelTarget, labelPercent, labelNotice });
        }

        /// <summary>
        /// 表示文字を設定する（どのスレッドからでも呼べる）
        /// </summary>
        /// <param name="target">対象</param>
        /// <param name="percent">進捗</param>
        /// <param name="notice">注意文</param>
        public void SetText(string target, string percent, string notice)
        {
            if (this.IsHandleCreated && this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => SetText(target, percent, notice)));
                return;
            }
            labelTarget.Text = target;
            labelPercent.Text = percent;
            labelNotice.Text = notice;
        }
    }
}
