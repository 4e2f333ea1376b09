/*
 * An exception carrying the HTTP status to answer with, 500 unless set.
 */
using System.Net;

namespace ARC.Foundation.Lib.Exceptions
{
	public class ArcException : Exception
	{
		public HttpStatusCode HttpStatusCode { get; set; } = HttpStatusCode.InternalServerError;

		public ArcException(string message) : base(message)
		{
		}
	}
}
