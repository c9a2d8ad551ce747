/*
 * Exception for a failed directory read that carries a separate sync error string besides its
 * message.
 */
using System;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class DirectoryReadException : Exception
{
    public string SyncError { get; }

    public DirectoryReadException(string syncError, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        SyncError = syncError;
    }
}
