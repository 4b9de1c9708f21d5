/*
 * The main window's side of the three VM test modes (Program.cs): the mode runs instead of the
 * normal start, so neither the page nor the window's own client starts. TestModes does the work on
 * the thread pool with a client from SyvoLioClient.ForVerification on the output folder; the window
 * stays hidden, and the form closes when the mode is done, with TestExitCode set to its exit code.
 */
namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioForm
{
    /// <summary>
    /// In a test mode the start is claimed before the handle exists, so OnHandleCreated finds it
    /// taken and starts nothing; the mode runs once the handle can take posts.
    /// </summary>
    protected override void CreateHandle()
    {
        var test = _testOutput is not null && !_started;
        if (test) _started = true;
        base.CreateHandle();
        if (!test) return;
        BeginInvoke(Hide);
        _ = Task.Run(RunTestMode);
    }

    /// <summary>Any failure the mode itself does not report still gives exit code 1.</summary>
    async Task RunTestMode()
    {
        SyvoLioClient? client = null;
        try
        {
            client = SyvoLioClient.ForVerification(_testOutput!);
            TestExitCode = _routeSmoke
                ? await TestModes.RouteSmoke(client, new RouteOptimizer(), _testOutput!)
                : await TestModes.Connect(client, _testOutput!, _soakSeconds);
        }
        catch { TestExitCode = 1; }
        finally
        {
            if (client is not null) try { await client.DisposeAsync(); } catch { }
            Exit();
        }
    }
}
