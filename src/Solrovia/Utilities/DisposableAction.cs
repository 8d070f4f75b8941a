using System;

namespace Solrovia.Utilities
{
	/// <summary>
	/// Runs an action once, when disposed.
	/// </summary>
	public class DisposableAction : IDisposable
	{
		private Action action;

		public DisposableAction(Action action)
		{
			this.action = action;
		}

		public void Dispose()
		{
			Action toRun = action;
			action = null;
			toRun?.Invoke();
		}
	}
}
