// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The application object, attributes and exceptions.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal static Application Current = new Application();
        internal readonly List<Document> Documents = new List<Document>();
        public Application() { Current = this; }
    }
}
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode m) { Mode = m; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption o) { Option = o; } public RegenerationOption Option { get; } }
}
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m) : base(m) { } public ApplicationException() { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string m) : base(m) { } public OperationCanceledException() : base("The user aborted the pick operation.") { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m) : base(m) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
    public class FileArgumentAlreadyExistsException : ArgumentException { public FileArgumentAlreadyExistsException(string m) : base(m) { } }
}
