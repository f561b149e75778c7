using System.Diagnostics;
using System.IO;
using Xunit;

public class SmokeTest {
	[Fact]
	public void SelfTestRunsEveryJob() {
		var exe = typeof(TalratecDesktop).Assembly.Location;
		var steps = Path.Combine(Path.GetDirectoryName(exe), "smoke.txt");
		File.Delete(steps);
		using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --smoke") { UseShellExecute = false })) {
			var ended = process.WaitForExit(90000);
			var log = File.Exists(steps) ? File.ReadAllText(steps) : "(no smoke.txt)";
			Assert.True(ended && process.ExitCode == 0 && log.Contains("Themed reload: "), log);
		}
	}
}
