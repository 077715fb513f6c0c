namespace PrePoMax.Properties
{
    // Hand-written in place of the designer resources (FrmCaptureViewport uses this namespace). The files of the first
    // commit use no images of the program; a missing image would be added here as a blank placeholder bitmap
    internal static class Resources
    {
    }
}
