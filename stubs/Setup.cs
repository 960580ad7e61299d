// Stand-in for the DalbeVel installer that the download site serves: it only says what it is.
// stubs/start compiles it with mcs and pads it to 2 MB so that the program accepts the download.
using System.Windows.Forms;

public static class Setup
{
    public static void Main()
    {
        MessageBox.Show("DalbeVel setup stand-in: nothing is installed.", "DalbeVel Setup");
    }
}
