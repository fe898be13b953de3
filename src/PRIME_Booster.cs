/*
 * Runs a PowerShell script inside this process and turns its outcome into the process exit code.
 * Main picks the script path and the arguments to forward, and checks the script against a
 * detached ECDSA signature through ScriptIntegrity. It may then show a splash, build an STA
 * runspace by reflection, map the forwarded tokens to whitelisted parameters and invoke the
 * script. Failures before the script runs are logged and shown in a message box; failures while it
 * runs are only logged. SmoothContour separately precomputes per-pixel glow data for a
 * rounded-rectangle outline and repaints a moving highlight along it each frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace PrimeBooster
{
    static class AppHost
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);

        /// <summary>
        /// Appends a timestamped line tagged [HOST] to primebooster.log under the common
        /// application data folder, creating the folder if needed. Any exception is swallowed, so
        /// logging cannot stop the launch, and the input is returned unchanged so the call can wrap
        /// a message inline.
        /// </summary>
        public static string Log(string s)
        {
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrimeBooster");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "primebooster.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [HOST] " + s + Environment.NewLine, new UTF8Encoding(false));
            } catch {}
            return s;
        }

        static string Quote(string a)
        {
            if (a.Length > 1 && a[0]=='-' && Regex.IsMatch(a, @"^-[A-Za-z][A-Za-z0-9]*:?$")) return a;
            return "'"+a.Replace("'", "''")+"'";
        }

        static string JoinCmd(IEnumerable<string> args)
        {
            StringBuilder sb=new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                if (a.Length==0 || a.IndexOfAny(new[]{' ','\t','"'})>=0)
                    sb.Append('"').Append(a.Replace("\"", "\\\"")).Append('"');
                else sb.Append(a);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs the reason, shows it in an error message box, and yields exit code 1 for Main to
        /// return.
        /// </summary>
        static int ReportStartupFailure(string[] args, string why)
        {
            Log("Запуск остановлен: "+why);
            MessageBoxW(IntPtr.Zero, "Не удалось запустить PRIME BOOSTER.\n\n"+why+"\n\nОтправь диагностику в поддержку. Не отключай защиту Windows.", "PRIME BOOSTER", 0x10);
            return 1;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Requests DPI awareness before any window exists; if the newer call returns false or
            // throws because it is unavailable, SetProcessDPIAware is used instead.
            try { if (!SetProcessDpiAwarenessContext(new IntPtr(-2))) SetProcessDPIAware(); }
            catch { try { SetProcessDPIAware(); } catch {} }

            // With exactly two arguments of the form --splash-shot PATH, the splash routine runs
            // on PATH and the process returns 0, skipping the signature check and PowerShell.
            if (args.Length==2 && args[0]=="--splash-shot") { Splash.Shot(args[1]); return 0; }

            string script=null;
            List<string> forward=new List<string>();
            // Only the first -File that has a following value selects the script; tokens after it
            // are forwarded and tokens before it are dropped. For example, -Mode Fast -File a.ps1
            // -Console gives script a.ps1 and forwards only -Console.
            for (int i=0;i<args.Length;i++)
            {
                if (script==null)
                {
                    if (string.Equals(args[i], "-File", StringComparison.OrdinalIgnoreCase) && i+1<args.Length)
                        script=args[++i];
                }
                else forward.Add(args[i]);
            }
            // Without -File, the script next to the executable is used and every argument is
            // forwarded as is.
            if (script==null){script=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrimeBooster.ps1");forward.AddRange(args);}
            // Surrounding quotes are stripped so a quoted path still passes File.Exists.
            script=script.Trim('"');
            if (!File.Exists(script)) return ReportStartupFailure(args, "нет файла "+script);

            // Подлинность файла программы (ECDSA P-256): сравнивается ТОЛЬКО открытый
            // ключ в этом коде со стороны запуска. Флаг, переменная окружения или
            // файл рядом поменять его не может. Подделанный файл не запустится.
            string sigWhy;
            // A signature failure returns 3, distinct from the 1 used for other startup failures.
            // The message box has its own try, so a failure there still reaches the return.
            if (!ScriptIntegrity.Verify(script, out sigWhy))
            {
                Log("файл программы не прошёл проверку подписи ("+sigWhy+") — запуск отменён");
                try { MessageBoxW(IntPtr.Zero, "Файл программы изменён или повреждён ("+sigWhy+").\n\n" +
                    "Переустанови PRIME BOOSTER: vendor-support.example", "PRIME BOOSTER", 0x10); } catch {}
                return 3;
            }

            // The splash is suppressed when any argument is Hidden or starts with --, or when
            // there is any forwarded token other than -NoElevate. A plain launch, or one with only
            // -NoElevate, shows it; -Console hides it.
            bool hidden=false;
            foreach (string a in args)
                if (string.Equals(a,"Hidden",StringComparison.OrdinalIgnoreCase) || a.StartsWith("--")) hidden=true;
            foreach (string f in forward)
                if (!string.Equals(f,"-NoElevate",StringComparison.OrdinalIgnoreCase)) hidden=true;
            if (!hidden) { try { Splash.Start(); } catch (Exception e) { Log("экран загрузки не открылся: "+e.Message); } }

            object rs=null, ps=null;
            Type psType=null;
            try
            {
                // The assembly is loaded by strong name at run time, so every PowerShell type and
                // member below is reached through reflection. A missing assembly lands in the
                // catch as a startup failure.
                Assembly sma=Assembly.Load("System.Management.Automation, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                Type issType=sma.GetType("System.Management.Automation.Runspaces.InitialSessionState", true);
                object iss=issType.GetMethod("CreateDefault", Type.EmptyTypes).Invoke(null, null);
                // The policy is set on this session state only when no process, user or machine
                // policy is defined.
                if (SessionPolicy.UseLocalScriptPolicy())
                {
                    // Локальная политика задана только в текущей сессии: системная
                    // machine/user policy остаётся без изменений.
                    Type polType=sma.GetType("Microsoft.PowerShell.ExecutionPolicy", true);
                    issType.GetProperty("ExecutionPolicy").SetValue(iss, Enum.Parse(polType,"RemoteSigned"), null);
                    Log("локальные файлы: RemoteSigned только для процесса PRIME; системные политики не изменены");
                }
                // An authorization manager bound to the Microsoft.PowerShell shell id is attached,
                // so running the script goes through that shell id's policy checks.
                Type authType=sma.GetType("Microsoft.PowerShell.PSAuthorizationManager", true);
                issType.GetProperty("AuthorizationManager").SetValue(iss,
                    Activator.CreateInstance(authType, "Microsoft.PowerShell"), null);
                // UseCurrentThread plus STA, set on both the session state and the runspace, make
                // the script run on this STA main thread.
                Type ptoType=sma.GetType("System.Management.Automation.Runspaces.PSThreadOptions", true);
                object threadOptions=Enum.Parse(ptoType,"UseCurrentThread");
                issType.GetProperty("ApartmentState").SetValue(iss, ApartmentState.STA, null);
                issType.GetProperty("ThreadOptions").SetValue(iss, threadOptions, null);
                rs=sma.GetType("System.Management.Automation.Runspaces.RunspaceFactory", true)
                    .GetMethod("CreateRunspace",new Type[]{issType}).Invoke(null, new object[]{iss});
                Type rsType=rs.GetType();
                rsType.GetProperty("ThreadOptions").SetValue(rs, threadOptions, null);
                rsType.GetProperty("ApartmentState").SetValue(rs, ApartmentState.STA, null);
                rsType.GetMethod("Open", Type.EmptyTypes).Invoke(rs, null);
                psType=sma.GetType("System.Management.Automation.PowerShell", true);
                ps=psType.GetMethod("Create", Type.EmptyTypes).Invoke(null, null);
                psType.GetProperty("Runspace").SetValue(ps, rs, null);
            }
            catch (Exception e)
            {
                // Reflection wraps errors thrown by the invoked member in
                // TargetInvocationException, so the inner exception is reported to show the real
                // cause.
                Exception failure=e is TargetInvocationException ? (e.InnerException ?? e) : e;
                return ReportStartupFailure(args, failure.GetType().Name+": "+failure.Message);
            }

            int code=0;
            try
            {
                psType.GetMethod("AddCommand", new Type[]{typeof(string)}).Invoke(ps, new object[]{script});
                // Forwarded tokens must match these whitelists. Names in switches become true
                // switch parameters, and names in withValue take the next token as their value.
                // Anything else, including a value-taking name with nothing after it, throws and
                // ends as exit code 1. For example, -Mode Fast -Console adds Mode="Fast" and
                // Console=true.
                var switches=new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {"Install","Uninstall","Console","Diagnose","ZapretUpdate","SetupReportBot","RestoreAll","KeepFiles","RecoveryCleanup","KeepRecovery","NightGamma","NoElevate","Autostart","OpenUpdate","Preview"};
                var withValue=new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {"Mode","Launch","Watch","Shots"};
                MethodInfo add=psType.GetMethod("AddParameter", new[]{typeof(string), typeof(object)});
                for (int i=0;i<forward.Count;i++)
                {
                    string token=forward[i];
                    if (!token.StartsWith("-")) throw new ArgumentException("Unexpected argument: "+token);
                    string name=token.Substring(1);
                    if (switches.Contains(name)) add.Invoke(ps, new object[]{name, true});
                    else if (withValue.Contains(name) && i+1<forward.Count) add.Invoke(ps, new object[]{name, forward[++i]});
                    else throw new ArgumentException("Unknown or incomplete argument: "+token);
                }
                // PowerShell has several Invoke overloads, so the first non-generic one without
                // parameters is found by scanning.
                MethodInfo invoke=null;
                foreach (MethodInfo m in psType.GetMethods())
                    if (m.Name=="Invoke" && !m.IsGenericMethodDefinition && m.GetParameters().Length==0){ invoke=m; break; }
                invoke.Invoke(ps,null);

                // Errors written by the script do not throw; any record in the Error stream sets
                // code 1, and only the first five are logged.
                object streams=psType.GetProperty("Streams").GetValue(ps,null);
                System.Collections.IEnumerable err=streams.GetType().GetProperty("Error").GetValue(streams,null) as System.Collections.IEnumerable;
                int n=0;
                if (err!=null) foreach (object e in err){ code=1; if (n++<5) Log("ошибка: "+(e==null?null:e.ToString())); }
            }
            catch (Exception ex)
            {
                // Failures during argument mapping or the run are only logged, not shown, and
                // force code 1.
                Exception failure=ex is TargetInvocationException ? (ex.InnerException ?? ex) : ex;
                Log("программа остановилась: "+failure.GetType().Name+": "+failure.Message);
                code=1;
            }
            // The splash is told about failure before LASTEXITCODE is read, so it reflects only
            // thrown errors and Error stream records.
            try { Splash.ScriptEnded(code!=0); } catch {}

            try
            {
                // The script's $LASTEXITCODE replaces the code only when nothing has failed so
                // far; a null variable, or any read or conversion failure, leaves the code
                // unchanged.
                object proxy=rs.GetType().GetProperty("SessionStateProxy").GetValue(rs, null);
                object last=proxy.GetType().GetMethod("GetVariable",new Type[]{typeof(string)}).Invoke(proxy,new object[]{"LASTEXITCODE"});
                if (last!=null && code==0) code=Convert.ToInt32(last);
            } catch {}

            try { ((IDisposable)ps).Dispose(); } catch {}
            // Environment.Exit ends the process with this code even if foreground threads are
            // still running.
            Environment.Exit(code);
            return code;
        }
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    }

    /// <summary>
    /// Paints a glow around a rounded rectangle with a highlight that travels clockwise along the
    /// outline over time. The constructor does the geometry once; Draw only recomputes alpha for
    /// stored pixels and blits the whole buffer.
    /// </summary>
    sealed class SmoothContour : IDisposable
    {
        /// <summary>
        /// Index is the offset into pixels, Arc the position along the outline as a fraction 0..1
        /// of the perimeter, and Coverage the glow strength derived from the distance to the
        /// outline.
        /// </summary>
        struct Sample{public int Index;public double Arc;public double Coverage;}
        readonly Bitmap image; readonly int[] pixels; readonly Sample[] samples;
        public SmoothContour(Size size, RectangleF rect, double radius, double scale)
        {
            image=new Bitmap(size.Width,size.Height,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            pixels=new int[size.Width*size.Height]; var list=new List<Sample>();
            // l, rr, t and b bound the straight spans, w and h are their lengths, and q is one
            // quarter-circle corner arc. For a 100 by 40 rect with radius 10: w=80, h=20, q≈15.71,
            // perimeter≈262.83.
            double r=radius,l=rect.Left+r,rr=rect.Right-r,t=rect.Top+r,b=rect.Bottom-r,w=rr-l,h=b-t,q=Math.PI*r/2,perimeter=2*(w+h)+4*q;
            // Only pixels within 12*scale of the rect bounds are visited, clipped to the bitmap.
            for(int y=Math.Max(0,(int)(rect.Top-12*scale));y<Math.Min(size.Height,rect.Bottom+12*scale);y++)
              for(int x=Math.Max(0,(int)(rect.Left-12*scale));x<Math.Min(size.Width,rect.Right+12*scale);x++)
              {
                double px=x+.5,py=y+.5,arc,d;
                // Arc runs clockwise from the left end of the top edge. It covers the top edge
                // (0..w), then the top-right corner, the right edge (from w+q), the bottom-right
                // corner, the bottom edge (from w+2q+h), the bottom-left corner, the left edge
                // (from 2w+3q+h) and the top-left corner up to the full perimeter. d is the
                // distance to the edge line, or to the corner circle in the corner regions.
                if(px>=l&&px<=rr){if(py<(rect.Top+rect.Bottom)/2){arc=px-l;d=Math.Abs(py-rect.Top);}else{arc=w+2*q+h+rr-px;d=Math.Abs(py-rect.Bottom);}}
                else if(py>=t&&py<=b){if(px>(rect.Left+rect.Right)/2){arc=w+q+py-t;d=Math.Abs(px-rect.Right);}else{arc=2*w+3*q+h+b-py;d=Math.Abs(px-rect.Left);}}
                else{bool right=px>(rect.Left+rect.Right)/2,bottom=py>(rect.Top+rect.Bottom)/2;double dx=px-(right?rr:l),dy=py-(bottom?b:t),ang=Math.Atan2(dy,dx);d=Math.Abs(Math.Sqrt(dx*dx+dy*dy)-r);
                  if(right&&!bottom)arc=w+r*(ang+Math.PI/2);else if(right)arc=w+q+h+r*ang;else if(bottom)arc=2*w+2*q+h+r*(ang-Math.PI/2);else arc=2*w+3*q+2*h+r*(ang+Math.PI);}
                // d is measured in units of scale; pixels farther than 11 units get no sample and
                // stay transparent. Coverage mixes a tight and a wide Gaussian: it is 1.19 at d=0
                // and about 0.39 at d=1.
                d/=scale;if(d>11)continue;
                list.Add(new Sample{Index=y*size.Width+x,Arc=arc/perimeter,Coverage=Math.Exp(-d*d/.65)+.19*Math.Exp(-d*d/15)});
              }
            samples=list.ToArray();
        }
        public void Draw(Graphics graphics,double seconds,Color color,bool steady)
        {
            foreach(var sample in samples)
            {
                // The highlight peak sits at arc seconds/8.4, so one lap takes 8.4 seconds;
                // wrapping d into [-0.5,0.5) lets the peak cross the start point seamlessly. At
                // seconds=4.2 the peak is at arc 0.5.
                double d=sample.Arc-seconds/8.4;d-=Math.Floor(d+.5);
                // Behind the peak (d<0) the falloff is wide and ahead of it sharp, giving a
                // trailing tail; steady mode uses a flat 0.58 instead.
                double sigma=d<0?.115:.032,g=steady?.58:Math.Exp(-.5*d*d/(sigma*sigma));
                // Alpha is capped at 0.97, so at most 247, and the colour channels are
                // premultiplied by it to match Format32bppPArgb.
                int a=(int)(255*Math.Min(.97,sample.Coverage*g));
                pixels[sample.Index]=(a<<24)|((color.R*a/255)<<16)|((color.G*a/255)<<8)|(color.B*a/255);
            }
            // Pixels outside samples keep the zero value they had at allocation, so they stay
            // transparent. The bitmap is drawn unscaled at the origin, so it lines up only with
            // the surface size it was built for.
            var data=image.LockBits(new Rectangle(Point.Empty,image.Size),System.Drawing.Imaging.ImageLockMode.WriteOnly,System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try{Marshal.Copy(pixels,0,data.Scan0,pixels.Length);}finally{image.UnlockBits(data);}
            graphics.DrawImageUnscaled(image,0,0);
        }
        public void Dispose(){image.Dispose();}
    }

    // Проверка подлинности файла программы (ECDSA P-256, 64-байтовая подпись
    // в файле .sig рядом). Сравнивается только ключ в этом коде. Флаги и
    // переменные окружения отключить нельзя.
    static class ScriptIntegrity
    {
        /// <summary>
        /// Converts base64url to standard Base64 and restores the stripped padding.
        /// </summary>
        static byte[] B64u(string s)
        {
            s=s.Trim().Replace('-','+').Replace('_','/');
            while(s.Length%4!=0) s+="=";
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Checks the script against script.sig, which must hold a base64url-encoded 64-byte
        /// signature over the file's raw bytes using SHA-256. It returns true only on a match.
        /// Otherwise why names the cause: a missing .sig, a wrong length, a mismatch, or any
        /// exception's type and message.
        /// </summary>
        public static bool Verify(string script, out string why)
        {
            why="";
            string sigPath=script+".sig";
            if(!File.Exists(sigPath)) { why="нет файла подписи"; return false; }
            try
            {
                byte[] data=File.ReadAllBytes(script);
                byte[] sig =B64u(File.ReadAllText(sigPath));
                if(sig.Length!=64) { why="подпись не читается"; return false; }
                // These embedded X and Y coordinates form the only public key the check accepts.
                byte[] mx=B64u("mo7PYGI7r7hz525t2BWqwo4w_CGosN51slTwc-Nx7IM");
                byte[] my=B64u("A4hxM4hb2M-FOloIX0QTGi9-8dP2W-6KwpDw88ouV4I");
                bool ok;
                try
                {
                    // The eight-byte header is followed by X at offset 8 and Y at offset 40, the
                    // layout that the CNG EccPublicBlob format expects.
                    byte[] blob=new byte[8+32+32];
                    blob[0]=0x45; blob[1]=0x43; blob[2]=0x53; blob[3]=0x31; blob[4]=0x20;
                    Buffer.BlockCopy(mx,0,blob,8,32); Buffer.BlockCopy(my,0,blob,40,32);
                    using(var key=System.Security.Cryptography.CngKey.Import(blob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                    using(var ecdsa=new System.Security.Cryptography.ECDsaCng(key))
                    {
                        ecdsa.HashAlgorithm=System.Security.Cryptography.CngAlgorithm.Sha256;
                        // VerifyData hashes data with SHA-256 itself and compares the hash against
                        // the 64-byte signature read above.
                        ok=ecdsa.VerifyData(data,sig);
                    }
                }
                catch(Exception)
                {
                    // Резерв: тот же открытый ключ на кривой P-256 через ECParameters.
                    using(var ecdsa=System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters{
                        Curve=System.Security.Cryptography.ECCurve.CreateFromValue("1.2.840.10045.3.1.7"),
                        Q=new System.Security.Cryptography.ECPoint{X=mx,Y=my}}))
                    {
                        // Reached only if the CNG path throws; if this path also throws, the outer
                        // catch returns false.
                        ok=ecdsa.VerifyData(data,sig,System.Security.Cryptography.HashAlgorithmName.SHA256);
                    }
                }
                if(ok) return true;
                why="подпись не совпала — файл изменён";
                return false;
            }
            catch(Exception ex) { why=ex.GetType().Name+": "+ex.Message; return false; }
        }
    }
}
