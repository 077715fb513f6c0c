namespace UserControls
{
    // Settings of an XY plot or of one of its curves, edited in a property grid by FrmXYPlotSettings
    public interface IXYPlotSettings
    {
        void InstallProvider();
        void UpdateVisibility();
    }
}
