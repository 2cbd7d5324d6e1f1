/*
 * Chooses the process mode from the command line and reports through the exit code. Chrome starts
 * native-messaging hosts with the caller's origin as the first argument: only the exact expected
 * origin runs Bridge.Host, and any other gives 2. A bridge ping not answered ready gives 3.
 * Unhandled errors give 1, with a message box only on a plain launch without arguments.
 */
using System; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using System.Security.Principal;
namespace Lanravik { static class Program { [STAThread] static int Main(string[] args) { try { if (args.Length > 0 && args[0].StartsWith("chrome-extension:", StringComparison.OrdinalIgnoreCase)) { return args[0] == Bridge.Origin ? Bridge.Host() : 2; } if (args.Contains("--bridge-smoke")) { return Bridge.Request(Core.Dict("op", "ping"), System.Threading.CancellationToken.None).GetAwaiter().GetResult() == "ready" ? 0 : 3; }
      // Runs against a throwaway data root that is deleted afterwards. It checks that a second
      // save overwrites the first, that a secret reads back and that a one-byte bridge frame
      // round-trips, and any mismatch returns 4 before the native checks run.
      if (args.Contains("--self-test")) { Core.Root = Path.Combine(Path.GetTempPath(), "Lanravik-test-" + Guid.NewGuid()); try { Core.Save("a", "1"); Core.Save("a", "2"); Core.Secret("k", "fixture"); using (var s = new MemoryStream()) { Bridge.Write(s, new byte[]{45}); s.Position=0; if (Bridge.Frame(s)[0]!=45 || Core.Load("a","")!="2" || Core.Secret("k")!="fixture") { return 4; } } NativeChecks.Run().GetAwaiter().GetResult(); return 0; } finally { Directory.Delete(Core.Root,true); } }
// The UI smoke run uses a temporary root, skips the single-instance mutex and returns 5 if the
// shell never became ready. The mutex name includes the user's SID, so each user gets one window.
Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); bool smoke=args.Contains("--ui-smoke"); if (smoke) { Core.Root=Path.Combine(Path.GetTempPath(),"Lanravik-ui-"+Guid.NewGuid()); } Shell shell=new Shell(smoke); if (!smoke) { bool created; using (var gate=new Mutex(true,"Local\\Lanravik.Desktop."+Core.User,out created)) { if (!created || !Core.Alone("Lanravik.Desktop."+Core.User)) { MessageBox.Show("Lanravik 已在运行。请从任务栏打开现有窗口。", "Lanravik"); return 0; } Application.Run(shell); return 0; } } Application.Run(shell); return shell.Ready?0:5;
} catch (Exception e) { if (args.Length == 0) { MessageBox.Show(e.Message, "Lanravik"); } return 1; } } } }
