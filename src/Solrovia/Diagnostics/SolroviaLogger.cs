/*
 * Writes log entries as single lines on the console's error stream, each with a local timestamp,
 * level, logger name, optional event id and message. Every public level method funnels into the
 * private write, which formats the line and appends an attached exception flattened to one line. A
 * per-thread counter, raised by DisableLoggingStackForVerboseExceptions and lowered when its
 * returned object is disposed, makes exceptions print only type and message instead of the full
 * trace.
 */
using System;
using Solrovia.Utilities;

namespace Solrovia.Diagnostics
{
	/// <summary>
	/// Event ids that mark entries someone may watch for.
	/// </summary>
	public enum EventId
	{
		None,
		NotifyStubExecutionTime,
		WcfServerOpeningFailed
	}

	public interface ISolroviaLogger
	{
		void Debug(Func<string> messageBuilder);
		void WarnFormat(EventId eventId, string format, params object[] args);
	}

	/// <summary>
	/// Plain logger: one line per entry on the console's error stream.
	/// </summary>
	public class SolroviaLogger : ISolroviaLogger
	{
		/// <summary>
		/// Each thread has its own counter starting at zero, and nested calls stack, so traces
		/// return only after every returned object is disposed.
		/// </summary>
		[ThreadStatic]
		private static int stackDisabledCount;

		private readonly string name;

		private SolroviaLogger(string name)
		{
			this.name = name;
		}

		public static SolroviaLogger GetLogger(Type type)
		{
			return new SolroviaLogger(type.ToString());
		}

		/// <summary>
		/// Until disposed, exceptions logged on this thread are written without their stack trace.
		/// </summary>
		public static IDisposable DisableLoggingStackForVerboseExceptions()
		{
			stackDisabledCount++;
			// DisposableAction runs the decrement on its first Dispose only, so disposing twice
			// cannot lower the count twice; the decrement applies to the thread that disposes.
			return new DisposableAction(() => stackDisabledCount--);
		}

		public void Debug(string message) { write("DEBUG", EventId.None, message, null); }
		/// <summary>
		/// The builder is always invoked, since no level filtering exists.
		/// </summary>
		public void Debug(Func<string> messageBuilder) { write("DEBUG", EventId.None, messageBuilder(), null); }
		public void InfoFormat(string format, params object[] args) { write("INFO", EventId.None, string.Format(format, args), null); }
		public void Warn(string message, Exception exception = null) { write("WARN", EventId.None, message, exception); }
		public void WarnFormat(EventId eventId, string format, params object[] args) { write("WARN", eventId, string.Format(format, args), null); }
		public void Error(string message, Exception exception) { write("ERROR", EventId.None, message, exception); }
		public void Error(EventId eventId, string message, Exception exception) { write("ERROR", eventId, message, exception); }
		public void ErrorFormat(string format, params object[] args) { write("ERROR", EventId.None, string.Format(format, args), null); }

		private void write(string level, EventId eventId, string message, Exception exception)
		{
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3} {4}", DateTime.Now, level, name,
				eventId == EventId.None ? "" : " [" + eventId + "]", message);
			if (exception != null)
			{
				string text = stackDisabledCount > 0 ? exception.GetType().FullName + ": " + exception.Message : exception.ToString();
				// Newlines in the exception text become spaces so each entry stays on one line.
				line += " | " + text.Replace(Environment.NewLine, " ");
			}
			Console.Error.WriteLine(line);
		}
	}
}
