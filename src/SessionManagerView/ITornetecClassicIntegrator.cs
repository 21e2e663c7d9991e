namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Integrates the current installation set into a classic torneTec installation set.
    /// </summary>
    internal interface ITornetecClassicIntegrator
    {
        bool IsIntegrated();

        void Integrate();

        void Disintegrate();

        bool CanModifyTornetecClassicAccordingly();
    }
}
