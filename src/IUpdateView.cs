namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// A tab's view that refreshes its content when the user switches to the tab.
    /// </summary>
    public interface IUpdateView
    {
        void Update();
    }
}
