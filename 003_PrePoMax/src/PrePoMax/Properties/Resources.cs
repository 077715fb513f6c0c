namespace PrePoMax.Properties
{
    // Hand-written in place of the designer resources (FrmCaptureViewport uses this namespace). No file of the program
    // uses its images; a missing image would be added here as a blank placeholder bitmap
    internal static class Resources
    {
    }
}
