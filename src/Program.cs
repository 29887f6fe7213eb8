using System;
using System.IO;
using System.Windows.Forms;

static class Program
{
    // Per user, so no administrator rights are needed; holds Arduino CLI, its packages and libraries, and the key.
    internal static readonly string Installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelvaLor Compiler Companion");
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new CompilerForm()); }
}
