namespace SyreTra {
    /// <summary>
    /// Unknown comes first, so an unset value defaults to it.
    /// </summary>
    public enum CompanyType {
        Unknown,
        Evvarix,
        Rendavex
    }
}
