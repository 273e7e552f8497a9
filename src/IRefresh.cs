namespace MNRLauncher;

/// <summary>Opt-in: a tab that can rescan its files and redraw its status line.</summary>
public interface IRefresh
{
    /// <summary>
    /// Rescans the tab's files and redraws its status line.
    /// </summary>
    void Refresh();
}
