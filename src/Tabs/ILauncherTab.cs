namespace UFC3Launcher.Tabs;

/// <summary>A page of the main window: its title in the navigation, its view, and a refresh when it is shown.</summary>
public interface ILauncherTab
{
    string Title { get; }
    Control View { get; }

    /// <summary>Reads the files again: the user may have changed them while another tab was open.</summary>
    void OnShown();
}
