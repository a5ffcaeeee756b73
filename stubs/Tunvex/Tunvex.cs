// Stand-in for the Tunvex app that Setup installs, not the real app: it holds the app's
// single-instance mutex while its plain window is open.
using System.Threading;
using System.Windows.Forms;

namespace Tunvex
{
    static class Program
    {
        static void Main()
        {
            using (new Mutex(true, "Tunvex.SingleInstance"))
            {
                Application.Run(new Form { Text = "Tunvex" });
            }
        }
    }
}
