// Stand-in for the game client FenriLixGame.exe, which is not part of this project: it shows the
// arguments the launcher started it with and ends when its window is closed.
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Form form = new Form { Text = "FenriLixGame (stand-in)", ClientSize = new Size(520, 120) };
        form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = "Started with:\r\n" + string.Join(" ", args) });
        Application.Run(form);
    }
}
