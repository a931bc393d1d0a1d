using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Brarato.Core.Items;

namespace Brarato.Client;

/// <summary>
/// The one place that asks the store for an outline. Outlines are read off
/// the frame, in the background, and the version is bumped when one has
/// landed. Every window works out what a part would look like through
/// here, and must tolerate <see langword="null"/> until the drawing has
/// arrived.
/// </summary>
public sealed class OutlineCache
{
	/// <remarks>One per catalogue, shared by every window.</remarks>
	static readonly ConditionalWeakTable<ItemRegistry, OutlineCache> Shared = new();

	readonly ItemRegistry _items;
	readonly ConcurrentDictionary<string, OutlinePattern?> _ready = new(StringComparer.Ordinal);
	readonly ConcurrentDictionary<string, bool> _asked = new(StringComparer.Ordinal);
	readonly HashSet<string> _handedOver = [];

	int _version;

	OutlineCache(ItemRegistry items) => _items = items;

	/// <summary>The catalogue's one cache - made the first time somebody asks, handed to the catalogue to answer for the keys it cannot read itself, and after that always the same one.</summary>
	public static OutlineCache For(ItemRegistry items) => Shared.GetValue(items, list =>
	{
		var cache = new OutlineCache(list);
		// Wired inside the factory, so the catalogue's fallback is set only once, to the same
		// cache that is always returned for it.
		list.ReadElsewhere = cache.Get;
		return cache;
	});

	/// <summary>The shape key a drawing key starts with - everything before its first <c>#</c> or <c>@</c>.</summary>
	public static string ShapeKeyOf(string key)
	{
		// For example "a#b" and "a@b" both give "a"; a key with neither is returned whole.
		var at = key.IndexOfAny(['#', '@']);
		return at >= 0 ? key[..at] : key;
	}

	/// <summary>Bumped each time a background read finishes, so a window knows to redraw from the cache.</summary>
	public int Version => System.Threading.Volatile.Read(ref _version);

	/// <summary>Whether anything that has been asked for is still being read in the background.</summary>
	public bool Reading => _asked.Count > _ready.Count;

	/// <summary>
	/// Whether a drawing key carries a <c>#</c> - i.e. is an outline's own
	/// key rather than a plain shape key or a pattern key.
	/// </summary>
	public static bool IsDrawn(string key) => key.Contains('#', StringComparison.Ordinal);

	/// <summary>
	/// Read an outline now, synchronously. <see langword="null"/> means the
	/// key was not recognised.
	/// </summary>
	public static OutlinePattern? Read(string key, Func<string, ShapeType?> shapes)
	{
		// A key with both `#` and `@` is read as an outline, since `#` is checked first.
		if (IsDrawn(key))
			return OutlinePattern.Parse(key, shapes);

		// A plain shape key is its shape's starting outline; a key with an
		// `@` is a pattern, drawn as its outline.
		if (!key.Contains('@', StringComparison.Ordinal))
		{
			var shape = shapes(key);
			return shape is null ? null : OutlinePattern.Starting(shape);
		}

		var pattern = Pattern.Parse(key, shapes);
		return pattern is null ? null : OutlinePattern.From(pattern);
	}

	/// <summary>
	/// The outline of an item that is fitted as a part, once the cache has
	/// read its drawing; <see langword="null"/> until then, or when the key
	/// is not a part.
	/// </summary>
	public static OutlinePattern? OfPart(ItemRegistry items, string partKey)
		=> items.Contains(partKey)
			&& items[partKey] is { Kind: ItemKind.Part, Shape: { } part } item
			&& For(items).Get(item.Pattern ?? part) is not null
				? items.OutlineOf(partKey)
				: null;

	/// <summary>Whether an answer for a key has been read.</summary>
	public bool IsReady(string key) => _ready.ContainsKey(key);

	/// <summary>
	/// The cached answer, handed to the catalogue the first time it is
	/// asked for; <see langword="null"/> when nothing could be read.
	/// </summary>
	public OutlinePattern? Ready(string key)
	{
		// A key whose read failed holds null: it reports ready, but is never remembered in the
		// catalogue.
		if (!_ready.TryGetValue(key, out var outline) || outline is null)
			return null;

		if (_handedOver.Add(key))
			// Stored back in the catalogue, so it holds what was read.
			_items.Remember(key, outline);

		return outline;
	}

	/// <summary>
	/// The drawing for a key - from the cache once it has been read, read
	/// off the frame while it has not. <see langword="null"/> means "not
	/// ready yet", for a draw that must not wait for it.
	/// </summary>
	public OutlinePattern? Get(string key)
	{
		if (_ready.ContainsKey(key))
			return Ready(key);

		// TryAdd lets only one caller start the read for a key, however many ask at once.
		if (!_asked.TryAdd(key, true))
			// Asked before and yet to land - a window re-checks when the
			// version moves.
			return null;

		// Taken on the calling thread, before the read is handed to the background.
		var shapes = _items.ShapeByKey;
		_ = Task.Run(() =>
		{
			OutlinePattern? outline = null;

			try
			{
				outline = Read(key, shapes);

				// Worked here, off the frame, so reading them later on the
				// thread that draws costs nothing.
				_ = outline?.VolumeM3;
				_ = outline?.FitText;
				_ = outline?.Fittings;
				_ = outline?.WorkingEnds;
			}
			catch (Exception)
			{
				// An unmeasurable drawing is one nothing is shown for.
				outline = null;
			}

			// Stored before the version moves, so a window that sees the new version finds the
			// answer. A failed read stores null, which still counts as ready, so that key is never
			// read again.
			_ready[key] = outline;
			System.Threading.Interlocked.Increment(ref _version);
		});

		return null;
	}

	/// <summary>
	/// Puts an outline that is already at hand into the cache, so nobody
	/// has to read it again.
	/// </summary>
	public void Add(OutlinePattern outline)
	{
		// Marking it asked keeps every ready key an asked one too, so Reading's count comparison
		// holds, and it stops Get from starting a read for this key.
		_asked[outline.Key] = true;
		// An answer that is already there is kept.
		_ready.TryAdd(outline.Key, outline);
		Ready(outline.Key);
	}

	/// <summary>
	/// One window's way of noticing the cache has filled in: poll
	/// <see cref="Due"/>, and call <see cref="Shown"/> once what was read
	/// has been drawn.
	/// </summary>
	public sealed class Watch(OutlineCache cache)
    {
        const long EveryMs = 500;

        /// <summary>
        /// Starts below the first version, 0, so the first poll is always due.
        /// </summary>
        int _shown = -1;
        long _at;

        /// <remarks>
        /// True when the version has moved since it was last shown - at
        /// once when nothing is being read any more, otherwise at most
        /// every <see cref="EveryMs"/> milliseconds.
        /// </remarks>
        public bool Due
            => cache.Version != _shown
                && (!cache.Reading || Environment.TickCount64 >= _at + EveryMs);

        public void Shown()
        {
            _shown = cache.Version;
            _at = Environment.TickCount64;
        }
    }
}
