using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace PrimeBooster.Tests
{
    // Runs the built PrimeBooster.exe under mono, as a user starts it.
    public class LaunchTests
    {
        static readonly string Dir=AppDomain.CurrentDomain.BaseDirectory;
        static readonly string LogFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrimeBooster", "primebooster.log");

        // Returns the exit code, standard error and what the run appended to the log.
        static Tuple<int,string,string> Run(string arguments)
        {
            // Only the bytes this run appends are returned, so earlier runs sharing the log cannot
            // satisfy the assertions. A missing log counts as empty.
            long before=File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            // Only the exe path is quoted, so a build directory with spaces still works. The
            // arguments pass through exactly as each test writes them.
            var info=new ProcessStartInfo("mono", "\""+Path.Combine(Dir, "PrimeBooster.exe")+"\" "+arguments)
                {UseShellExecute=false, RedirectStandardError=true, StandardErrorEncoding=Encoding.UTF8, WorkingDirectory=Dir};
            using (var p=Process.Start(info))
            {
                // Standard error is drained before waiting, so a full pipe cannot stall the child
                // and hang the test.
                string err=p.StandardError.ReadToEnd();
                // A hung launch fails after 60 s instead of blocking the suite.
                Assert.True(p.WaitForExit(60000));
                byte[] log=File.Exists(LogFile) ? File.ReadAllBytes(LogFile) : new byte[0];
                return Tuple.Create(p.ExitCode, err, Encoding.UTF8.GetString(log, (int)before, log.Length-(int)before));
            }
        }

        static string TempDir()
        {
            string d=Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void MissingScriptIsReportedWithExitCode1()
        {
            // A fresh random directory guarantees the script does not exist.
            string script=Path.Combine(TempDir(), "absent.ps1");
            var r=Run("-File "+script+" -Mode Fast");
            Assert.Equal(1, r.Item1);
            Assert.Contains("Не удалось запустить PRIME BOOSTER", r.Item2);
            Assert.Contains(script, r.Item2);
            // The failure must come out as a message, not as an exception trace.
            Assert.DoesNotContain("Unhandled", r.Item2);
            Assert.Contains("Запуск остановлен: нет файла "+script, r.Item3);
        }

        [Fact]
        public void UnsignedScriptIsRefusedWithExitCode3()
        {
            string script=Path.Combine(TempDir(), "run.ps1");
            File.WriteAllText(script, "exit 0");
            var r=Run("-File "+script);
            Assert.Equal(3, r.Item1);
            Assert.Contains("нет файла подписи", r.Item3);
        }

        [Fact]
        public void ArgumentsChooseTheScriptPath()
        {
            string dir=TempDir(), first=Path.Combine(dir, "first.ps1"), second=Path.Combine(dir, "second.ps1");
            // Arguments before -File are dropped.
            Assert.Contains("нет файла "+second+Environment.NewLine, Run(first+" -File "+second).Item3);
            // A trailing -File with no value falls back to PrimeBooster.ps1 beside the exe.
            Assert.Contains("нет файла "+Path.Combine(Dir, "PrimeBooster.ps1"), Run("-Console -File").Item3);
            // Quotes around the path are trimmed.
            Assert.Contains("нет файла "+second+Environment.NewLine, Run("-File \\\""+second+"\\\"").Item3);
        }

        [Fact]
        public void SplashShotWritesThePicture()
        {
            string png=Path.Combine(TempDir(), "s.png");
            Assert.Equal(0, Run("--splash-shot "+png).Item1);
            using (var shot=new Bitmap(png))
            {
                Assert.Equal(new Size(480, 260), shot.Size);
                // Pixel (2,2) is taken as the background. Both later checks compare against it, so
                // a colour change keeps passing as long as the contrast holds.
                Color back=shot.GetPixel(2, 2);
                Assert.NotEqual(back, shot.GetPixel(40, 130));
                Assert.True(shot.GetPixel(240, 16).B > back.B+60);
            }
        }
    }
}
