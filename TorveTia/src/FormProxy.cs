/*
 * Dialog that asks for proxy credentials and writes them into the main form's ProxyServerInfo. On
 * load it centres itself over the main form and shows the proxy address, preferring the SSL proxy
 * over the HTTP one. The Login button copies the user name and password into ProxyServerInfo and
 * carries DialogResult.OK. Cancel, also bound to Escape as CancelButton, carries
 * DialogResult.Cancel and changes nothing. UserNameText lets a caller prefill the user name before
 * the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveTia
{
    /// <summary>
    /// プロキシ認証フォーム
    /// </summary>
    public class FormProxy : Form
    {
        #region メンバ変数
        /// <summary>メインフォーム</summary>
        private EducationalLibrary fmMain;
        #endregion

        #region コンストラクタ
        /// <summary>コンストラクタ</summary>
        /// <param name="fmMain">メインフォーム</param>
        public FormProxy(EducationalLibrary fmMain)
        {
            InitializeComponent();

            // メインフォーム
            this.fmMain = fmMain;
        }
        #endregion

        #region プロパティ
        /// <summary>ユーザー名</summary>
        public string UserNameText
        {
            set { this.textUserName.Text = value; }
        }
        #endregion

        #region イベントプロシージャ
        /// <summary>フォームロード</summary>
        /// <param name="sender">インスタンス</param>
        /// <param name="e">イベント引数</param>
        private void FormProxy_Load(object sender, EventArgs e)
        {
            // フォーム表示位置を調整（メイン画面の真ん中）
            this.StartPosition = FormStartPosition.Manual;
            // 最小化している場合は画面の端っこが(-32000, -32000)の値になるため、最小化していたら元に戻しておく
            if (fmMain.Location.X < 0 && fmMain.WindowState == FormWindowState.Minimized) {
                // While the main form is minimized, its Location is off-screen, so it is restored
                // first to give the centring below real coordinates.
                fmMain.WindowState = FormWindowState.Normal;
            }
            // Integer centring example: a main form at (100, 100) sized 800x600 and a dialog sized
            // 460x170 give X = 100 + 340/2 = 270 and Y = 100 + 430/2 = 315.
            this.Location = new Point(fmMain.Location.X + (fmMain.Width - this.Width) / 2, fmMain.Location.Y + (fmMain.Height - this.Height) / 2);

            // ログインボタンにフォーカスを当てる
            this.AcceptButton = buttonLogin;

            // プロキシの情報を取得する（ssl,http）
            string proxy_ip = "";
            // If neither proxy server is set, the label shows an empty address and port 0.
            int proxy_port = 0;
            if (!string.IsNullOrEmpty(fmMain.ProxyServerInfo.ssl_server))
            {
                proxy_ip = fmMain.ProxyServerInfo.ssl_server;
                proxy_port = fmMain.ProxyServerInfo.ssl_port;
            }
            else if (!string.IsNullOrEmpty(fmMain.ProxyServerInfo.http_server))
            {
                proxy_ip = fmMain.ProxyServerInfo.http_server;
                proxy_port = fmMain.ProxyServerInfo.http_port;
            }
            // プロキシ情報をセットする
            this.labelDescription.Text = String.Format(Properties.Resources.CELI0017, proxy_ip, proxy_port);
        }

        /// <summary>ログインボタン クリックイベント</summary>
        /// <param name="sender">インスタンス</param>
        /// <param name="e">イベント引数</param>
        private void buttonLogin_Click(object sender, EventArgs e)
        {
            // プロキシにセットする
            fmMain.ProxyServerInfo.user_id = textUserName.Text;
            // Only the ProxyServerInfo fields are set here; the button's DialogResult of OK
            // reports the outcome.
            fmMain.ProxyServerInfo.password = textPassword.Text;
        }

        /// <summary>
        /// No code is needed, since the button's DialogResult already reports Cancel and no
        /// credentials are written.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {

        }

        private void FormProxy_Shown(object sender, EventArgs e)
        {
            // フォーカスを持っていく
            textUserName.Focus();
            // Runs on Shown rather than Load because focus can only move to a visible control.
            // Selecting the prefilled name lets typing replace it.
            textUserName.SelectAll();
        }
        #endregion

        #region Windows フォーム デザイナで生成されたコード
        /// <summary>使用中のリソースをすべてクリーンアップします。</summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never creates components, so it stays null and only base.Dispose
            // does any work.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonLogin;
        private System.Windows.Forms.TextBox textUserName;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textPassword;
        private System.Windows.Forms.Label labelDescription;

        private void InitializeComponent()
        {
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonLogin = new System.Windows.Forms.Button();
            this.textUserName = new System.Windows.Forms.TextBox();
            this.labelUserName = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textPassword = new System.Windows.Forms.TextBox();
            this.labelDescription = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(281, 82);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 37);
            this.buttonCancel.TabIndex = 0;
            this.buttonCancel.Text = "キャンセル";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += buttonCancel_Click;
            // 
            // buttonLogin
            // 
            this.buttonLogin.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonLogin.Location = new System.Drawing.Point(362, 82);
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.Size = new System.Drawing.Size(75, 37);
            this.buttonLogin.TabIndex = 1;
            this.buttonLogin.Text = "ログイン";
            this.buttonLogin.UseVisualStyleBackColor = true;
            this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);
            // 
            // textUserName
            // 
            this.textUserName.Location = new System.Drawing.Point(66, 33);
            this.textUserName.Name = "textUserName";
            this.textUserName.Size = new System.Drawing.Size(371, 19);
            this.textUserName.TabIndex = 2;
            // 
            // labelUserName
            // 
            this.labelUserName.AutoSize = true;
            this.labelUserName.Location = new System.Drawing.Point(7, 36);
            this.labelUserName.Name = "labelUserName";
            this.labelUserName.Size = new System.Drawing.Size(47, 12);
            this.labelUserName.TabIndex = 3;
            this.labelUserName.Text = "ユーザ名";
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(7, 60);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(52, 12);
            this.labelPassword.TabIndex = 4;
            this.labelPassword.Text = "パスワード";
            // 
            // textPassword
            // 
            this.textPassword.Location = new System.Drawing.Point(66, 57);
            this.textPassword.Name = "textPassword";
            this.textPassword.PasswordChar = '*';
            this.textPassword.Size = new System.Drawing.Size(371, 19);
            this.textPassword.TabIndex = 5;
            // 
            // labelDescription
            // 
            this.labelDescription.AutoSize = true;
            this.labelDescription.Location = new System.Drawing.Point(7, 11);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(296, 12);
            this.labelDescription.TabIndex = 6;
            this.labelDescription.Text = "プロキシ[IP]:[ポート]がユーザー名とパスワードを要求しています";
            // 
            // FormProxy
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(446, 130);
            this.ControlBox = false;
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.textPassword);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.labelUserName);
            this.Controls.Add(this.textUserName);
            this.Controls.Add(this.buttonLogin);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormProxy";
            this.ShowInTaskbar = false;
            this.Text = "ユーザー名とパスワードを入力してください";
            this.Load += new System.EventHandler(FormProxy_Load);
            this.Shown += new System.EventHandler(FormProxy_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #endregion
    }
}
