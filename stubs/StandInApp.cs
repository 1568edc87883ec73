// Stand-in for the Cylara apps that the stand-in catalog server offers: a window titled with its
// own file name. start.sh compiles it with mcs and copies it under each package's file name.
using System;
using System.IO;
using System.Windows.Forms;

static class StandInApp
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = Path.GetFileName(typeof(StandInApp).Assembly.Location), Width = 480, Height = 240 });
    }
}
