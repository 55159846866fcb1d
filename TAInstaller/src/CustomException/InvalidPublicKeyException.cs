using System;

namespace TAInstaller.CustomException
{
	/// <summary>
	/// invalid public key exception
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class InvalidPublicKeyException :
		Exception
	{
		public InvalidPublicKeyException()
		{ }

		/// <summary>
		/// Used when a public key is rejected; the message carries the detail.
		/// </summary>
		public InvalidPublicKeyException(
			string message)
			: base(message)
		{ }
	}
}
