using Renvevik.Sim;

namespace Renvevik.WorldApi;

/// <summary>Swaps the live SimContent for an edited one.</summary>
public interface IContentReload
{
    /// <summary>Applies <paramref name="content"/>.</summary>
    void Reload(SimContent content);

    /// <summary>Times a reload was applied.</summary>
    int ReloadCount { get; }
}
