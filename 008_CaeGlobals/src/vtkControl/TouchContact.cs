namespace vtkControl
{
    // One finger on a Precision Touchpad: the contact identifier of the device and the position
    // on the pad in millimeters.
    public struct TouchContact
    {
        public int Id;
        public double X;
        public double Y;
    }
}
