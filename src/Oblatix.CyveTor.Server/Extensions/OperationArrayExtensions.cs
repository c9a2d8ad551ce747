/*
 * Set operations on Operation arrays: Merge returns the union without duplicates, and Invert
 * returns the complement within Operation.All, each as a new array.
 */
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Extensions;

public static class OperationArrayExtensions
{
    public static Operation[] Merge(this Operation[] operations, Operation[] others) => operations.Union(others).ToArray();

    /// <summary>
    /// Every operation except these.
    /// </summary>
    public static Operation[] Invert(this Operation[] operations) => Operation.All.Except(operations).ToArray();
}
