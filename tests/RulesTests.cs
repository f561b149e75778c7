using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class RulesTests {
	static readonly string Folder = Path.Combine(Path.GetTempPath(), "talratec-tests-" + Guid.NewGuid().ToString("N"));
	static RulesTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder); }

	static FieldInfo Field(string name) { return typeof(TalratecDesktop).GetField(name, BindingFlags.NonPublic | BindingFlags.Static); }
	static object Call(string name, params object[] args) { return typeof(TalratecDesktop).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
	static Uri Parse(string rule, string value) { var args = new object[] { value, null }; return (bool)Call(rule, args) ? (Uri)args[1] : null; }
	static IList Custom() { return (IList)Field("customSites").GetValue(null); }
	static string Get(object site, string name) { return (string)site.GetType().GetField(name).GetValue(site); }
	static void Load(string xml) {
		Directory.CreateDirectory(Folder);
		var file = Path.Combine(Folder, "shortcuts.xml");
		File.WriteAllText(file, xml);
		Field("favoritesFile").SetValue(null, file);
		Custom().Clear(); ((IList)Field("siteOrder").GetValue(null)).Clear();
		Call("LoadFavorites");
	}

	[Fact]
	public void AddressTakesDomainsAndSearchWordsAndRefusesUnsafeInput() {
		Assert.Equal("https://example.com/materials?tab=images", Parse("TryUrl", " example.com/materials?tab=images ").AbsoluteUri);
		Assert.Equal("http://example.com/", Parse("TryUrl", "http://example.com").AbsoluteUri);
		foreach (var bad in new[] { "", "file:///C:/test", "javascript:alert(1)", "https://a:b@example.com", "example.com/a b", "example.com\\a", "materials" })
			Assert.Null(Parse("TryUrl", bad));
		Assert.Equal("?q=包装 设计", Uri.UnescapeDataString(Parse("TryAddress", "包装 设计").Query));
		foreach (var bad in new[] { " ", "file:///C:/test", "javascript:alert(1)", "https://a:b@example.com", "a\\b", new string('a', 501) })
			Assert.Null(Parse("TryAddress", bad));
	}

	[Fact]
	public void OnlyWorkspaceCanvasPagesAreTrusted() {
		Assert.True((bool)Call("Trusted", "https://www.workspace.example/talratec/canvas?desktop-dock-fixture=1"));
		Assert.True((bool)Call("Trusted", "https://www.workspace.example/talratec/projects/demo/canvas"));
		foreach (var bad in new[] { "http://www.workspace.example/talratec/canvas", "https://www.workspace.example.evil.test/talratec/canvas", "https://www.workspace.example:8443/talratec/canvas", "https://www.workspace.example/talratec/projects", "https://www.workspace.example/talratec/projectsX/demo/canvas" })
			Assert.False((bool)Call("Trusted", bad), bad);
		Assert.True((bool)Call("WorkspaceSource", "https://www.workspace.example/talratec/projects"));
		foreach (var bad in new[] { "http://www.workspace.example/talratec", "https://workspace.example/talratec", "https://www.workspace.example:444/talratec", "https://www.workspace.example/talratecX" })
			Assert.False((bool)Call("WorkspaceSource", bad), bad);
	}

	[Fact]
	public void FavoritesSkipBadEntriesApplyOrderAndSurviveCorruptFiles() {
		Load("<shortcuts><site name='A' url='https://a.example/'/><site name=' ' url='https://b.example/'/><site name='" + new string('n', 61) + "' url='https://c.example/'/>" +
			"<site name='D' url='file:///d'/><site name='A2' url='https://a.example/'/><site name='E' url='https://e.example/'/><order><site url='https://e.example/'/></order></shortcuts>");
		Assert.Equal(new[] { "A", "E" }, Custom().Cast<object>().Select(site => Get(site, "Name")));
		Assert.Equal("https://e.example/", Get(((IEnumerable)Call("AllSites")).Cast<object>().First(), "Home"));
		Load("<shortcuts><site");
		Assert.Empty(Custom());
		Assert.Contains("Unable to read shortcuts: XmlException", File.ReadAllText(Path.Combine(Folder, "TALRATEC", "Materials", "client-status.txt")));
	}

	[Fact]
	public void NewShortcutsAreCheckedAndSaved() {
		Load("<shortcuts/>");
		Assert.Equal("请输入有效的 HTTP 或 HTTPS 网址。", Call("SaveNewShortcut", "javascript:alert(1)", "x"));
		Assert.Equal("这个网址已经在快捷栏里。", Call("SaveNewShortcut", "https://www.pinterest.com/", "x"));
		Assert.Null(Call("SaveNewShortcut", "example.com/materials", " "));
		Assert.Equal("这个网址已经在快捷栏里。", Call("SaveNewShortcut", "https://example.com/materials", "y"));
		Custom().Clear();
		Call("LoadFavorites");
		Assert.Equal("example.com", Get(Custom().Cast<object>().Single(), "Name"));
	}
}
