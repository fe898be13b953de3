using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrimeBooster.Tests
{
    public class RuleTests
    {
        [Fact]
        public void VerifyRefusesBadSignatures()
        {
            string script=Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()+".ps1");
            File.WriteAllText(script, "exit 0");
            string why;
            // 63 bytes is one short of 64, so this must fail as unreadable.
            File.WriteAllText(script+".sig", Convert.ToBase64String(new byte[63]));
            Assert.False(ScriptIntegrity.Verify(script, out why));
            Assert.Equal("подпись не читается", why);
            // 64 bytes in base64url without padding pass the length check.
            var sig=new byte[64]; for (int i=0;i<64;i++) sig[i]=(byte)(i*4+3);
            // 64 bytes give 88 base64 characters, and dropping the two '=' leaves 86.
            File.WriteAllText(script+".sig", Convert.ToBase64String(sig).TrimEnd('=').Replace('+','-').Replace('/','_'));
            Assert.False(ScriptIntegrity.Verify(script, out why));
            // This signature passes parsing, so the refusal has to come from a later check with
            // its own reason.
            Assert.NotEqual("подпись не читается", why);
            Assert.NotEqual("", why);
        }

        [Fact]
        public void SessionPolicyAppliesOnlyWhenAllAreUndefined()
        {
            foreach (string v in new[]{null, "", "  ", "undefined", " UNDEFINED "}) Assert.True(SessionPolicy.IsUndefined(v));
            Assert.False(SessionPolicy.IsUndefined("RemoteSigned"));
            // Local policy applies only if every scope is unset, and one defined scope in any
            // position blocks it.
            Assert.True(SessionPolicy.UseLocalScriptPolicy(null, "Undefined", " "));
            Assert.False(SessionPolicy.UseLocalScriptPolicy("Bypass", null, null));
            Assert.False(SessionPolicy.UseLocalScriptPolicy(null, "AllSigned", null));
            Assert.False(SessionPolicy.UseLocalScriptPolicy(null, null, "Restricted"));
        }

        static Bitmap Contour(double seconds, bool steady)
        {
            var bitmap=new Bitmap(100, 60);
            using (var g=Graphics.FromImage(bitmap))
            using (var contour=new SmoothContour(bitmap.Size, new RectangleF(10, 10, 80, 40), 8, 1))
                contour.Draw(g, seconds, Color.White, steady);
            return bitmap;
        }

        [Fact]
        public void ContourHighlightRunsAroundUnlessSteady()
        {
            // (19,9) lies near the arc's start on the top edge, (81,50) half way round on the bottom.
            using (Bitmap start=Contour(0, false), half=Contour(4.2, false))
            {
                Assert.True(start.GetPixel(19, 9).A > start.GetPixel(81, 50).A+100);
                Assert.True(half.GetPixel(81, 50).A > half.GetPixel(19, 9).A+100);
            }
            // When steady, time has no effect, so every pixel must match.
            using (Bitmap a=Contour(0, true), b=Contour(4.2, true))
                for (int y=0;y<60;y++) for (int x=0;x<100;x++) Assert.Equal(a.GetPixel(x, y), b.GetPixel(x, y));
        }

        [Fact]
        public void SplashOpensAndClosesWithTheScript()
        {
            // The private static thread is read to prove the splash thread has ended, not just
            // that the form has gone.
            var field=typeof(Splash).GetField("thread", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static);
            // Running twice also checks that Start works again after a close.
            foreach (bool failed in new[]{false, true})
            {
                Splash.Start();
                // This waits up to 200*50 ms = 10 s for the form to appear on its own thread.
                for (int i=0;i<200 && Application.OpenForms.Count==0;i++) Thread.Sleep(50);
                Assert.Single(Application.OpenForms);
                Splash.ScriptEnded(failed);
                // This is asserted with no wait, so ScriptEnded must return only after the form
                // has closed.
                Assert.Empty(Application.OpenForms);
                Assert.False(((Thread)field.GetValue(null)).IsAlive);
            }
        }
    }
}
