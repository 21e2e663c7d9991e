// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces.Enums
{
    /// <summary>
    /// The kind of an installation set. The callers spell a kind in up to three ways; the
    /// spellings of one kind share one value.
    /// </summary>
    public enum InstallationSetKind
    {
        TORNETEC,
        Classic = TORNETEC,
        ClassicInstallationSet = TORNETEC,
        TARGETLINK,
        Tl = TARGETLINK,
        TargetLinkInstallationSet = TARGETLINK,
        BLOCKSET,
        TlBlockset = BLOCKSET,
        AutomationInstallationSet = BLOCKSET,
        MCT,
        Moc = MCT,
        MocInstallationSet = MCT,
        RCP_HIL,
        RtAppPlt = RCP_HIL,
        SDF,
        TornetecPythonExtensions = SDF,
        AURIX_DEVELOPMENT_STUDIO,
        AutomationDesk = AURIX_DEVELOPMENT_STUDIO,
        COD_MM,
        INTECRIO,
        DEV,
        APP,
        Systemdesk,
        ControlDeskNext,
        RealTimeTesting,
        CommonPlatformElements,
        VEOSSimulationKit,
        VEOSEditor,
        Autbox,
        AdApi,
        Synect,
        CommonAddOnProducts,
        Calibration,
    }

    /// <summary>
    /// The platform an installation set is built for, spelled in three ways by the callers.
    /// </summary>
    public enum PlatformType
    {
        x86,
        Platform32Bit = x86,
        PlatformType_32Bit = x86,
        x64,
        Platform64Bit = x64,
        PlatformType_64Bit = x64,
    }
}
