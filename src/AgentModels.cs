/*
 * Init-only data holders for an agent's connection state and for an available model's identifier
 * and display name.
 */
namespace JobFlowCRM;

public sealed class AgentConnectionInfo
{
    public bool IsConnected { get; init; }
    public bool PlanUsageEnabled { get; init; }
    public string DisplayName { get; init; } = "";
}

public sealed class AgentModel { public string Id { get; init; } = ""; public string DisplayName { get; init; } = ""; }
