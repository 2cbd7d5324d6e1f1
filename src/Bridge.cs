/*
 * Relays JSON messages between the desktop process and a browser extension. Register writes a
 * native messaging manifest and points the browser's per-user registry key at it, so the browser
 * can launch this executable in Host mode. Host exchanges length-prefixed frames with the
 * extension over standard input and output, and also serves a per-user named pipe. Each pipe
 * request is forwarded to the extension, and the next frame from the extension completes the
 * shared pending task and is written back to the pipe. Request is the pipe client and handles one
 * call at a time through gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanravik {
 internal static class Bridge {
  /// <summary>
  /// The bundled ChromeExtension's origin: its id is derived from the key in its manifest.
  /// </summary>
  internal const string Origin = "chrome-extension://dohanfcnegpdjbophgkmgbnanopodlki/";
  /// <summary>
  /// Guards pending, which the reader thread and the pipe loop both touch.
  /// </summary>
  private static readonly object sync = new object();
  /// <summary>
  /// Admits one Request at a time, which matches the pipe server's single instance.
  /// </summary>
  private static readonly SemaphoreSlim gate = new SemaphoreSlim(1);
  /// <summary>
  /// Response task for the pipe request now in flight; it is null when no request is outstanding.
  /// </summary>
  private static TaskCompletionSource<byte[]> pending;
  /// <summary>
  /// Ends with the current user's SID (the user name under Mono), so each account gets its own pipe.
  /// </summary>
  private static string Pipe {
   get { return "Lanravik.Chrome." + Core.User; }
  }
  public static void Register() {
   string manifest = Path.Combine(Core.Root, "com.lanravik.chrome.json");
   Core.Save("com.lanravik.chrome.json", Core.Json(new {
    name = "com.lanravik.chrome",
    description = "Lanravik Chrome",
    path = Path.Combine(Core.App, "Lanravik.exe"),
    type = "stdio",
    allowed_origins = new[] { Origin }
   }));
   // Under Mono no browser reads the registry: Chromium and Chrome on Linux read the manifest from
   // NativeMessagingHosts under their config folders, and start a launcher beside it that runs mono.
   if (Environment.OSVersion.Platform == PlatformID.Unix) {
    var host = Core.Obj(File.ReadAllText(manifest));
    foreach (var browser in new[] { "chromium", "google-chrome" }) {
     var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), browser, "NativeMessagingHosts");
     var launcher = Path.Combine(folder, "com.lanravik.chrome.sh");
     host["path"] = launcher;
     Directory.CreateDirectory(folder);
     File.WriteAllText(launcher, "#!/bin/sh\nexec mono \"" + Path.Combine(Core.App, "Lanravik.exe") + "\" \"$@\"\n");
     System.Diagnostics.Process.Start("chmod", "+x \"" + launcher + "\"").WaitForExit();
     File.WriteAllText(Path.Combine(folder, "com.lanravik.chrome.json"), Core.Json(host));
    }
    return;
   }
   // The key's default value must hold the full path of the manifest that Save wrote under Root.
   using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\com.lanravik.chrome"))
    key.SetValue("", manifest);
  }
  private static void Exact(Stream s, byte[] b) {
   var offset = 0;
   while (offset < b.Length) {
    var n = s.Read(b, offset, b.Length - offset);
    // A zero-byte read means the stream closed before the buffer was filled.
    if (n == 0) throw new EndOfStreamException();
    offset += n;
   }
  }
  internal static byte[] Frame(Stream s) {
   var h = new byte[4];
   Exact(s, h);
   // The prefix is a 4-byte integer in machine byte order. Lengths outside 1 to 2,097,152 bytes
   // are rejected before any allocation.
   var n = BitConverter.ToInt32(h, 0);
   if (n < 1 || n > 2 * 1024 * 1024) throw new InvalidDataException();
   var b = new byte[n];
   Exact(s, b);
   return b;
  }
  internal static void Write(Stream s, byte[] b) {
   if (b.Length > 2 * 1024 * 1024) throw new InvalidDataException();
   var h = BitConverter.GetBytes(b.Length);
   s.Write(h, 0, 4);
   s.Write(b, 0, b.Length);
   s.Flush();
  }
  public static int Host() {
   // Mono takes no PipeSecurity: there the pipe is a socket under /tmp that only its owner may write to.
   var security = Environment.OSVersion.Platform == PlatformID.Unix ? null : new PipeSecurity();
   // Drops inherited rules, denies network logons and allows only the current user.
   if (security != null) {
    security.SetAccessRuleProtection(true, false);
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
    security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
   }
   using (var input = Console.OpenStandardInput())
   using (var output = Console.OpenStandardOutput())
   using (var server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 16384, security)) {
    var reader = new Thread(delegate() {
     try {
      while (true) {
       var message = Frame(input);
       lock (sync) {
        // A frame that arrives with no request outstanding ends the loop. The finally then exits
        // the process, which also happens when input closes or a frame is malformed.
        if (pending == null) break;
        pending.TrySetResult(message);
       }
      }
     } catch {
     } finally {
      Environment.Exit(0);
     }
    });
    reader.IsBackground = true;
    // The ready frame is written before the reader thread starts.
    Write(output, Encoding.UTF8.GetBytes("{\"ready\":true}"));
    reader.Start();
    while (true) {
     server.WaitForConnection();
     try {
      var request = Frame(server);
      var response = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
      // pending is set before the request goes out, so a reply read on the other thread finds it.
      lock (sync) pending = response;
      Write(output, request);
      // If the extension takes longer than 21 seconds, Host returns exit code 3.
      if (!response.Task.Wait(TimeSpan.FromSeconds(21))) return 3;
      Write(server, response.Task.Result);
     } catch (IOException) {
     } finally {
      // Runs on every path, so the single pipe instance is free for the next client.
      lock (sync) pending = null;
      server.Disconnect();
     }
    }
   }
  }
  public static async Task<string> Request(Dictionary<string, object> data, CancellationToken ct) {
   await gate.WaitAsync(ct);
   try {
    var id = Guid.NewGuid().ToString();
    data["id"] = id;
    // Deadline in Unix milliseconds, 19.5 seconds ahead, which is inside Host's 21-second wait.
    data["until"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 19500;
    using (var client = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification)) {
     using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
      // After 22 seconds, or on the caller's cancellation, the registration disposes the client,
      // which breaks a blocked read or write.
      timeout.CancelAfter(TimeSpan.FromSeconds(22));
      using (timeout.Token.Register(delegate() { client.Dispose(); })) try {
        return await Task.Run(delegate() {
         // Waits 700 ms for a listening Host. A TimeoutException from this call is reported below
         // as the extension not being connected.
         client.Connect(700);
         Write(client, Encoding.UTF8.GetBytes(Core.Json(data)));
         var response = Core.Obj(Encoding.UTF8.GetString(Frame(client)));
         // The reply must echo the id that was set above.
         if (Core.S(response, "id", "") != id) throw new Exception("Chrome 回复不匹配。");
         if (response.ContainsKey("error")) throw new Exception(Core.S(response, "error", ""));
         return Core.S(response, "result", "");
        }, ct);
       } catch (TimeoutException) {
        throw new Exception("Chrome 扩展未连接。请在插件页准备连接，并在 Chrome 加载随包扩展。");
       }
     }
    }
   } finally { gate.Release(); }
  }
 }
}
