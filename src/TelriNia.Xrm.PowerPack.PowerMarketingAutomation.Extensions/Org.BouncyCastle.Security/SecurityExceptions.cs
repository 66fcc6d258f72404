/*
 * Defines a three-level exception hierarchy: InvalidKeyException derives from KeyException, which
 * derives from GeneralSecurityException, so a handler for GeneralSecurityException also catches
 * the other two. Each type passes its message and inner exception straight to its base.
 */
namespace Org.BouncyCastle.Security
{
	using System;

	public class GeneralSecurityException : Exception
	{
		public GeneralSecurityException() { }
		public GeneralSecurityException(string message) : base(message) { }
		public GeneralSecurityException(string message, Exception exception) : base(message, exception) { }
	}

	public class InvalidKeyException : KeyException
	{
		public InvalidKeyException() { }
		public InvalidKeyException(string message) : base(message) { }
		public InvalidKeyException(string message, Exception exception) : base(message, exception) { }
	}

	public class KeyException : GeneralSecurityException
	{
		public KeyException() { }
		public KeyException(string message) : base(message) { }
		public KeyException(string message, Exception exception) : base(message, exception) { }
	}
}
