using System.Collections.Concurrent;
using System.Windows;

namespace SchoolMS.App.Themes;

/// <summary>
/// A ResourceDictionary whose <c>Source</c> is loaded once and then shared — lets every
/// view merge the same theme without reloading it. This build simply caches per URI.
/// </summary>
public sealed class SharedResourceDictionary : ResourceDictionary
{
    private static readonly ConcurrentDictionary<Uri, ResourceDictionary> Cache = new();
    private Uri? _sharedSource;

    /// <summary>
    /// Hides the base Source, so the base class never loads the URI itself; the cached copy is
    /// merged instead.
    /// </summary>
    public new Uri? Source
    {
        get => _sharedSource;
        set
        {
            _sharedSource = value;
            if (value is null) return;
            // Every view merging the same URI gets the one stored instance.
            var dict = Cache.GetOrAdd(value, uri => new ResourceDictionary { Source = uri });
            MergedDictionaries.Add(dict);
        }
    }
}
