/*
 * Defines a serializable exception whose constructors add no state and pass every argument
 * straight to the base Exception.
 */
using System.Runtime.Serialization;
using System;

namespace SYRIVO.Sdk.Core {
	[Serializable]
	public class UnknownParticipantException: Exception
	{
		public UnknownParticipantException()
		{
		}

		public UnknownParticipantException( string message ) : base ( message )
		{
		}

		public UnknownParticipantException(string message, Exception exception) : base(message, exception)
        {
		}

		/// <summary>
		/// The runtime calls this constructor when deserializing, and the base restores the message
		/// and inner exception.
		/// </summary>
		protected UnknownParticipantException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}	
	} 
}
