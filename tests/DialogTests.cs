using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class DialogTests {
	[Fact]
	public void ShortcutDialogKeepsSaveMessageOpenAndClosesWhenSaved() {
		const string duplicate = "这个网址已经在快捷栏里。";
		using (var dialog = new ShortcutDialog("https://example.com/", false, (url, name) => url == "https://example.com/" ? duplicate : null)) {
			dialog.Show();
			dialog.AcceptButton.PerformClick();
			Assert.Equal(DialogResult.None, dialog.DialogResult);
			Assert.Contains(dialog.Controls.OfType<Label>(), label => label.Text == duplicate);
			dialog.UrlField.Text = "https://example.com/next";
			dialog.AcceptButton.PerformClick();
			Assert.Equal(DialogResult.OK, dialog.DialogResult);
		}
	}

	[Fact]
	public void ScriptDialogFitsEachKind() {
		using (var prompt = new ScriptDialog(CoreWebView2ScriptDialogKind.Prompt, "名称？", "initial", false))
			Assert.Equal("initial", prompt.Input.Text);
		using (var alert = new ScriptDialog(CoreWebView2ScriptDialogKind.Alert, "完成", "", true)) {
			alert.Show();
			Assert.Null(alert.Input);
			Assert.DoesNotContain(alert.Controls.OfType<Button>(), button => button.Visible && button.Text == "取消");
		}
		using (var leave = new ScriptDialog(CoreWebView2ScriptDialogKind.Beforeunload, "", "", false))
			Assert.Equal("继续编辑", ((Button)leave.AcceptButton).Text);
	}
}
