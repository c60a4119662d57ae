using System;
using System.Windows.Forms;

namespace TorveTia
{
    /// <summary>
    /// ダイアログ表示中にメイン画面を覆うレイヤー（枠なし・タスクバー非表示）
    /// </summary>
    public class FormLayer : Form
    {
        public FormLayer()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
        }

        /// <summary>
        /// 表示後、所有するダイアログをレイヤーより手前に出す
        /// （ウィンドウマネージャーのない環境では所有関係で重なり順が決まらないため）
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Application.Idle += RaiseOwnedForms;
        }

        /// <summary>
        /// 閉じるときは所有するダイアログも閉じる（Windows と同じ動作）
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.Idle -= RaiseOwnedForms;
            foreach (Form form in this.OwnedForms)
            {
                form.Close();
            }
            base.OnFormClosed(e);
        }

        private void RaiseOwnedForms(object sender, EventArgs e)
        {
            foreach (Form form in this.OwnedForms)
            {
                if (form.Visible)
                {
                    Application.Idle -= RaiseOwnedForms;
                    form.BringToFront();
                }
            }
        }
    }
}
