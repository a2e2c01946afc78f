namespace Cylanex.Core;

/// <summary>What one deferred restore still has to put back.</summary>
public sealed class RecoverEntry
{
    public string ExePath { get; set; } = "";
    public List<TrayRegistryFallback.Demoted> RegistryDemoted { get; set; } = [];
    public List<TrayShellIcon> ShellIcons { get; set; } = [];
}
