/*
 * Starts an installer through the shell, waits for it to exit and returns its exit code. When
 * elevation is requested and the process is not already an administrator, it asks for elevation up
 * front. IsAdmin drives that choice. A start that fails with native error 740 is retried once with
 * the runas verb.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace IxdaLio
{
    public static class ExecUtil
    {
        public static bool IsAdmin()
        {
            try
            {
                var id = WindowsIdentity.GetCurrent();
                var p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// 执行安装包：ShellExecute 模式，解决需要管理员权限的安装程序无法以 CreateProcess 直启
        /// 的问题（Win32Exception 740）。
        /// 返回退出码；-1 表示未能启动进程，1223 表示用户取消了 UAC。
        /// </summary>
        public static int RunInstaller(string file, string args, bool elevate, InstallItem it)
        {
            var psi = new ProcessStartInfo(file, args ?? "");
            psi.UseShellExecute = true;                          // 关键：让 Windows 自行处理提权
            // The installer runs from its own folder, so relative paths inside it resolve beside
            // the installer file.
            psi.WorkingDirectory = Path.GetDirectoryName(file);
            if (elevate && !IsAdmin())
            {
                psi.Verb = "runas";                              // 当前非管理员时主动提权
            }

            try
            {
                using (var pr = Process.Start(psi))
                {
                    if (pr == null) return -1;
                    // This blocks the calling thread until the installer exits.
                    pr.WaitForExit();
                    return pr.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223) return 1223;     // 用户取消 UAC
                if (ex.NativeErrorCode == 740)
                {
                    // 需要提权：显式以 runas 重试
                    psi.Verb = "runas";
                    using (var pr = Process.Start(psi))
                    {
                        if (pr == null) return -1;
                        pr.WaitForExit();
                        return pr.ExitCode;
                    }
                }
                // Other native errors, such as a missing file, reach the caller instead of
                // becoming -1. A failure during the runas retry above, including a cancelled
                // prompt, is not caught here either.
                throw;
            }
        }
    }
}
