namespace CaeModel
{
	#region Enumerations

	/// <summary>
	/// Defines the type of a solid section.
	/// </summary>
	[System.Serializable]
	public enum SolidSectionType
	{
		/// <summary>
		/// Implicit values 0 and 1 are serialized; reordering changes stored data.
		/// </summary>
		ThreeDimensional,
		TwoDimensional,
	}

	#endregion // Enumerations
}
