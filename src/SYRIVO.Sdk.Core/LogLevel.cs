namespace SYRIVO.Sdk.Core
{
	/// <summary>
	/// Determines error message types.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// Determines debug message type.
		/// </summary>
		Debug,

		/// <summary>
		/// Determines error message type.
		/// </summary>
		Error
    }
}
