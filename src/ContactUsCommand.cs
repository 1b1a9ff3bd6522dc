using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>Contact Us: opens the LinkedIn or YouTube page in the user's browser. The addresses
    /// are the sites' home pages; the product's own pages belong here (see README).</summary>
    [Transaction(TransactionMode.Manual)]
    public class ContactUsCommand : IExternalCommand
    {
        internal const string LinkedInUrl = "https://www.linkedin.com/";
        internal const string YouTubeUrl = "https://www.youtube.com/";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            int answer = DrabebexMsg.Ask("DRABEBEX — Contact Us", "Contact DRABEBEX",
                "Follow DRABEBEX or send us a message.", DrabebexMsgKind.Info, "LinkedIn", "YouTube", "Close");
            if (answer == 0 || answer == 1)
                Process.Start(new ProcessStartInfo { FileName = answer == 0 ? LinkedInUrl : YouTubeUrl, UseShellExecute = true });
            return Result.Succeeded;
        }
    }
}
