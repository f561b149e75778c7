/*
 * Builds a borderless modal dialog that collects a URL and an optional name and passes both to a
 * save function supplied by the caller. The save function returns an error text, and an empty text
 * counts as success. On success the dialog's DialogResult becomes OK. Otherwise the text shows in
 * red and the URL field is selected again for editing. The frame, the separator and the rounded
 * buttons are drawn by hand in the light or dark palette chosen by the dark flag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class ShortcutDialog : Form {
	private readonly DesktopWindow.Palette colors;
	public readonly TextBox UrlField, NameField;
	private readonly Font heading = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);

	/// <summary>
	/// save receives the URL and name texts exactly as typed and must return "" to accept them or a
	/// message to display. A null url starts the field empty.
	/// </summary>
	public ShortcutDialog(string url, bool dark, Func<string, string, string> save) {
		colors = DesktopWindow.Palette.Load(dark);
		Text = "添加快捷网址";
		ClientSize = new Size(440, 330);
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		AutoScaleMode = AutoScaleMode.Dpi;
		BackColor = colors.Surface;
		ForeColor = colors.Text;
		Font = new Font("Microsoft YaHei UI", 9);
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
		var title = new Label { Text = Text, Font = heading, Bounds = new Rectangle(28, 25, 340, 28) };
		var urlLabel = new Label { Text = "网址", Bounds = new Rectangle(28, 66, 384, 20), ForeColor = colors.Muted };
		UrlField = new TextBox { Text = url ?? "", Bounds = new Rectangle(28, 88, 384, 30), BackColor = colors.Surface, ForeColor = colors.Text, AccessibleName = "网址" };
		var nameLabel = new Label { Text = "名称（可选，默认使用网站域名）", Bounds = new Rectangle(28, 128, 384, 20), ForeColor = colors.Muted };
		NameField = new TextBox { Bounds = new Rectangle(28, 150, 384, 30), BackColor = colors.Surface, ForeColor = colors.Text, AccessibleName = "名称" };
		var message = new Label { Bounds = new Rectangle(28, 192, 384, 40), ForeColor = Color.FromArgb(214, 69, 65), AccessibleName = "错误信息" };
		// With FormBorderStyle None there is no caption close box, so this button replaces it. Its
		// DialogResult of Cancel ends the modal dialog when the button is clicked.
		var close = new ActionButton("×", colors, false) { Bounds = new Rectangle(384, 19, 32, 32), AccessibleName = "关闭", DialogResult = DialogResult.Cancel };
		var cancel = new ActionButton("取消", colors, false) { Bounds = new Rectangle(202, ClientSize.Height - 66, 100, 38), DialogResult = DialogResult.Cancel };
		// Unlike cancel, confirm sets no DialogResult of its own, so the dialog stays open until
		// the Click handler gets an empty error text.
		var confirm = new ActionButton("添加", colors, true) { Bounds = new Rectangle(312, ClientSize.Height - 66, 100, 38) };
		confirm.Click += (s, e) => {
			message.Text = save(UrlField.Text, NameField.Text);
			if (message.Text.Length == 0) DialogResult = DialogResult.OK;
			else { UrlField.Focus(); UrlField.SelectAll(); }
		};
		Controls.AddRange(new Control[] { title, close, urlLabel, UrlField, nameLabel, NameField, message, cancel, confirm });
		// Escape clicks cancel and Enter clicks confirm, so pressing Enter in either text box also
		// runs save.
		CancelButton = cancel;
		AcceptButton = confirm;
		Shown += (s, e) => { UrlField.Focus(); UrlField.SelectAll(); };
	}
	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		using (var line = new Pen(colors.Line)) {
			// The -1 keeps the frame inside the client area. The separator sits 84 px above the
			// bottom edge: with a height of 330 it is at y 246, 18 px above the buttons at 264.
			e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
			e.Graphics.DrawLine(line, 28, ClientSize.Height - 84, ClientSize.Width - 28, ClientSize.Height - 84);
		}
	}
	protected override void Dispose(bool disposing) { if (disposing) heading.Dispose(); base.Dispose(disposing); }

	public sealed class ActionButton : Button {
		private readonly DesktopWindow.Palette colors;
		private readonly bool primary;
		private bool hovering;

		public ActionButton(string text, DesktopWindow.Palette colors, bool primary) {
			this.colors = colors;
			this.primary = primary;
			Text = text;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}
		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovering = true; Invalidate(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovering = false; Invalidate(); }
		protected override void OnPaint(PaintEventArgs e) {
			// Clearing to the parent's background makes the corners outside the rounded path match
			// the dialog. Before the button has a parent, the palette surface is used.
			e.Graphics.Clear(Parent == null ? colors.Surface : Parent.BackColor);
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (var path = DesktopWindow.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), 8))
			using (var focus = DesktopWindow.RoundedRectangle(new Rectangle(2, 2, Width - 5, Height - 5), 6))
			using (var fill = new SolidBrush(primary ? colors.Primary : hovering ? colors.Hover : colors.Surface))
			using (var border = new Pen(colors.Line))
			using (var outline = new Pen(primary ? Color.White : colors.Primary)) {
				e.Graphics.FillPath(fill, path);
				if (!primary) e.Graphics.DrawPath(border, path);
				if (Focused) e.Graphics.DrawPath(outline, focus);
			}
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, primary ? Color.White : colors.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}
}
