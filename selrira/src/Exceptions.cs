/*
 * Two exception kinds, Error and Warning, each pass a rescode and optional message to the base
 * Exception.
 */
using evnerel;

namespace selrira
{
	public class Error : Exception
	{
		/// <summary>
		/// Without a message, the base receives null.
		/// </summary>
		public Error(rescode _code) : base(_code , null) {}
		public Error(rescode _code , string msg) : base(_code , msg) {}
	}

	public class Warning : Exception
	{
		public Warning(rescode _code) : base(_code , null) {}
		public Warning(rescode _code , string msg) : base(_code , msg) {}
	}
}
