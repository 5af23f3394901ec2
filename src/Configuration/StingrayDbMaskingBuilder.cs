using StingrayDbMasking.Providers;

namespace StingrayDbMasking.Configuration;

/// <summary>Collects the masking providers an application uses.</summary>
public sealed class StingrayDbMaskingBuilder
{
    public List<MaskingProviderBase> Providers { get; } = [];

    /// <summary>Creates the provider and registers it.</summary>
    public StingrayDbMaskingBuilder AddProvider<TProvider>() where TProvider : MaskingProviderBase, new()
    {
        Providers.Add(new TProvider());
        return this;
    }
}
