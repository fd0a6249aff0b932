using System.Threading;
using System.Windows.Forms;
using TwoTile.Core;

namespace TwoTile;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // A second start in the same session finds the mutex taken and ends at once.
        using var mutex = new Mutex(true, AppInfo.SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
            return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var app = new App();
        app.Start();
        Application.Run();
    }
}
