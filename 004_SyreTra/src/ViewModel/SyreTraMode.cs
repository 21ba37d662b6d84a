using System.Windows.Threading;

namespace SyreTra.ViewModel {
    /// <summary>
    /// NONE comes first, so an unset mode defaults to it.
    /// </summary>
    public enum SyreTraMode {
        NONE,
        CCT,
        RGB,
        EXPERT
    }
}
