namespace SolvaDor.Client.Core.Routing;

/// <summary>What diverts chosen processes into their tunnel.</summary>
public interface IAppRoutingEngine
{
    string Name { get; }

    bool IsAvailable { get; }

    /// <summary>Why the engine cannot route, or null when it can.</summary>
    string? UnavailableReason { get; }

    /// <summary>Replaces the routes in effect with <paramref name="plan"/>.</summary>
    void Apply(AppRoutingPlan plan);

    /// <summary>Removes every route the engine added.</summary>
    void Clear();
}
