// Stand-in for Revit (the host), which can't be had here: only what the parts call.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException(string message) : System.Exception(message);

public class ArgumentException(string message) : ApplicationException(message);

public class InvalidOperationException(string message) : ApplicationException(message);

public class OperationCanceledException(string message) : ApplicationException(message);
