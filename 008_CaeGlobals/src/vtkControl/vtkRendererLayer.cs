namespace vtkControl
{
    // The layers the viewport draws, from the model up to the overlays
    public enum vtkRendererLayer
    {
        Base,
        Selection,
        UserGeometry,
        Overlay
    }
}
