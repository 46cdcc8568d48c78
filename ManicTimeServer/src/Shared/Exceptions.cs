/*
 * Exception types for not-found and invalid requests, plus unrelated small helpers for
 * collections, cancellation, unawaited tasks and icon hashing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared;

/// <summary>Answered 404 by the server.</summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}

/// <summary>Answered 400 by the server.</summary>
public class OperationValidationException : Exception
{
    public OperationValidationException(string message) : base(message)
    {
    }
}

public static class SharedExtensions
{
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Remove(item);
    }

    /// <summary>
    /// True only if the exception is an OperationCanceledException (TaskCanceledException included)
    /// and this token was cancelled. A cancellation from another token, such as a timeout, gives
    /// false.
    /// </summary>
    public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken)
        => exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
}

public static class TaskExtensions
{
    /// <summary>Lets a task run on; its failure is logged.</summary>
    public static void Forget(Task task)
    {
        // The continuation runs only on a fault, so a cancelled or successful task logs nothing;
        // t.Exception is the task's AggregateException.
        _ = task.ContinueWith(t => ApplicationLog.WriteError(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
    }
}

public static class HashHelper
{
    /// <summary>
    /// MD5 gives 16 bytes, so the hash is 32 uppercase hex characters.
    /// </summary>
    public static string GetIconHash(byte[] icon) => Convert.ToHexString(MD5.HashData(icon));
}
