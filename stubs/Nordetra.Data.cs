// Stand-in for the outside Nordetra.Data library: the database exceptions and the retry helpers
// that this project calls, written from their callers.
using System;
using System.Data.SqlClient;
using System.Transactions;

namespace Nordetra.Data
{
	public class DatabaseException : Exception
	{
		public DatabaseException() { }
		public DatabaseException(string message) : base(message) { }
		public DatabaseException(string message, Exception inner) : base(message, inner) { }
	}

	public class DuplicateKeyException : DatabaseException
	{
		public DuplicateKeyException() : base("An item with the same key already exists") { }
		public DuplicateKeyException(string message) : base(message) { }
		public DuplicateKeyException(string message, Exception inner) : base(message, inner) { }
	}

	public class ItemNotFoundException : DatabaseException
	{
		public ItemNotFoundException() : base("The item was not found") { }
		public ItemNotFoundException(string message) : base(message) { }
		public ItemNotFoundException(string message, Exception inner) : base(message, inner) { }
	}

	public class ConstraintViolationException : DatabaseException
	{
		public ConstraintViolationException() { }
		public ConstraintViolationException(string message) : base(message) { }
		public ConstraintViolationException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>Runs an action again when the database chose it as a deadlock victim.</summary>
	public static class Retry
	{
		private const int attempts = 3;
		private const int deadlockErrorNumber = 1205;

		private static bool isDeadlock(Exception e)
		{
			for (; e != null; e = e.InnerException)
			{
				var sql = e as SqlException;
				if (sql != null && sql.Number == deadlockErrorNumber) return true;
			}
			return false;
		}

		public static void OnDeadlock(Action action)
		{
			for (int attempt = 1; ; attempt++)
			{
				try { action(); return; }
				catch (Exception e) when (attempt < attempts && isDeadlock(e)) { }
			}
		}

		/// <summary>Runs the action in a snapshot-isolated transaction, retried on deadlock.</summary>
		public static void SnapshotTransaction(Action action)
		{
			OnDeadlock(() =>
			{
				using (var scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = IsolationLevel.Snapshot }))
				{
					action();
					scope.Complete();
				}
			});
		}
	}
}
