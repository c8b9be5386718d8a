// Stands in for the real FastExplorer.exe, which this repository does not hold: one empty window.
using System;
using System.Windows.Forms;

static class FastExplorer
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "빠른 탐색기" });
    }
}
