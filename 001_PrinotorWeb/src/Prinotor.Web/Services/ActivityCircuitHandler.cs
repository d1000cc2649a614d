using Microsoft.AspNetCore.Components.Server.Circuits;

namespace Prinotor.Web.Services;

/// <summary>Inbound Blazor hub calls — clicks, input events — ride the
/// WebSocket and bypass ASP.NET middleware entirely. Circuit inbound activity
/// is exactly "the user did something recent", so touch <see cref="AppActivity"/>
/// on every one.</summary>
public sealed class ActivityCircuitHandler(AppActivity activity) : CircuitHandler
{
    /// <summary>
    /// Touch runs before next is called, so activity is recorded even when the downstream handler
    /// throws or is still pending.
    /// </summary>
    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(
        Func<CircuitInboundActivityContext, Task> next)
        => context => { activity.Touch(); return next(context); };
}
