namespace Sellaren.Cabinet;

/// A workload the cabinet can own but does not define: batch boots, soak sweeps, diagnostics probes, or later
/// platform automation.
///
/// The cabinet library knows `CabinetSession`; it must not learn any client command. A client implements this
/// interface for the workload; `Sellaren.Cabinet` never names its envelope.
///
/// Tasks run on the cabinet's own thread, against the same single session.
public interface ICabinetTask
{
    /// Human-readable detail for the service API and logs while the task is still running.
    string Status { get; }

    /// Advances one bounded step. Returns `true` when the task has finished — success or a failure it chose to stop
    /// on.
    bool Tick(CabinetSession session);
}
