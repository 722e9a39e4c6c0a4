/*
 * Exception type carrying a message about a failure while loading.
 */
namespace XNua
{
	public class LoadException : System.Exception
	{
		public LoadException(string msg) : base(msg)
		{
		}
	}
}
