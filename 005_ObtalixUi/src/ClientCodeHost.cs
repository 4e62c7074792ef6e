namespace Obtalix.Ui;

/// <summary>The embedded client's narrow, injected window onto the host: reading the keyed settings and writing a single keyed value down, plus optional reading and writing down of the workspace's designated Code set. The host supplies the delegates; tests can pass closures over in-memory state.</summary>
/// <param name="ReadSet">Optionally reads the workspace's designated Code set; <c>null</c> when the host doesn't model a set.</param>
/// <param name="KeepSet">Optionally writes down the workspace's designated Code set; <c>null</c> when the host doesn't model a set.</param>
public sealed record ClientCodeHost(
    Func<IReadOnlyDictionary<string, string>> Read,
    Action<string, string> Keep,
    Func<string>? ReadSet = null,
    Action<string>? KeepSet = null);
