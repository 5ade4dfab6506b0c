namespace DBRepairTool
{
    using System.ServiceProcess;
    using System.Windows.Forms;

    public partial class MissingListFixer
    {
    }
}
