/*
 * Tests for add-in start-up and two guards. One test checks that start-up without a licence
 * neither succeeds nor builds a panel. Another checks that every quoted class name in the app's
 * source resolves to a command in the add-in assembly. The last lists which download links
 * UpdateChecker accepts.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace DRABEBEX.Tests
{
    public class AppStartTests
    {
        [Fact]
        public void StartWithoutLicence_DoesNotSucceedAndBuildsNoPanel()
        {
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Points XDG_CONFIG_HOME at a new, empty folder with a unique name for this test. The
            // finally block restores the earlier value and deletes the folder even when an
            // assertion fails.
            string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drabebex-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                var app = new UIControlledApplication(new AddInId(Guid.NewGuid()));
                // r stays null if OnStartup throws, so the NotEqual check passes both on a
                // non-success result and on an exception.
                Result? r = null;
                try { r = new DRABEBEXApp().OnStartup(app); } catch (Exception) { }   // here WPF cannot load: Revit reports a failed add-in
                Assert.NotEqual(Result.Succeeded, r);
                Assert.Empty(app.GetRibbonPanels("DRABEBEX"));
                // Nothing that the start would try passes the licence check: no cache, and the
                // server (key or trial) never answers.
                Assert.Null(LicenseManager.TryLoadCacheInstant());
                Assert.Equal(LicenseStatus.Invalid, LicenseManager.Validate("DRB-TEST-KEY").Status);
                Assert.Equal(LicenseStatus.Invalid, LicenseManager.StartTrial().Status);
                Assert.Null(LicenseManager.CurrentLicense);
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); Directory.Delete(home, true); }
        }

        [Fact]
        public void EveryRibbonClassIsACommandOfTheAddIn()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "DRABEBEXApp.cs"))) dir = Path.GetDirectoryName(dir);
            // Collects each distinct quoted literal of the form "DRABEBEX.Name" in that source.
            var names = Regex.Matches(File.ReadAllText(Path.Combine(dir, "src", "DRABEBEXApp.cs")), "\"(DRABEBEX\\.\\w+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
            // The lower bound makes sure the pattern really matched the names, rather than letting
            // an empty list pass the next check.
            Assert.True(names.Count > 40);
            Assembly asm = typeof(DRABEBEXApp).Assembly;
            // Each name must resolve to a type in the add-in assembly that implements
            // IExternalCommand. The `is not Type t` pattern also catches a name that resolves to
            // nothing.
            Assert.DoesNotContain(names, n => asm.GetType(n) is not Type t || !typeof(IExternalCommand).IsAssignableFrom(t));
        }

        [Fact]
        public void OnlyPlainHttpsLinksAreOpened()
        {
            Assert.True(UpdateChecker.IsSafeDownloadUrl("https://downloads.example.com/DRABEBEX-1.5.0.msi"));
            // Rejected in turn: null, empty, plain http, a file URL, a bare file name, an IP host,
            // embedded credentials and a non-default port. The url is the assertion message, so a
            // failure names the case.
            foreach (string url in new[] { null, "", "http://downloads.example.com/a.msi", "file:///C:/Windows/System32/calc.exe", "calc.exe",
                         "https://192.0.2.10/a.msi", "https://user:pw@downloads.example.com/a.msi", "https://downloads.example.com:8443/a.msi" })
                Assert.False(UpdateChecker.IsSafeDownloadUrl(url), url);
        }
    }
}
