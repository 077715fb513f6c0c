using DynamicTypeDescriptor;

namespace UserControls
{
    public static class XYPlotSettingsTools
    {
        // Methods                                                                                                                  
        // Offers the values in the drop down list of a numeric property; other values can still be typed
        public static void PopulateNumericProperty(DynamicCustomTypeDescriptor dctd, string propertyName, float[] values)
        {
            dctd.GetProperty(propertyName).SetStandardValues(values);
        }
    }
}
