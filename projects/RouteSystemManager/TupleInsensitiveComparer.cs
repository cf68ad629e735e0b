/*
 * Compares string pairs ignoring case, so ("A","b") equals ("a","B"). The hash XORs each element's
 * lower-cased hash, and a null element counts as 0.
 */
using System;
using System.Collections.Generic;

public class TupleInsensitiveComparer : IEqualityComparer<(string, string)>
{
    public bool Equals((string, string) x, (string, string) y)
    {
        return string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode((string, string) obj)
    {
        return (obj.Item1?.ToLowerInvariant().GetHashCode() ?? 0) ^
               (obj.Item2?.ToLowerInvariant().GetHashCode() ?? 0);
    }
}
