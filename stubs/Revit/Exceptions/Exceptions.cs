// Stand-in for Revit (the host), which can't be had here: only what the parts call.
namespace Autodesk.Revit.Exceptions;

public partial class ApplicationException(string message) : System.Exception(message);

public partial class ArgumentException(string message) : ApplicationException(message);

public partial class InvalidOperationException(string message) : ApplicationException(message);

public partial class OperationCanceledException(string message) : ApplicationException(message);

public partial class FileNotFoundException(string message) : ApplicationException(message);
