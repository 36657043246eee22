namespace VelleTor.Core.Cloud;

using System.Text.Json.Nodes;

/// <summary>
/// Turns a command received from the cloud into a plan to run.
/// </summary>
public interface ICloudCommandResolver
{
    /// <summary>
    /// Resolves one command.
    /// </summary>
    /// <param name="command">The command name.</param>
    /// <param name="commandParameters">The command's parameters.</param>
    /// <param name="moduleSection">The module's configuration section.</param>
    /// <returns>The plan for the command; null when the module does not carry it out.</returns>
    CloudCommandPlan? Resolve(string command, JsonObject? commandParameters, JsonObject moduleSection);
}
