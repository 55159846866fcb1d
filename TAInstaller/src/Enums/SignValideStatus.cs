using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TAInstaller.Enums
{
	/// <summary>
	/// Provides the sign status.
	/// </summary>
	public class SignValideStatus
	{
		/// <summary>
		/// The sign status
		/// </summary>
		public enum SignStatus
		{
			/// <summary>
			/// The valid
			/// </summary>
			[Description("Valid Signature")]
			VALID = 0,

			/// <summary>
			/// The invalid
			/// </summary>
			[Description("Invalid Signature")]
			INVALID = 1,

			/// <summary>
			/// The exception
			/// </summary>
			[Description("Exception")]
			EXCEPTION = -1
		}
	}
}
