namespace UserControls
{
    // What PythonPanel.CaptureState keeps of the panel and RestoreState puts back
    public class PythonPanelState
    {
        #region Properties
        public string ScriptText { get; set; }
        public string FileName { get; set; }
        public bool Modified { get; set; }
        public double SplitterRatio { get; set; }
        #endregion
    }
}
