using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types;

/// <summary>
/// A list of strings that equals another with the same items in the same order.
/// </summary>
public class ComparableList(List<string> items) : List<string>(items)
{
	public override bool Equals(object obj) => obj is ComparableList other && this.SequenceEqual(other);

	public override int GetHashCode() => this.Aggregate(0, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
}
