using JalsaRen.Launcher.Services.Routing;

namespace JalsaRen.Launcher.Bridge;

public sealed partial class RouteController
{
    /// <summary>
    /// Whether the client's r2o_client.dll knows R2O_ROUTE (false without the file). The answer is
    /// kept for the same path and write time.
    /// </summary>
    private bool ClientSupportsRoute(string clientDir)
    {
        var dll = Path.Combine(clientDir, "r2o_client.dll");
        if (!File.Exists(dll)) return false;
        var written = File.GetLastWriteTimeUtc(dll);
        lock (_sync)
            if (_clientSupport is var (path, at, ok) && path == dll && at == written) return ok;
        var supports = RoutePlanner.ClientModuleSupports(File.ReadAllBytes(dll));
        lock (_sync) _clientSupport = (dll, written, supports);
        return supports;
    }
}
