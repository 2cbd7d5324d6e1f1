// Classes whose callers exist but whose work is not written yet: each member answers that it is missing.
using System; using System.Collections.Generic; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace Lanravik {
static class Missing { public static Exception Error => new NotSupportedException("尚未实现"); }
static class Model {
  internal static object[] ToArray(object list) => list is object[] a ? a : list is System.Collections.IEnumerable e && !(list is string) ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>(e)) : new object[0];
  public static object Config() => Connections.Public();
  public static object Configure(Dictionary<string, object> d) => Connections.Configure(d);
  public static Task<object> Models(Dictionary<string, object> d, CancellationToken ct, bool probe) => throw Missing.Error;
  public static Task<object> Usage(CancellationToken ct) => throw Missing.Error;
  public static Task<object> Chat(Dictionary<string, object> d, CancellationToken ct, Action<string> delta, Action<string> reasoning, Action<int, string, string> draft) => throw Missing.Error;
  public static Task<object> Image(Dictionary<string, object> d, CancellationToken ct) => throw Missing.Error;
}
static class OfficialCli {
  public static Task<object> Discover(CancellationToken ct) => throw Missing.Error;
  public static object Launch(Dictionary<string, object> d) => throw Missing.Error;
  public static bool IsLocal(string url) => false;
}
static class StdioPlugin {
  public static object Choose(IWin32Window owner) => throw Missing.Error;
  public static Task<object> Run(Dictionary<string, object> d, CancellationToken ct) => throw Missing.Error;
}
static class ScreenTool { public static Task<object> Read(string window, bool ocr, CancellationToken ct) => throw Missing.Error; }
static class Desktop { public static object Run(Dictionary<string, object> d) => throw Missing.Error; }
static class NativeChecks { public static Task Run() => Task.CompletedTask; }
}
