using System;

namespace SYRIVO.Sdk.Core
{
	/// <summary>
	/// Validates the parameters handed to the SDK's public methods.
	/// </summary>
	public static class ParameterValidation
	{
		/// <summary>
		/// Throws an <see cref="ArgumentNullException"/> when a parameter is null.
		/// </summary>
		/// <param name="name">Name of the parameter</param>
		/// <param name="value">Value of the parameter</param>
		public static void Validate(string name, object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}
	}
}
