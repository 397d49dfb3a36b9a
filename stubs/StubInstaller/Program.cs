// Stand-in for a vendor's silent installer (stubs/): it does only what the agent can see of one.
// Args: /name=DISPLAYNAME writes that DisplayName under HKCU\...\Uninstall; /exit=N exits with N
// (0 by default) and installs nothing when N is not 0.
using System;
using Microsoft.Win32;

namespace StubInstaller
{
    static class Program
    {
        static int Main(string[] args)
        {
            string name = null;
            int exit = 0;
            foreach (var a in args)
            {
                if (a.StartsWith("/name=")) name = a.Substring(6);
                else if (a.StartsWith("/exit=")) int.TryParse(a.Substring(6), out exit);
            }
            if (exit == 0 && !string.IsNullOrEmpty(name))
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
                    key.SetValue("DisplayName", name);
            }
            return exit;
        }
    }
}
