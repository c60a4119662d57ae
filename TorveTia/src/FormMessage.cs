/*
 * Shows a borderless modal OK or yes/no dialog centred over the main window and returns the button
 * that closed it. Show runs on the main window's thread and skips any text that is already listed
 * in that window's messageList. The constructor splits the text and sizes the form, and Load lays
 * a half-transparent black layer over the main window, which then owns the dialog. A button
 * records its result and closes the layer, and closing re-enables the main window and removes the
 * text from messageList so the text can be shown again.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ETC = TorveTia.EduLibConstant.WINDOW_MESSAGES;

namespace TorveTia
{
	public class FormMessage : Form
	{
		private const string BorderColor = "#003296";

		/// <summary>
		/// Set by the button handlers and read by Show after ShowDialog returns; it stays
		/// DialogResult.None if no button was pressed.
		/// </summary>
		public DialogResult returnValue;

		private Point mousePoint;

		private EducationalLibrary fmMain;

		/// <summary>
		/// Null when no dimming layer was built, and then the buttons close this form directly.
		/// </summary>
		private FormLayer fmLayer;

		/// <summary>
		/// The full text, including any @@@ separator, which is the key added to and removed from
		/// the main window's messageList.
		/// </summary>
		private string message;

		private System.ComponentModel.IContainer components;

		private Panel panelBase;

		private Panel panelTop;

		private Panel panelBottom;

		private Button buttonOk;

		private Button buttonNo;

		private Button buttonYes;

		private Panel panelMiddle;

		private Label labelMessage;

		private Label labelText;

		[DllImport("User32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam, int lParam);

		private void FormMessage_Load(object sender, EventArgs e)
		{
			Invoke(new MethodInvoker(delegate
			{
				// The layer is built only after the main window has loaded and has a non-zero
				// client height; otherwise the dialog shows undimmed and closing only clears the
				// messageList entry.
				if (fmMain.isLoaded && fmMain.ClientSize.Height > 0)
				{
					fmLayer = new FormLayer
					{
						Size = fmMain.ClientSize,
						StartPosition = FormStartPosition.Manual,
						Location = fmMain.PointToScreen(fmMain.ClientRectangle.Location),
						BackColor = ColorTranslator.FromHtml("#000000"),
						Opacity = 0.5
					};
					fmLayer.Show();
					// The chain main window, then layer, then dialog keeps the layer above the
					// main window and the dialog above the layer; disabling the main window
					// blocks clicks that pass through the layer.
					fmMain.AddOwnedForm(fmLayer);
					fmMain.Enabled = false;
					fmLayer.AddOwnedForm(this);
					// Keeps the layer over the main client area while the main window is moved
					// or resized, until this dialog closes.
					EventHandler move = delegate
					{
						fmMain.Invoke(new MethodInvoker(delegate
						{
							fmLayer.Location = fmMain.PointToScreen(fmMain.ClientRectangle.Location);
						}));
					};
					EventHandler resize = delegate
					{
						fmMain.Invoke(new MethodInvoker(delegate
						{
							fmLayer.Size = fmMain.ClientSize;
						}));
					};
					fmMain.Move += move;
					fmMain.Resize += resize;
					base.FormClosing += delegate
					{
						fmMain.Invoke(new MethodInvoker(delegate
						{
							fmMain.Move -= move;
							fmMain.Resize -= resize;
							fmMain.Enabled = true;
						}));
						fmMain.messageList.Remove(message);
					};
				}
				else
				{
					base.FormClosing += delegate
					{
						fmMain.messageList.Remove(message);
					};
				}
			}));
		}

		private void buttonOk_Click(object sender, EventArgs e)
		{
			returnValue = DialogResult.OK;
			// Closing the layer also closes its owned dialog, which ends ShowDialog and runs the
			// FormClosing handler; returnValue is set first so that Show reads the right result.
			if (fmLayer != null)
			{
				fmLayer.Close();
			}
			else
			{
				Close();
			}
		}

		private void buttonYes_Click(object sender, EventArgs e)
		{
			returnValue = DialogResult.Yes;
			if (fmLayer != null)
			{
				fmLayer.Close();
			}
			else
			{
				Close();
			}
		}

		private void buttonNo_Click(object sender, EventArgs e)
		{
			returnValue = DialogResult.No;
			if (fmLayer != null)
			{
				fmLayer.Close();
			}
			else
			{
				Close();
			}
		}

		private void panelTop_MouseDown(object sender, MouseEventArgs e)
		{
			MouseDownEx(e);
		}

		private void panelBase_MouseDown(object sender, MouseEventArgs e)
		{
			MouseDownEx(e);
		}

		private void labelMessage_MouseDown(object sender, MouseEventArgs e)
		{
			MouseDownEx(e);
		}

		private void panelBottom_MouseDown(object sender, MouseEventArgs e)
		{
			MouseDownEx(e);
		}

		private void panelMiddle_MouseDown(object sender, MouseEventArgs e)
		{
			MouseDownEx(e);
		}

		private void panelTop_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void panelBase_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void labelMessage_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void panelBottom_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void panelMiddle_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void panelMiddle_Paint(object sender, PaintEventArgs e)
		{
			// Draws the top, left and right edges, and panelBottom draws the bottom, left and
			// right, so together they frame the dialog; far edges use Width - 1 because a 710-wide
			// panel ends at x = 709.
			Pen pen = new Pen(ColorTranslator.FromHtml(BorderColor));
			Rectangle rectangle = new Rectangle(0, 0, ((Panel)sender).Width, ((Panel)sender).Height);
			e.Graphics.DrawLine(pen, new Point(rectangle.Left, rectangle.Top), new Point(rectangle.Width - 1, rectangle.Top));
			e.Graphics.DrawLine(pen, new Point(rectangle.Left, rectangle.Top), new Point(rectangle.Left, rectangle.Height - 1));
			e.Graphics.DrawLine(pen, new Point(rectangle.Width - 1, rectangle.Top), new Point(rectangle.Width - 1, rectangle.Height - 1));
			pen.Dispose();
			base.OnPaint(e);
		}

		private void panelBottom_Paint(object sender, PaintEventArgs e)
		{
			Pen pen = new Pen(ColorTranslator.FromHtml(BorderColor));
			Rectangle rectangle = new Rectangle(0, 0, ((Panel)sender).Width, ((Panel)sender).Height);
			e.Graphics.DrawLine(pen, new Point(rectangle.Left, rectangle.Height - 1), new Point(rectangle.Width - 1, rectangle.Height - 1));
			e.Graphics.DrawLine(pen, new Point(rectangle.Left, rectangle.Top), new Point(rectangle.Left, rectangle.Height - 1));
			e.Graphics.DrawLine(pen, new Point(rectangle.Width - 1, rectangle.Top), new Point(rectangle.Width - 1, rectangle.Height - 1));
			pen.Dispose();
			base.OnPaint(e);
		}

		private void MouseDownEx(MouseEventArgs e)
		{
			if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
			{
				mousePoint = new Point(e.X, e.Y);
			}
		}

		private void MouseMoveEx(MouseEventArgs e)
		{
			if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
			{
				base.Left += e.X - mousePoint.X;
				base.Top += e.Y - mousePoint.Y;
			}
		}

		private void buttonOk_MouseEnter(object sender, EventArgs e)
		{
			buttonOk.ForeColor = ColorTranslator.FromHtml("#FFFFFF");
			buttonOk.BackColor = ColorTranslator.FromHtml("#003296");
		}

		private void buttonNo_MouseEnter(object sender, EventArgs e)
		{
			// Selecting the hovered button and inverting the other keeps exactly one of Yes and No
			// filled; focus runs the same handler, so the keyboard and the mouse show the same
			// choice.
			buttonNo.Select();
			buttonNo.ForeColor = ColorTranslator.FromHtml("#FFFFFF");
			buttonNo.BackColor = ColorTranslator.FromHtml("#003296");
			buttonYes.ForeColor = ColorTranslator.FromHtml("#003296");
			buttonYes.BackColor = ColorTranslator.FromHtml("#FFFFFF");
		}

		private void buttonYes_MouseEnter(object sender, EventArgs e)
		{
			buttonYes.Select();
			buttonYes.ForeColor = ColorTranslator.FromHtml("#FFFFFF");
			buttonYes.BackColor = ColorTranslator.FromHtml("#003296");
			buttonNo.ForeColor = ColorTranslator.FromHtml("#003296");
			buttonNo.BackColor = ColorTranslator.FromHtml("#FFFFFF");
		}

		private void buttonOk_MouseLeave(object sender, EventArgs e)
		{
			buttonOk.ForeColor = ColorTranslator.FromHtml("#003296");
			buttonOk.BackColor = ColorTranslator.FromHtml("#FFFFFF");
		}

		protected override void WndProc(ref Message m)
		{
			switch ((ETC)m.Msg)
			{
			case ETC.WM_SYSCOMMAND:
				// Masking off the low four bits, which Windows uses internally, leaves the command
				// code; the two matching commands never reach default handling.
				if ((m.WParam.ToInt64() & 0xFFF0) == EduLibConstant.SC_CLOSE || (m.WParam.ToInt64() & 0xFFF0) == EduLibConstant.SC_MAXIMIZE)
				{
					return;
				}
				break;
			case ETC.WM_SIZE:
				// A size message with wParam 2 is answered with a system command sent to this
				// window, and the size message itself is not passed on.
				if (m.WParam.ToInt64() == EduLibConstant.WM_SIZE_MAXIMIZE)
				{
					SendMessage(base.Handle, (int)ETC.WM_SYSCOMMAND, (int)EduLibConstant.SC_RESTORE, 0);
					return;
				}
				break;
			}
			base.WndProc(ref m);
		}

		public FormMessage(EducationalLibrary fmMain, string message, MessageBoxButtons buttons, params string[] buttonCaptions)
		{
			InitializeComponent();
			this.fmMain = fmMain;
			this.fmMain.BackColor = ColorTranslator.FromHtml("#000000");
			this.message = message;
			// Text before the first @@@ becomes the bold heading and text after it the smaller
			// body: "Saved@@@Restart" gives "Saved" and "Restart", and any further parts are
			// ignored.
			if (message.Contains("@@@"))
			{
				string[] parts = message.Split(new string[1] { "@@@" }, StringSplitOptions.None);
				labelMessage.Text = parts[0];
				labelText.Text = parts[1];
			}
			else
			{
				labelMessage.Text = message;
				labelText.Text = string.Empty;
			}
			buttonOk.Visible = false;
			buttonYes.Visible = false;
			buttonNo.Visible = false;
			// Values that carry the YesNo bit show Yes and No, and any other value falls to OK,
			// because HasFlag on OK's zero value is always true; a missing caption keeps the
			// designer text.
			if (buttons.HasFlag(MessageBoxButtons.YesNo))
			{
				if (buttonCaptions != null)
				{
					buttonYes.Text = ((buttonCaptions.Length >= 1) ? buttonCaptions[0] : buttonYes.Text);
					buttonNo.Text = ((buttonCaptions.Length >= 2) ? buttonCaptions[1] : buttonNo.Text);
				}
				buttonYes.Visible = true;
				buttonNo.Visible = true;
				buttonYes.Select();
			}
			else if (buttons.HasFlag(MessageBoxButtons.OK))
			{
				if (buttonCaptions != null)
				{
					buttonOk.Text = ((buttonCaptions.Length >= 1) ? buttonCaptions[0] : buttonOk.Text);
				}
				buttonOk.Visible = true;
				buttonOk.Select();
			}
			if (!string.IsNullOrEmpty(labelText.Text))
			{
				labelText.Visible = true;
				// The hidden top panel still counts: with label heights 19 and 16 this is 19 + 16
				// + 40 + 140 + 85 = 300, and without a body 19 + 40 + 140 + 82 = 281.
				base.Height = labelMessage.Height + labelText.Height + panelTop.Height + panelBottom.Height + 85;
				// Centres the label: a 127-wide heading in the 710-wide form sits at 355 - 63 =
				// 292.
				labelMessage.Left = base.Width / 2 - labelMessage.Width / 2;
				labelMessage.Top = panelTop.Height;
				labelText.Left = base.Width / 2 - labelText.Width / 2;
				labelText.Top = panelTop.Height + labelMessage.Height + 30;
			}
			else
			{
				base.Height = labelMessage.Height + panelTop.Height + panelBottom.Height + 82;
				labelMessage.Left = base.Width / 2 - labelMessage.Width / 2;
				labelMessage.Top = panelTop.Height;
			}
		}

		public static DialogResult Show(EducationalLibrary fmMain, string message, MessageBoxButtons buttons, params string[] buttonCaptions)
		{
			DialogResult result = DialogResult.OK;
			// Invoke runs the dialog on the main window's thread and blocks the caller until it
			// closes, so other threads can call Show and still get the result.
			fmMain.Invoke(new MethodInvoker(delegate
			{
				if (!fmMain.messageList.Contains(message))
				{
					fmMain.messageList.Add(message);
					FormMessage formMessage = new FormMessage(fmMain, message, buttons, buttonCaptions);
					formMessage.StartPosition = FormStartPosition.Manual;
					// A 1000x700 main window at (100,100) puts a 710x300 dialog at (245,300).
					if (fmMain.Location.X < 0 && fmMain.WindowState == FormWindowState.Minimized)
					{
						fmMain.WindowState = FormWindowState.Normal;
					}
					formMessage.Location = new Point(fmMain.Location.X + (fmMain.Width - formMessage.Width) / 2, fmMain.Location.Y + (fmMain.Height - formMessage.Height) / 2);
					try
					{
						// A failure while showing is only logged, and the current returnValue is
						// returned.
						formMessage.ShowDialog();
					}
					catch (Exception ex)
					{
						EduLibCommon.OutputLog(ex.Message);
						EduLibCommon.OutputLog(ex.StackTrace);
					}
					result = formMessage.returnValue;
					// ShowDialog does not dispose the form on close, so it is disposed here.
					formMessage.Dispose();
				}
				else
				{
					EduLibCommon.OutputLog("ダイアログ表示スキップ", message);
					result = DialogResult.OK;
				}
			}));
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.panelBase = new System.Windows.Forms.Panel();
			this.panelMiddle = new System.Windows.Forms.Panel();
			this.labelText = new System.Windows.Forms.Label();
			this.labelMessage = new System.Windows.Forms.Label();
			this.panelBottom = new System.Windows.Forms.Panel();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonNo = new System.Windows.Forms.Button();
			this.buttonYes = new System.Windows.Forms.Button();
			this.panelTop = new System.Windows.Forms.Panel();
			this.panelBase.SuspendLayout();
			this.panelMiddle.SuspendLayout();
			this.panelBottom.SuspendLayout();
			this.SuspendLayout();
			this.panelBase.BackColor = System.Drawing.Color.White;
			this.panelBase.Controls.Add(this.panelMiddle);
			this.panelBase.Controls.Add(this.panelBottom);
			this.panelBase.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelBase.ForeColor = System.Drawing.Color.Black;
			this.panelBase.Location = new System.Drawing.Point(0, 0);
			this.panelBase.Name = "panelBase";
			this.panelBase.Size = new System.Drawing.Size(710, 300);
			this.panelBase.TabIndex = 0;
			this.panelBase.MouseDown += new System.Windows.Forms.MouseEventHandler(panelBase_MouseDown);
			this.panelBase.MouseMove += new System.Windows.Forms.MouseEventHandler(panelBase_MouseMove);
			this.panelMiddle.BackColor = System.Drawing.Color.White;
			this.panelMiddle.Controls.Add(this.labelText);
			this.panelMiddle.Controls.Add(this.labelMessage);
			this.panelMiddle.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelMiddle.Location = new System.Drawing.Point(0, 0);
			this.panelMiddle.Name = "panelMiddle";
			this.panelMiddle.Size = new System.Drawing.Size(710, 160);
			this.panelMiddle.TabIndex = 7;
			this.panelMiddle.Paint += new System.Windows.Forms.PaintEventHandler(panelMiddle_Paint);
			this.panelMiddle.MouseDown += new System.Windows.Forms.MouseEventHandler(panelMiddle_MouseDown);
			this.panelMiddle.MouseMove += new System.Windows.Forms.MouseEventHandler(panelMiddle_MouseMove);
			this.labelText.AutoSize = true;
			this.labelText.Font = new System.Drawing.Font("MS UI Gothic", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
			this.labelText.ForeColor = System.Drawing.Color.FromArgb(34, 34, 34);
			this.labelText.Location = new System.Drawing.Point(321, 90);
			this.labelText.Name = "labelText";
			this.labelText.Size = new System.Drawing.Size(68, 16);
			this.labelText.TabIndex = 7;
			this.labelText.Text = "labelText";
			this.labelText.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.labelText.Visible = false;
			this.labelMessage.AutoSize = true;
			this.labelMessage.Font = new System.Drawing.Font("MS UI Gothic", 14f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 128);
			this.labelMessage.ForeColor = System.Drawing.Color.FromArgb(34, 34, 34);
			this.labelMessage.Location = new System.Drawing.Point(292, 40);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(127, 19);
			this.labelMessage.TabIndex = 6;
			this.labelMessage.Text = "labelMessage\nn";
			this.labelMessage.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.labelMessage.MouseDown += new System.Windows.Forms.MouseEventHandler(labelMessage_MouseDown);
			this.labelMessage.MouseMove += new System.Windows.Forms.MouseEventHandler(labelMessage_MouseMove);
			this.panelBottom.Controls.Add(this.buttonOk);
			this.panelBottom.Controls.Add(this.buttonNo);
			this.panelBottom.Controls.Add(this.buttonYes);
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelBottom.Location = new System.Drawing.Point(0, 160);
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(710, 140);
			this.panelBottom.TabIndex = 6;
			this.panelBottom.Paint += new System.Windows.Forms.PaintEventHandler(panelBottom_Paint);
			this.panelBottom.MouseDown += new System.Windows.Forms.MouseEventHandler(panelBottom_MouseDown);
			this.panelBottom.MouseMove += new System.Windows.Forms.MouseEventHandler(panelBottom_MouseMove);
			this.buttonOk.BackColor = System.Drawing.Color.White;
			this.buttonOk.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 50, 150);
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.buttonOk.Font = new System.Drawing.Font("MS UI Gothic", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 128);
			this.buttonOk.ForeColor = System.Drawing.Color.FromArgb(0, 50, 150);
			this.buttonOk.Location = new System.Drawing.Point(255, 0);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(200, 58);
			this.buttonOk.TabIndex = 7;
			this.buttonOk.Text = "OK";
			this.buttonOk.UseVisualStyleBackColor = false;
			this.buttonOk.Visible = false;
			this.buttonOk.Click += new System.EventHandler(buttonOk_Click);
			this.buttonOk.GotFocus += new System.EventHandler(buttonOk_MouseEnter);
			this.buttonNo.BackColor = System.Drawing.Color.White;
			this.buttonNo.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 50, 150);
			this.buttonNo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.buttonNo.Font = new System.Drawing.Font("MS UI Gothic", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 128);
			this.buttonNo.ForeColor = System.Drawing.Color.FromArgb(0, 50, 150);
			this.buttonNo.Location = new System.Drawing.Point(375, 0);
			this.buttonNo.Name = "buttonNo";
			this.buttonNo.Size = new System.Drawing.Size(200, 58);
			this.buttonNo.TabIndex = 6;
			this.buttonNo.Text = "いいえ";
			this.buttonNo.UseVisualStyleBackColor = false;
			this.buttonNo.Visible = false;
			this.buttonNo.Click += new System.EventHandler(buttonNo_Click);
			this.buttonNo.GotFocus += new System.EventHandler(buttonNo_MouseEnter);
			this.buttonNo.MouseEnter += new System.EventHandler(buttonNo_MouseEnter);
			this.buttonYes.BackColor = System.Drawing.Color.White;
			this.buttonYes.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 50, 150);
			this.buttonYes.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.buttonYes.Font = new System.Drawing.Font("MS UI Gothic", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 128);
			this.buttonYes.ForeColor = System.Drawing.Color.FromArgb(0, 50, 150);
			this.buttonYes.Location = new System.Drawing.Point(135, 0);
			this.buttonYes.Name = "buttonYes";
			this.buttonYes.Size = new System.Drawing.Size(200, 58);
			this.buttonYes.TabIndex = 5;
			this.buttonYes.Text = "はい";
			this.buttonYes.UseVisualStyleBackColor = false;
			this.buttonYes.Visible = false;
			this.buttonYes.Click += new System.EventHandler(buttonYes_Click);
			this.buttonYes.GotFocus += new System.EventHandler(buttonYes_MouseEnter);
			this.buttonYes.MouseEnter += new System.EventHandler(buttonYes_MouseEnter);
			this.panelTop.BackColor = System.Drawing.Color.WhiteSmoke;
			this.panelTop.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelTop.Location = new System.Drawing.Point(0, 0);
			this.panelTop.Name = "panelTop";
			this.panelTop.Size = new System.Drawing.Size(710, 40);
			this.panelTop.TabIndex = 1;
			this.panelTop.Visible = false;
			this.panelTop.MouseDown += new System.Windows.Forms.MouseEventHandler(panelTop_MouseDown);
			this.panelTop.MouseMove += new System.Windows.Forms.MouseEventHandler(panelTop_MouseMove);
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			base.ClientSize = new System.Drawing.Size(710, 300);
			base.ControlBox = false;
			base.Controls.Add(this.panelTop);
			base.Controls.Add(this.panelBase);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			base.Name = "FormMessage";
			base.ShowInTaskbar = false;
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "1";
			base.Load += new System.EventHandler(FormMessage_Load);
			this.panelBase.ResumeLayout(false);
			this.panelMiddle.ResumeLayout(false);
			this.panelMiddle.PerformLayout();
			this.panelBottom.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
