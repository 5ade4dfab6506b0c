using System.IO;
using System.Windows.Forms;
using DBRepairTool;
using Screen = DBRepairTool.Screen;
using Xunit;

namespace Tests
{
    public class ProgramTests : IClassFixture<ServicesStandIn>
    {
        [Fact]
        public void WindowOpensOnTheLastFileAndRefusesOtherOrMissingFiles()
        {
            File.WriteAllLines(Path.Combine(Application.StartupPath, "QBDBDiagnostics.ini"), new[] { "LastCompanyFile=/data/Last.QBW" });
            using (ToolWindow tool = new ToolWindow())
            {
                Assert.Equal(Screen.FileSelect, tool.Controller.CurrentScreen);
                Assert.Equal("/data/Last.QBW", tool.Text("CompanyFileComboBox"));

                tool.Type("CompanyFileComboBox", TestFiles.Write("Notes.txt", "text"));
                tool.Click("DiagnoseButton");
                tool.WaitFor(Screen.FileSelectWithMessage);
                Assert.Contains(".QBW", tool.Text("FileSelectMessage"));

                tool.Type("CompanyFileComboBox", "/data/Missing.QBW");
                tool.Click("DiagnoseButton");
                Assert.Contains("can't find", tool.Text("FileSelectMessage"));
            }
        }
    }
}
