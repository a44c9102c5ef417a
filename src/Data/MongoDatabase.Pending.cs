using System;
using System.Collections.Generic;
using System.Diagnostics;
using Nordetra.Diagnostics;
using Nordetra.Scheduling.Diagnostics;
using Pulse.Diagnostics;

namespace Pulse.Data
{
	/// <summary>
	/// Members of IDatabase that the MongoDB back end does not hold yet.
	/// </summary>
	public partial class MongoDatabase : IDatabase
	{
		public bool CanViewMessageFileAttachment(System.Guid fileId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.CanViewMessageFileAttachment");
		}

		public FileSummary GetFileSummary(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetFileSummary");
		}

		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText)
		{
			throw new NotImplementedException("MongoDatabase.UpdateFileProcessingStatus");
		}

	}
}
