// Stand-in for Revit's exceptions (Autodesk.Revit.Exceptions), which the stand-in throws where
// Revit refuses an operation and which the project's code catches by type.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    /// <summary>Revit's failure inside its own code, e.g. "No curve" for a hosted point whose curve is gone.</summary>
    public class InternalException : ApplicationException
    {
        public InternalException(string message) : base(message) { }
    }

    public class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException(string message) : base(message) { }
    }

    /// <summary>The user cancelled (e.g. pressed Escape during a pick).</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
