// Stand-in for the Windows shell's WScript.Shell, which Mono has no COM to reach: not the real
// shell. Interaction.CreateObject finds this class by its ProgId, and a shortcut it saves is a
// small text file that names its target, working folder and description.
using System.IO;
using System.Runtime.InteropServices;

namespace Tunvex.Installer.Stubs
{
    [ProgId("WScript.Shell")]
    public class WScriptShell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { Path = path }; }

        public class Shortcut
        {
            public string Path, TargetPath, WorkingDirectory, Description;

            public void Save()
            {
                File.WriteAllLines(Path, new[] { TargetPath, WorkingDirectory, Description });
            }
        }
    }
}
