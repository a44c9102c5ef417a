/*
 * Gathers fixed Guid keys for built-in groups, accounts, feeds, providers, scheduled tasks and
 * entity types, grouped into nested static classes so callers write paths such as
 * DatabaseConstants.GroupIds.Administrators. Every value is static readonly and is set once, when
 * its nested class is first used. The name PulseWorker appears in both AccountIds and SystemIds
 * with different Guids, so the enclosing class decides which one a caller gets.
 */
using System;
using System.Security.Cryptography;

namespace Pulse.Data
{
	public static class DatabaseConstants
	{
		#region ids
		public static class GroupIds
		{
			public static readonly Guid Administrators = new Guid("{D39E80E8-AAC5-431D-BC25-62E23F430D7B}");
			public static readonly Guid AllUsers = new Guid("{6241B09E-8C58-4A14-ACEC-63E6B6CD2202}");
			public static readonly Guid Customers = new Guid("{5C6B7CFA-80CA-4D5F-A4AA-A88DD00D73B2}");
			public static readonly Guid Employees = new Guid("{F63FE291-27A5-434B-B32B-8B1C1F9669D1}");
			public static readonly Guid Anonymous = new Guid("{5C6F1F9C-67F8-4B18-8FAD-E548481DC271}");
		}

		public static class AccountIds
		{
			public static readonly Guid Anonymous = new Guid("{F2039040-046E-4917-8568-831B1AFB3ABE}");
			public static readonly Guid PulseAdmin = new Guid("{E897E296-0C87-4788-9098-70EC0FF2BABC}");
			public static readonly Guid PulseWorker = new Guid("{92AE1FDC-4536-4F54-9ABC-F7FD689259B0}");
		}

		public static class SystemIds
		{
			/// <summary>
			/// This value differs from AccountIds.PulseWorker even though the two share a name.
			/// </summary>
			public static readonly Guid PulseWorker = new Guid("{463B11C7-FFB5-4960-8D3E-F19C013DBF92}");
		}

		public static class FeedIds
		{
			public static readonly Guid Searches = new Guid("{8C3AA54F-1C12-4777-9626-EE6562DCE7E6}");
		}

		public static class AuthenticationProviders
		{
			public static readonly Guid Builtin = new Guid("{0D48779D-9196-4C6B-BB80-09BBE1B74C06}");
			/// <summary>
			/// Any is Guid.Empty, the same value as default(Guid), so an unassigned Guid compares
			/// equal to it.
			/// </summary>
			public static readonly Guid Any = Guid.Empty;
		}

		public static class DomainSecurityProviders
		{
			/// <summary>
			/// This holds the same Guid.Empty value as AuthenticationProviders.Any, so the two
			/// compare equal although they sit in different classes.
			/// </summary>
			public static readonly Guid Any = Guid.Empty;
		}

		public static class SystemScheduledTaskIds
		{
			public static readonly Guid SendDailyDigestEmails = new Guid("{3887305B-FF83-488E-902F-DF814927431B}");
			public static readonly Guid CleanUpScheduledTaskRun = new Guid("{AF461557-48A4-4E23-B291-723F86AA7410}");
			public static readonly Guid DeliverPendingActivities = new Guid("{360A4612-EAC3-483E-B981-119292A94680}");
		}

		public static class EntityTypes
		{
			public static readonly Guid Search = new Guid("{F6E6E37D-3D3D-4E66-8245-AFFE26A547CB}");
			public static readonly Guid Group = new Guid("{4B0BD411-A213-40BA-951D-C25F1E4023E0}");
			/// <summary>
			/// Inside EntityTypes the simple name System now means this field, so code added here
			/// that needs the System namespace must write global::System.
			/// </summary>
			public static readonly Guid System = new Guid("{CECCF37C-CB33-45BE-9B67-A577218D882C}");
			public static readonly Guid User = new Guid("{123ED204-160D-4872-BC6E-3BFF8751CD2D}");
			public static readonly Guid Tag = new Guid("{40D1B5F2-82E9-4A25-B5A9-E65B1069D16A}");
			public static readonly Guid Custom = new Guid("{8C55FC14-1AEA-436B-A003-808B109304CA}");
		}
		#endregion
	}
}
