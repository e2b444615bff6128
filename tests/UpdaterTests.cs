/*
 * Exercises the Updater program end to end on Mono under Linux. Each test builds a fresh temporary
 * app folder and update zip in the constructor and deletes it in Dispose. RunMain invokes the
 * Updater assembly's entry point in-process and records each message box through a timer.
 * AssertUpdated checks the files the update leaves behind. The administrator test instead starts a
 * copied Updater.exe as another user and clicks its dialogs through xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Updater.Tests
{
    // One class: the dialogs share one display, one at a time.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// int.MaxValue, above any process ID Linux hands out, so the updater finds no main program
        /// to wait for.
        /// </summary>
        const string NoProcess = "2147483647";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
        /// removes.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;
        string App => Path.Combine(root, "app");
        string Zip => Path.Combine(root, "update.zip");
        string MainProgram => Path.Combine(App, "main.sh");
        string UpdaterPath => Path.Combine(App, "Updater.exe");
        string Marker => Path.Combine(App, "restarted");

        public UpdaterTests()
        {
            Directory.CreateDirectory(App);
            File.WriteAllText(MainProgram, "#!/bin/sh\n");
            File.WriteAllText(UpdaterPath, "old updater");
            // Stands in for Windows' cmd.exe: Mono starts an executable file and the kernel runs nothing (README).
            File.WriteAllText(Path.Combine(App, "CleanupTemp.bat"), "");
            // Mono can only start these files as processes once they are executable.
            Run("chmod", $"+x {MainProgram} {App}/CleanupTemp.bat");
            using (var zip = ZipFile.Open(Zip, ZipArchiveMode.Create))
            {
                // The "../x.txt" entry points outside the app folder, and AssertUpdated checks
                // that no such file appears in root. "logs/" gets null text, so the writer writes
                // nothing and the entry stays an empty directory entry.
                foreach (var (name, text) in new[] { ("main.sh", "#!/bin/sh\ntouch \"$(dirname \"$0\")/restarted\"\n"),
                    ("data/readme.txt", "new data"), ("logs/", null), ("Updater.exe", "new updater"), ("../x.txt", "outside") })
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(text);
            }
        }

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void AppliesAnUpdate()
        {
            // Arguments in order: main program, package, main program's process ID, updater path.
            Assert.Equal(new[] { "更新成功: 更新完成！程序将自动重启。" }, RunMain(MainProgram, Zip, NoProcess, UpdaterPath));
            AssertUpdated();

            // A package without Updater.exe keeps the updater in place.
            File.WriteAllText(UpdaterPath, "old updater");
            // Create mode needs the file to be absent, which holds only because the first update
            // deleted the package.
            using (var zip = ZipFile.Open(Zip, ZipArchiveMode.Create))
                zip.CreateEntry("data/readme.txt");
            RunMain(MainProgram, Zip, NoProcess, UpdaterPath);
            Assert.Equal("old updater", File.ReadAllText(UpdaterPath));
        }

        [Fact]
        public void WaitsForTheMainProgramThenKillsIt()
        {
            // A sleeping process stands in for a running main program; the updater must wait for
            // it, then end it.
            using (var main = Process.Start("sleep", "30"))
            {
                Assert.Equal(new[] { "更新中: 正在等待主程序退出...", "更新成功: 更新完成！程序将自动重启。" },
                    RunMain(MainProgram, Zip, main.Id.ToString(), UpdaterPath));
                Assert.True(main.HasExited);
            }
            AssertUpdated();
        }

        [Theory]
        [InlineData(2, NoProcess, "更新器参数错误！缺少必要参数。")]
        [InlineData(3, NoProcess, "当前没有可用更新版本！")]
        [InlineData(4, "main", "更新器参数错误：主程序进程ID无效！")]
        public void RefusesAWrongCall(int count, string pid, string message)
        {
            // Take(count) drops the trailing arguments; the "main" PID is not numeric.
            var args = new[] { MainProgram, Zip, pid, UpdaterPath }.Take(count).ToArray();
            Assert.Equal(new[] { "更新失败: " + message }, RunMain(args));
            // A refused call must leave the package and the old updater untouched.
            Assert.True(File.Exists(Zip));
            Assert.Equal("old updater", File.ReadAllText(UpdaterPath));
        }

        [Fact]
        public void ReportsAFailedUpdate()
        {
            var missing = RunMain(MainProgram, Path.Combine(root, "missing.zip"), NoProcess, UpdaterPath).Single();
            Assert.StartsWith("更新失败: 文件操作失败：", missing);
            Assert.Contains("3. 权限不足\n\n建议：以管理员身份运行程序", missing);

            File.WriteAllText(Zip, "no zip");
            var broken = RunMain(MainProgram, Zip, NoProcess, UpdaterPath).Single();
            Assert.StartsWith("更新失败: 更新失败：", broken);
            Assert.EndsWith("请手动下载最新版本或联系管理员。", broken);
            // Gives a wrongly started main.sh time to create the marker before asserting it did
            // not.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void AsksANonAdministratorForAdministratorRights()
        {
            string exe = Path.Combine(root, "Updater.exe");
            // A copy outside App, started as "nobody", lacks write rights and triggers the rights
            // prompt.
            File.Copy(Assembly.Load("Updater").Location, exe);
            string args = "\"main program\" update.zip 7";

            var no = Process.Start("runuser", $"-u nobody -- mono {exe} {args}");
            // Answer returns the window names visible before its click, so this checks the
            // prompt's own text.
            Assert.Contains("权限不足", Answer("No"));
            Assert.Contains("提示", Answer("OK"));
            Assert.Contains("更新失败", Answer("OK"));
            Assert.True(no.WaitForExit(10000));

            var yes = Process.Start("runuser", $"-u nobody -- mono {exe} {args}");
            Answer("Yes");
            Assert.True(yes.WaitForExit(10000));
            string expected = string.Join("\0", exe, "main program", "update.zip", "7");
            // /proc/<pid>/cmdline separates arguments with NUL bytes. A match means the updater
            // restarted itself with the same arguments. Reads can fail for processes that exit
            // mid-scan.
            var again = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
                .FirstOrDefault(d => { try { return File.ReadAllText($"/proc/{d}/cmdline").Contains(expected); } catch (IOException) { return false; } });
            Assert.NotNull(again);
            Process.GetProcessById(int.Parse(again)).Kill();
        }

        void AssertUpdated()
        {
            Assert.Equal("new data", File.ReadAllText(Path.Combine(App, "data", "readme.txt")));
            Assert.True(Directory.Exists(Path.Combine(App, "logs")));
            Assert.Equal("new updater", File.ReadAllText(UpdaterPath));
            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            Assert.False(File.Exists(Zip));
            // The updater must have written its temporary copy's path into the cleanup script.
            Assert.Contains(Path.Combine(App, "Updater_Temp.exe"), File.ReadAllText(Path.Combine(App, "CleanupTemp.bat")));
            // Polls up to 50 × 100 ms for the restarted main.sh to touch the marker.
            for (int i = 0; i < 50 && !File.Exists(Marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Marker));
        }

        // Runs Main as the program does; a timer on this thread records each MessageBox ("caption: message") and closes it.
        static List<string> RunMain(params string[] args)
        {
            var seen = new List<string>();
            // Mono keeps a message box's text in this private field of its internal form.
            var text = Type.GetType("System.Windows.Forms.MessageBox+MessageBoxForm, System.Windows.Forms")
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // MessageBox.Show runs a modal loop on this thread, which still dispatches the
                // timer's Tick. Only forms whose DialogResult is still None are recorded, so a
                // closing box is not counted twice. Setting DialogResult closes the modal form.
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.DialogResult == DialogResult.None).ToList())
                    {
                        seen.Add(form.Text + ": " + text.GetValue(form));
                        form.DialogResult = DialogResult.OK;
                    }
                };
                timer.Start();
                // The argument array is wrapped so that it reaches Main as its single string[]
                // parameter.
                Assembly.Load("Updater").EntryPoint.Invoke(null, new object[] { args });
            }
            return seen;
        }

        // Waits for a dialog with this button, clicks it and returns the names of the windows then shown.
        static string Answer(string button)
        {
            // Tries up to 100 times at 200 ms intervals, about 20 seconds, before giving up.
            for (int i = 0; i < 100; i++, Thread.Sleep(200))
            {
                // The anchored pattern matches a window named exactly like the button; empty
                // output means none is shown yet.
                string id = Run("xdotool", $"search --onlyvisible --name ^{button}$").Split('\n')[0];
                if (id == "") continue;
                string names = Run("xdotool", "search --onlyvisible --name . getwindowname %@");
                // Clicks 5 pixels into the button window.
                Run("xdotool", $"mousemove --window {id} 5 5 click 1");
                return names;
            }
            throw new TimeoutException("no dialog with " + button);
        }

        static string Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
            {
                // Reading all output before waiting keeps a full pipe from blocking the child;
                // UTF-8 keeps the Chinese window names intact.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
