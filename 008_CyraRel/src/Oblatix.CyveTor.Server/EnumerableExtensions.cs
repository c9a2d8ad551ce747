/*
 * Adds a list extension that returns true when the list is null or has no elements.
 */
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;



namespace Oblatix.CyveTor.Server;



public static class EnumerableExtensions

{

	public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)

	{

		return collection == null || collection.Count == 0;

	}

}
