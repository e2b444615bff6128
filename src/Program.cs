/*
 * Applies an update package to an installed program: it makes sure it runs elevated, waits for or
 * ends the program's process, unpacks the ZIP into the program's directory, then replaces the
 * updater executable with the copy inside the ZIP. Main expects four arguments in a fixed order:
 * main executable path, ZIP path, process ID of the running main program, and the updater's own
 * path. After unpacking it deletes the ZIP, starts a hidden batch script that keeps deleting a
 * temporary updater file, and relaunches the main executable. IO failures and other exceptions are
 * reported in separate message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.IO.Compression;
using System.Security.Principal; // 用于检测管理员权限

namespace Updater
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // 检查并请求管理员权限（核心：保证文件操作有权限）
            if (!IsRunAsAdmin())
            {
                // 询问用户是否以管理员权限重新运行
                DialogResult result = MessageBox.Show(
                    "更新需要管理员权限，是否以管理员身份重新运行？",
                    "权限不足",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // The current non-elevated instance returns whether or not the elevated start
                    // succeeds, so only the relaunched copy carries on with the update.
                    RestartAsAdmin(args); // 以管理员权限重启自身
                    return;
                }
                else
                {
                    // 用户拒绝管理员权限，继续尝试更新
                    MessageBox.Show("取消管理员权限，更新可能失败！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // 校验参数（确保不是误双击）
            if (args.Length < 4)
            {
                // With exactly three arguments the "no update available" message is shown instead
                // of the missing-parameters one.
                string errorMsg = args.Length < 3
                    ? "更新器参数错误！缺少必要参数。"
                    : "当前没有可用更新版本！";
                MessageBox.Show(errorMsg, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string mainExePath = args[0];
            string zipFilePath = args[1];
            string parentId = args[2];
            string updaterSelfPath = args[3];

            // 校验主程序进程ID
            if (!int.TryParse(parentId, out int mainProcessId))
            {
                MessageBox.Show("更新器参数错误：主程序进程ID无效！", "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            
            try
            {
                // 智能检查并等待主程序退出（捕获进程不存在异常）
                Process mainProcess = null;
                try
                {
                    // GetProcessById throws ArgumentException when no process has that ID, such as
                    // when the main program has already closed. The catch below treats that as
                    // nothing to wait for.
                    mainProcess = Process.GetProcessById(mainProcessId);
                }
                catch (ArgumentException)
                {
                    // 进程不存在，直接跳过等待
                    mainProcess = null;
                }

                if (mainProcess != null && !mainProcess.HasExited)
                {
                    MessageBox.Show("正在等待主程序退出...", "更新中", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // 等待10秒，超时强杀
                    if (!mainProcess.WaitForExit(10000))
                    {
                        // The process gets 10 seconds to exit on its own. After that it is killed
                        // and given up to 5 more seconds, so its files are less likely to be
                        // locked during extraction.
                        mainProcess.Kill();
                        mainProcess.WaitForExit(5000);
                    }
                }

                // 获取主程序所在目录，供后续使用
                string exeDir = Path.GetDirectoryName(mainExePath);
                string tempUpdaterPath = Path.Combine(exeDir, "Updater_Temp.exe");
                // The trailing separator makes the prefix test below match whole folder names
                // only. For example, with exeDir "C:\App" the prefix is "C:\App\", so
                // "C:\App2\x.dll" is rejected even though it begins with "C:\App".
                string exeDirPrefix = Path.GetFullPath(exeDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                // 解压时排除更新器自身，防止文件锁定
                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // 略过Updater.exe（自身无法覆盖，由后续代码处理）
                        if (entry.FullName.Equals("Updater.exe", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Entry names can contain relative segments such as "..\". GetFullPath
                        // resolves them before the prefix test, so any entry that would land
                        // outside the program directory is skipped.
                        string destPath = Path.Combine(exeDir, entry.FullName);

                        // 只允许解压到程序目录内
                        if (!Path.GetFullPath(destPath).StartsWith(exeDirPrefix, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // 目录条目只创建目录
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // Directory entries have a FullName ending in a slash and an empty
                            // Name, so only the folder is created.
                            Directory.CreateDirectory(destPath);
                            continue;
                        }

                        // 容错：解除文件锁定
                        if (File.Exists(destPath))
                        {
                            // Resetting attributes clears flags such as read-only, which would
                            // otherwise make the overwriting extract fail.
                            File.SetAttributes(destPath, FileAttributes.Normal);
                        }

                        // 创建目录（含子目录）
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        // 覆盖解压（同名文件覆盖）
                        entry.ExtractToFile(destPath, overwrite: true);
                    }
                }

                // 用ZIP里的新版Updater.exe替换当前更新器

                // 从ZIP中单独提取Updater.exe到更新器路径
                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    // A second pass handles only the root-level "Updater.exe" entry that the first
                    // loop skipped. The updater file is touched only when the package contains a
                    // new copy.
                    var updaterEntry = archive.GetEntry("Updater.exe");
                    if (updaterEntry != null)
                    {
                        // 删除旧的更新器文件（仅当ZIP里有新版时）
                        if (File.Exists(updaterSelfPath))
                        {
                            File.SetAttributes(updaterSelfPath, FileAttributes.Normal);
                            File.Delete(updaterSelfPath);
                        }
                        // Extraction targets updaterSelfPath from the arguments, not exeDir, so
                        // the updater can live outside the program directory.
                        updaterEntry.ExtractToFile(updaterSelfPath, overwrite: true);
                    }
                }

                // 清理ZIP包（无需保留）
                if (File.Exists(zipFilePath))
                {
                    // The ZIP is removed only after both extraction passes have finished. If
                    // either pass throws, control jumps to the catch blocks and the package is
                    // left in place.
                    File.SetAttributes(zipFilePath, FileAttributes.Normal);
                    File.Delete(zipFilePath);
                }



                // 创建批处理清理临时更新器
                CreateCleanupBatch(exeDir, tempUpdaterPath);

                // 静默启动更新后的主程序（无需重复申请权限）
                Process.Start(mainExePath);

                // 更新完成提示
                MessageBox.Show("更新完成！程序将自动重启。", "更新成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (IOException ioEx)
            {
                // IOException is caught before the general Exception, so locked or inaccessible
                // files get the more specific explanation.
                string ioErrorMsg = "文件操作失败：" + ioEx.Message +
                                    "\n可能原因：\n1. 主程序未完全退出\n2. 文件被杀毒软件占用\n3. 权限不足" +
                                    "\n\n建议：以管理员身份运行程序，关闭杀毒软件后重试。";
                MessageBox.Show(ioErrorMsg, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新失败：" + ex.Message + "\n\n请手动下载最新版本或联系管理员。",
                    "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 检测当前程序是否以管理员权限运行
        /// </summary>
        private static bool IsRunAsAdmin()
        {
            // Under UAC a non-elevated administrator token does not report the Administrator role,
            // so this returns true only for an elevated process.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// 以管理员权限重新启动更新器
        /// </summary>
        private static void RestartAsAdmin(string[] args)
        {
            // The "runas" verb requires UseShellExecute and triggers the elevation prompt. Each
            // argument is wrapped in quotes so paths containing spaces reach the new instance as
            // single arguments.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                UseShellExecute = true,
                Verb = "runas", // 以管理员身份运行
                Arguments = string.Join(" ", Array.ConvertAll(args, arg => "\"" + arg + "\"")) // 传递原有参数
            };

            try
            {
                // If the user declines the elevation prompt, Process.Start throws; the error is
                // shown here and the caller still exits.
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法以管理员身份运行：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 创建批处理清理临时更新器
        /// </summary>
        private static void CreateCleanupBatch(string dir, string tempUpdaterPath)
        {
            string batPath = Path.Combine(dir, "CleanupTemp.bat");
            // The verbatim string turns doubled quotes into single quotes in the script. The
            // script waits 2 seconds and tries to delete the temporary file, looping while it
            // still exists. Once the file is gone, it deletes itself through %~f0, the script's
            // own full path.
            string batContent = $@"
            @echo off
            :retry
            timeout /t 2 /nobreak >nul
            if exist ""{tempUpdaterPath}"" (
                del /f /q ""{tempUpdaterPath}""
                if exist ""{tempUpdaterPath}"" goto retry
            )
            del /f /q ""%~f0""
            exit
            ";

            // The script is written into the program directory, next to the file it removes, and
            // is overwritten on each run.
            File.WriteAllText(batPath, batContent, Encoding.Default);

            // 静默执行批处理
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
        }
    }
}
