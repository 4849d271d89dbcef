using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace DalsaLin.Windows;

/// One running app per user: the first instance holds a named mutex and listens on a per-user pipe; later
/// launches hand their args over and exit.
public sealed class SingleInstance : IDisposable
{
    readonly Mutex _mutex;
    readonly CancellationTokenSource _cts = new();
    readonly string _pipeName;
    public bool IsFirst { get; }
    /// <summary>
    /// Keyed by the user's SID, falling back to the user name. The same string names both the mutex
    /// and the pipe.
    /// </summary>
    static string Id => @"DalsaLin.Shell." + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);
    /// A null id is the app's per-user instance; non-null is a distinct instance, so a test run never
    /// signals or freezes the running shell.
    public SingleInstance(string? id = null) { _mutex = new Mutex(true, @"Local\" + (id ?? Id), out bool created); IsFirst = created; _pipeName = id ?? Id; }

    public void Listen(Action<string[]> onActivate) => _ = Task.Run(async () =>
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // A pipe instance serves one client, so a new one is built each pass.
                // CurrentUserOnly refuses connections from other users.
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_cts.Token);
                using var r = new StreamReader(server);
                // The message ends when the client closes its end, so Signal must dispose its
                // writer before anything arrives.
                var raw = await r.ReadToEndAsync(_cts.Token);
                // This runs on a thread-pool thread, not the caller's. A JSON null becomes an
                // empty array.
                onActivate(JsonSerializer.Deserialize<string[]>(raw) ?? []);
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { /* peer gone mid-handoff; keep listening */ }
            catch (JsonException) { /* sender wrote something else; ignore, don't kill the instance */ }
        }
    });

    public bool Signal(string[] args)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits at most 3 s. No listener in that time returns false rather than throwing.
            c.Connect(3000);
            using var w = new StreamWriter(c);
            w.Write(JsonSerializer.Serialize(args));
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return false; }
    }

    /// A relaunch that loses the race to signal an instance already exiting must not exit silently —
    /// that ends with neither instance left running. true means this one owns closeout now (it is the
    /// first, or the previous instance exited within the timeout); false lets the caller wait for a
    /// stuck one.
    public bool WaitForFirstToExit(TimeSpan timeout)
    {
        if (IsFirst) return true;
        bool gotIt;
        try { gotIt = _mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { gotIt = true; }
        // Released at once from the thread that waited. This instance does not keep ownership, and
        // IsFirst stays false.
        if (gotIt) _mutex.ReleaseMutex();
        return gotIt;
    }

    public void Dispose()
    {
        // Cancelling first ends the listener's pending wait, and its loop breaks on the resulting
        // cancellation.
        _cts.Cancel();
        // Release only a mutex this thread acquired (ctor); releasing an unowned one throws, and this
        // runs at process exit. Best effort; the handle closes either way.
        if (IsFirst) { try { _mutex.ReleaseMutex(); } catch { /* abandonment during teardown is not an error */ } }
        _mutex.Dispose();
    }
}
