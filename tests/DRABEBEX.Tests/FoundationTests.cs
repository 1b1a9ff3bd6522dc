/*
 * Checks that DrabebexSafe.Fail reports only the innermost exception, and that DrabebexDefOptions
 * builds Yes/No or visible, editable text definitions.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void FailedCommandReportsTheInnermostError()
        {
            string message = "";
            var ex = new System.InvalidOperationException("outer", new System.ArgumentException("the real cause"));
            // Fail returns Result.Failed and fills `message` by ref. It uses the inner
            // ArgumentException's type and text, and drops the wrapper's "outer" message.
            var r = DrabebexSafe.Fail("Convert Lines", ex, ref message);
            Assert.Equal(Autodesk.Revit.UI.Result.Failed, r);
            Assert.StartsWith("Convert Lines failed (ArgumentException):", message);
            Assert.Contains("the real cause", message);
            Assert.DoesNotContain("outer", message);
        }

        [Fact]
        public void DefinitionOptionsPickTextOrYesNo()
        {
            Assert.Equal(SpecTypeId.Boolean.YesNo, DrabebexDefOptions.Make("Flag", true).Type);
            var text = DrabebexDefOptions.Text("Note");
            Assert.Equal(SpecTypeId.String.Text, text.Type);
            Assert.True(text.Visible && text.UserModifiable);
        }
    }
}
