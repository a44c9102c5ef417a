// Stand-in for the outside Nordetra.Diagnostics library: structured trace events written through
// System.Diagnostics trace sources, as this project's callers and PulseTraceListener use them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Nordetra.Diagnostics
{
	public class ExceptionData
	{
		public ExceptionData(Exception exception)
		{
			Type = exception.GetType().FullName;
			Message = exception.Message;
			StackTrace = exception.StackTrace;
			CompleteDetail = exception.ToString();
			using (var md5 = MD5.Create())
				DetailHash = md5.ComputeHash(Encoding.UTF8.GetBytes(Type + "\n" + StackTrace));
			if (exception.InnerException != null) InnerExceptionData = new ExceptionData(exception.InnerException);
		}

		public string Type { get; set; }
		public string Message { get; set; }
		public string StackTrace { get; set; }
		public string CompleteDetail { get; set; }
		public byte[] DetailHash { get; set; }
		public ExceptionData InnerExceptionData { get; set; }
	}

	/// <summary>The data of one trace event, handed to the trace listeners.</summary>
	public class TraceData
	{
		public string Message { get; set; }
		public DateTime CreatedUTC { get; set; }
		public string MachineName { get; set; }
		public string PrincipalName { get; set; }
		public string ProcessName { get; set; }
		public int ProcessId { get; set; }
		public int ThreadId { get; set; }
		public string Url { get; set; }
		public ExceptionData ExceptionData { get; set; }
		public IDictionary<string, string> Parameters { get; set; }

		public override string ToString() { return Message; }
	}

	public class DiagnosticUtility
	{
		private readonly System.Diagnostics.TraceSource _source;

		public DiagnosticUtility(System.Diagnostics.TraceSource source) { _source = source; }

		public void Trace(TraceEventType eventType, int id, Exception exception, IDictionary<string, string> data, string format, params object[] args)
		{
			if (!_source.Switch.ShouldTrace(eventType)) return;
			var process = Process.GetCurrentProcess();
			var trace = new TraceData
			{
				Message = args == null || args.Length == 0 ? format : string.Format(format, args),
				CreatedUTC = DateTime.UtcNow,
				MachineName = Environment.MachineName,
				PrincipalName = Thread.CurrentPrincipal != null && Thread.CurrentPrincipal.Identity != null ? Thread.CurrentPrincipal.Identity.Name : null,
				ProcessName = process.ProcessName,
				ProcessId = process.Id,
				ThreadId = Thread.CurrentThread.ManagedThreadId,
				Url = System.Web.HttpContext.Current != null ? System.Web.HttpContext.Current.Request.RawUrl : null,
				ExceptionData = exception == null ? null : new ExceptionData(exception),
				Parameters = data ?? new Dictionary<string, string>(),
			};
			_source.TraceData(eventType, id, trace);
		}

		/// <summary>Traces the exception and hands it back for the caller to throw.</summary>
		public T HelpThrow<T>(TraceEventType eventType, T exception) where T : Exception
		{
			Trace(eventType, 0, exception, null, exception.Message);
			return exception;
		}
	}
}
