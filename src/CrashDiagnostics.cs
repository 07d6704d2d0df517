/*
 * Captures managed exceptions from any thread and writes each, with a UTC timestamp and a boundary
 * label, to standard error and to an append-only log under the user data directory. When a node
 * enters the tree, it sets the log path and hooks the process-wide unhandled-exception and
 * unobserved-task events once. DomainFailure records an error and raises a flag. The node's next
 * _Process call clears that flag and emits DomainError on the main loop.
 */
using Godot;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public partial class CrashDiagnostics : Node
{
    [Signal] public delegate void DomainErrorEventHandler(string message);
    /// <summary>Signal names, as Godot's source generator would write them for the [Signal] delegates above.</summary>
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName DomainError = "DomainError";
    }
    private static readonly object Gate = new();
    private static string logPath = "";
    private static bool registered;
    /// <summary>
    /// Set to 1 by any thread in DomainFailure and swapped back to 0 in _Process, so several
    /// failures between two frames produce a single signal.
    /// </summary>
    private static int pendingDomainError;

    public static void DomainFailure(string boundary, Exception error)
    {
        Record(boundary, error);
        Interlocked.Exchange(ref pendingDomainError, 1);
    }

    public override void _Process(double delta)
    {
        if (Interlocked.Exchange(ref pendingDomainError, 0) != 0)
            EmitSignal(SignalName.DomainError, "선택한 항목을 처리하지 못했습니다. 다시 시도해 주세요.");
    }

    public override void _EnterTree()
    {
        lock (Gate)
        {
            logPath = ProjectSettings.GlobalizePath("user://logs/managed-crash.log");
            // The static flag stops handlers from being added again when another instance enters
            // the tree, though logPath is still reassigned each time.
            if (!registered)
            {
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                    Record($"unhandled terminating={e.IsTerminating}", e.ExceptionObject);
                TaskScheduler.UnobservedTaskException += (_, e) =>
                {
                    Record("unobserved_task", e.Exception);
                    e.SetObserved();
                };
                registered = true;
            }
        }
        if (OS.IsDebugBuild() || OS.GetEnvironment("P1401_MEASURE") == "1")
            GD.Print("P1401_CRASH_DIAGNOSTICS managed=user://logs/managed-crash.log stdout_flush=true native_handler=default");
    }

    public static void Record(string boundary, object? error)
    {
        var text = $"{DateTimeOffset.UtcNow:O} P1401_MANAGED_EXCEPTION {boundary}\n{error}\n";
        lock (Gate)
        {
            try
            {
                Console.Error.Write(text);
                Console.Error.Flush();
                Console.Out.Flush();
            }
            catch (Exception) { }
            // Empty until _EnterTree runs, so earlier records reach only standard error.
            if (logPath.Length == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // The file is reopened for each record with ReadWrite sharing, and any failure
                // here is swallowed so Record never throws to its caller.
                using var f = new FileStream(logPath, FileMode.Append, System.IO.FileAccess.Write, FileShare.ReadWrite);
                f.Write(Encoding.UTF8.GetBytes(text));
                f.Flush(true);
            }
            catch (Exception) { }
        }
    }
}
