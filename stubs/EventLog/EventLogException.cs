// Stand-in for System.Diagnostics.Eventing.Reader's exceptions (see EventLogFolder.cs).
namespace System.Diagnostics.Eventing.Reader;

/// <summary>An error reading an event log.</summary>
public class EventLogException : Exception
{
    public EventLogException() { }

    public EventLogException(string message) : base(message) { }

    public EventLogException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>The log named in a query does not exist.</summary>
public class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException() { }

    public EventLogNotFoundException(string message) : base(message) { }

    public EventLogNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}
