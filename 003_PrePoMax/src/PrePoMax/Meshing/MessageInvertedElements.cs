namespace PrePoMax
{
    // The warning written for a mesh part with inverted elements
    internal static class MessageInvertedElements
    {
        public static string GetMessage(string partName, int numOfInvertedElements)
        {
            return "Warning: the mesh part " + partName + " contains " + numOfInvertedElements + " inverted element" +
                   (numOfInvertedElements == 1 ? "" : "s") + ". Check the mesh settings of the part and mesh it again.";
        }
    }
}
