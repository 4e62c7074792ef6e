/*
 * Declares why an AI request can fail, and a credit interface that reports a balance or runs a
 * named task with a JSON object as input.
 */
namespace Obtalix.Core.Online;

public enum AiFailure
{
    Offline,
    SignedOut,
    NoCredit,
    DailyLimit,
    TooLarge,
    AiOff,
    Failed,
    Server
}

public interface IAiCredit
{
    Task<AiAnswer<AiBalance>> BalanceAsync(CancellationToken cancellationToken);

    Task<AiAnswer<AiRun>> RunAsync(string task, System.Text.Json.Nodes.JsonObject input, CancellationToken cancellationToken);
}
