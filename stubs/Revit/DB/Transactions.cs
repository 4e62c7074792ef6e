// Stand-in for Revit (the host), which can't be had here: transactions, groups and
// sub-transactions track their state; rolling back undoes the changes made inside them.
namespace Autodesk.Revit.DB;

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2, WaitForUserInput = 3 }

public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

public partial interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private FailureHandlingOptions _options = new();
    private string _name;

    public Transaction(Document document) : this(document, string.Empty) { }
    public Transaction(Document document, string name) { _document = document; _name = name; }

    /// <summary>
    /// IsValidObject is fixed at true in this stub, even after Dispose, unlike Revit, where a
    /// disposed transaction reports false.
    /// </summary>
    public bool IsValidObject => true;
    public string GetName() => _name;
    public void SetName(string name) => _name = name;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

    /// <summary>
    /// This stub starts a transaction whose name is empty without complaint, while Revit throws
    /// when a transaction is started without a name.
    /// </summary>
    public TransactionStatus Start() => Start(_name);
    public TransactionStatus Start(string name)
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        if (_document.OpenTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. Another transaction is already open.");
        _name = name;
        _document.OpenTransaction = this;
        _document.ForgetChanges();
        _document.BeginUndoFrame();
        return _status = TransactionStatus.Started;
    }

    // Failures are handed to the preprocessor, which may roll the transaction back.
    public TransactionStatus Commit() => Commit(_options);
    public TransactionStatus Commit(FailureHandlingOptions options)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        var accessor = new FailuresAccessor(_document, this);
        var result = options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
        if (result == FailureProcessingResult.ProceedWithRollBack || accessor.HasUnresolvedErrors)
            return End(rollBack: true);
        return End(rollBack: false);
    }

    public TransactionStatus RollBack() => RollBack(_options);
    public TransactionStatus RollBack(FailureHandlingOptions options)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        return End(rollBack: true);
    }

    private TransactionStatus End(bool rollBack)
    {
        _document.EndUndoFrame(rollBack);
        _document.OpenTransaction = null;
        _status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        if (rollBack) _document.ForgetChanges();
        else _document.RaiseChanged();
        return _status;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}

public partial class TransactionGroup : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private string _name;

    public TransactionGroup(Document document) : this(document, string.Empty) { }
    public TransactionGroup(Document document, string name) { _document = document; _name = name; }

    /// <summary>
    /// As with Transaction, IsValidObject stays true here after Dispose, where Revit reports false
    /// for a disposed group.
    /// </summary>
    public bool IsValidObject => true;
    public string GetName() => _name;
    public void SetName(string name) => _name = name;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public TransactionStatus Start() => Start(_name);
    public TransactionStatus Start(string name)
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
        if (_document.OpenTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group can't start while a transaction is open.");
        _name = name;
        _document.BeginUndoFrame();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => End(rollBack: false);
    /// <summary>
    /// Assimilate does the same as Commit in this stub, while Revit merges the group's transactions
    /// into a single undo entry on Assimilate.
    /// </summary>
    public TransactionStatus Assimilate() => End(rollBack: false);
    public TransactionStatus RollBack() => End(rollBack: true);

    private TransactionStatus End(bool rollBack)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
        if (_document.OpenTransaction is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
        _document.EndUndoFrame(rollBack);
        return _status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started && _document.OpenTransaction is null) RollBack();
    }
}

public partial class SubTransaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    public SubTransaction(Document document) => _document = document;

    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public TransactionStatus Start()
    {
        if (_document.OpenTransaction is null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        _document.BeginUndoFrame();
        return _status = TransactionStatus.Started;
    }
    public TransactionStatus Commit() => End(false);
    public TransactionStatus RollBack() => End(true);

    private TransactionStatus End(bool rollBack)
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        _document.EndUndoFrame(rollBack);
        return _status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }
}

public partial class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor { get; private set; }
    /// <summary>
    /// This stub's Commit and RollBack never read ClearAfterRollback, while Revit uses it to
    /// discard the failures of a rolled-back transaction.
    /// </summary>
    internal bool ClearAfterRollback { get; private set; }
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
}

// The failures the document posted during the transaction; warnings may be deleted.
public partial class FailuresAccessor
{
    private readonly Document _document;
    private readonly Transaction? _transaction;
    internal FailuresAccessor(Document document, Transaction? transaction) { _document = document; _transaction = transaction; }

    internal bool HasUnresolvedErrors => _document.PostedFailures.Any(f => f.GetSeverity() >= FailureSeverity.Error);

    public Document GetDocument() => _document;
    public string GetTransactionName() => _transaction?.GetName() ?? string.Empty;
    public IList<FailureMessageAccessor> GetFailureMessages() => _document.PostedFailures.ToList();
    public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) =>
        _document.PostedFailures.Where(f => f.GetSeverity() == severity).ToList();
    public FailureSeverity GetSeverity() => _document.PostedFailures.Select(f => f.GetSeverity()).DefaultIfEmpty(FailureSeverity.None).Max();

    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
        _document.PostedFailures.Remove(failure);
    }
    public ICollection<ElementId> DeleteElements(IList<ElementId> idsToDelete) => _document.Delete(idsToDelete.ToList());
}

public partial class FailureMessageAccessor
{
    private readonly FailureSeverity _severity;
    private readonly string _description;
    private readonly ICollection<ElementId> _failing;
    internal FailureMessageAccessor(FailureSeverity severity, string description, ICollection<ElementId> failing)
    {
        _severity = severity; _description = description; _failing = failing;
    }
    public FailureSeverity GetSeverity() => _severity;
    public string GetDescriptionText() => _description;
    public ICollection<ElementId> GetFailingElementIds() => _failing.ToList();
}

public partial class Document
{
    internal List<FailureMessageAccessor> PostedFailures { get; } = new();
}
