/*
 * Exception type carrying a message about a failure during execution.
 */
namespace XNua
{
	public class RuntimeException : System.Exception
	{
		public RuntimeException(string msg) : base(msg)
		{
		}
	}
}
