namespace MelriLix.UI
{
    /// <summary>
    /// Action demandée au démarrage (<c>--action=…</c>), appliquée par MainWindow.ApplyStartupAction.
    /// </summary>
    public enum StartupAction
    {
        None,
        RunAnalysis,
        SmartQuantities,
        Chiffrage,
        CompareModels,
        Carbon,
        Dashboard,
        Settings
    }
}
