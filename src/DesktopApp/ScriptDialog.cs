/*
 * Builds a borderless dialog that replaces a WebView2 script dialog, choosing title, size, text
 * and buttons from the dialog kind and colours from a light or dark palette. A beforeunload dialog
 * shows a fixed warning in a label. Other kinds hide that label and show the page message in a
 * read-only scrolling text box instead. Only prompt dialogs create Input. OnPaint draws the border
 * and the divider above the buttons.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class ScriptDialog : Form {
	private readonly DesktopWindow.Palette colors;
	/// <summary>
	/// Null unless the kind is Prompt, so callers must check it before reading.
	/// </summary>
	public readonly TextBox Input;
	private readonly Font heading = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);

	public ScriptDialog(CoreWebView2ScriptDialogKind kind, string message, string defaultText, bool dark) {
		colors = DesktopWindow.Palette.Load(dark);
		var leaving = kind == CoreWebView2ScriptDialogKind.Beforeunload;
		var prompt = kind == CoreWebView2ScriptDialogKind.Prompt;
		var info = kind == CoreWebView2ScriptDialogKind.Alert;
		Text = leaving ? "更改尚未保存" : prompt ? "输入内容" : info ? "提示" : "请确认";
		// Prompt adds 56 px for the input box. The buttons are placed from ClientSize.Height, so
		// this must run before they are built: their top is 300 - 66 = 234 for a prompt and 244 -
		// 66 = 178 otherwise.
		ClientSize = new Size(440, prompt ? 300 : 244);
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		AutoScaleMode = AutoScaleMode.Dpi;
		BackColor = colors.Surface;
		ForeColor = colors.Text;
		Font = new Font("Microsoft YaHei UI", 9);
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
		var title = new Label { Text = Text, Font = heading, Bounds = new Rectangle(28, 25, 340, 28) };
		var body = new Label { Text = leaving ? "重新加载或离开页面后，尚未保存的修改可能丢失。\n你可以继续编辑，等待保存完成。" : message, Bounds = new Rectangle(28, 70, 384, prompt ? 86 : 80), ForeColor = colors.Muted, AutoEllipsis = true };
		Controls.AddRange(new Control[] { title, body });
		// The text box takes the label's bounds, so the layout is the same for every kind.
		if (!leaving) {
			body.Visible = false;
			// webview messages can be long; scrolling keeps the actions visible.
			Controls.Add(new TextBox { Text = message, Bounds = body.Bounds, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = colors.Surface, ForeColor = colors.Text, ScrollBars = ScrollBars.Vertical, TabStop = false, AccessibleName = "提示内容" });
		}
		var close = new ShortcutDialog.ActionButton("×", colors, false) { Bounds = new Rectangle(384, 19, 32, 32), AccessibleName = "关闭提示", DialogResult = DialogResult.Cancel };
		Controls.Add(close);
		if (prompt) {
			Input = new TextBox { Text = defaultText ?? "", Bounds = new Rectangle(28, 155, 384, 30), BackColor = colors.Surface, ForeColor = colors.Text, AccessibleName = "输入内容" };
			Controls.Add(Input);
		}
		var cancel = new ShortcutDialog.ActionButton(leaving ? "继续编辑" : "取消", colors, false) { Bounds = new Rectangle(202, ClientSize.Height - 66, 100, 38), DialogResult = DialogResult.Cancel, Visible = !info };
		var confirm = new ShortcutDialog.ActionButton(leaving ? "仍要离开" : "确定", colors, true) { Bounds = new Rectangle(312, ClientSize.Height - 66, 100, 38), DialogResult = DialogResult.OK };
		Controls.AddRange(new Control[] { cancel, confirm });
		CancelButton = cancel;
		// On beforeunload, Enter triggers "continue editing", so leaving the page takes a click on
		// the confirm button.
		AcceptButton = leaving ? cancel : confirm;
		// Focus is set once the form is shown rather than in the constructor.
		Shown += (s, e) => {
			if (leaving) cancel.Focus();
			else if (Input != null) { Input.Focus(); Input.SelectAll(); }
			else confirm.Focus();
		};
	}
	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		using (var line = new Pen(colors.Line)) {
			e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
			// The divider sits 84 px above the bottom, 18 px above the buttons.
			e.Graphics.DrawLine(line, 28, ClientSize.Height - 84, ClientSize.Width - 28, ClientSize.Height - 84);
		}
	}
	/// <summary>
	/// The heading font is created by this dialog, so it is released here.
	/// </summary>
	protected override void Dispose(bool disposing) { if (disposing) heading.Dispose(); base.Dispose(disposing); }
}
