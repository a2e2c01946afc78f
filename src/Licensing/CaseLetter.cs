namespace Licensing;

/// <summary>Why LicenseParser.TryParse refused a licence file.</summary>
public enum CaseLetter
{
    /// <summary>Set before any check ran.</summary>
    UpperA,
    /// <summary>The signer library or the licence signature did not verify.</summary>
    UpperB,
    /// <summary>The file has no body between its markers, or names another algorithm.</summary>
    LowerA,
    /// <summary>The file could not be decoded.</summary>
    LowerC,
}
