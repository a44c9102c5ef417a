/*
 * Lets callers check for a named column before reading it from a record.
 */
using System;
using System.Data;

namespace Pulse.Data
{
	public static class DataRecordExtensions
	{

		public static bool HasColumn(this IDataRecord dr, string columnName) 
		{
			// Matching ignores case; the method returns false when FieldCount is 0.
			for (int i = 0; i < dr.FieldCount; i++)
				if (dr.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
					return true;

			return false;
		}
	}
}
