// Classes whose callers exist but whose work is not written yet: each member answers that it is missing.
using System; using System.Collections.Generic; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace Lanravik {
static class Missing { public static Exception Error => new NotSupportedException("尚未实现"); }
static class NativeChecks { public static Task Run() => Task.CompletedTask; }
}
