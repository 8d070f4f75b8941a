using System.Diagnostics;

namespace Solrovia.Diagnostics
{
	/// <summary>
	/// Reports an object that reached a state it should not, but only while a debugger is attached.
	/// </summary>
	public static class DebuggingAsserter<T>
	{
		private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(typeof(T));

		public static void DisplayAlertIfDebuggee(T instance)
		{
			if (!Debugger.IsAttached)
				return;

			string message = string.Format("{0} was not disposed: {1}", typeof(T).Name, instance);
			log.Warn(message);
			Debug.Fail(message);
		}
	}
}
