using System.Collections.ObjectModel;

namespace Brarato.Core.Items;

/// <summary>A read-only view over a list that was built up piece by piece.</summary>
public sealed class AddOnList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
