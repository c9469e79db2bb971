namespace DoDaWord.Common.Model
{
    /// <summary>
    /// Manages showing and hiding of the UWP task bar.
    /// </summary>
    public interface INavigationBarMgr
    {
        /// <summary>
        /// Shows or hides the UWP task bar.
        /// </summary>
        void SetUwpTaskBarVisibility(bool visible);
    }
}
