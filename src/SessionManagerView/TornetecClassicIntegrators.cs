namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// Integrates a TargetLink set into a classic torneTec set.
    /// </summary>
    internal class TlTornetecClassicIntegrator : ITornetecClassicIntegrator
    {
        internal TlTornetecClassicIntegrator(IInstallationSet classicSet, InstallationSetInfo currentSet)
        {
        }

        public bool IsIntegrated() => throw new NotImplementedException();

        public void Integrate() => throw new NotImplementedException();

        public void Disintegrate() => throw new NotImplementedException();

        public bool CanModifyTornetecClassicAccordingly() => throw new NotImplementedException();
    }

    /// <summary>
    /// Integrates a Model Compare set into a classic torneTec set.
    /// </summary>
    internal class MocTornetecClassicIntegrator : ITornetecClassicIntegrator
    {
        internal MocTornetecClassicIntegrator(IInstallationSet classicSet, InstallationSetInfo currentSet)
        {
        }

        public bool IsIntegrated() => throw new NotImplementedException();

        public void Integrate() => throw new NotImplementedException();

        public void Disintegrate() => throw new NotImplementedException();

        public bool CanModifyTornetecClassicAccordingly() => throw new NotImplementedException();
    }
}
