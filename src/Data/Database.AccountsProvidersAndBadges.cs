/*
 * Reads and writes groups, users, systems, account links, authentication and domain security
 * providers, hyperlink thumbnails and badges through SQL Server stored procedures. Each method
 * opens its own connection from getConnection, builds a stored-procedure command, binds parameters
 * and then either executes it, maps every row into a list through a row-mapping helper, or maps
 * the first row or returns null. The connection is never opened here, so getConnection must hand
 * it back already open, or ExecuteReader and ExecuteNonQuery throw InvalidOperationException. A
 * SqlException is caught and rethrown as whatever wrap returns, while ItemNotFoundException thrown
 * inside a try is not a SqlException and reaches callers unchanged. The using blocks dispose
 * reader, command and connection on every path, including the early returns from inside a reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Nordetra.Data;

namespace Pulse.Data
{
	public partial class Database : IDatabase
	{
		/// <summary>
		/// Runs Group_Find with an optional search phrase. Each nullable flag is added only when it
		/// has a value, so an unset flag is left out of the call entirely rather than sent as false
		/// or DBNull.
		/// </summary>
		public List<GroupRow> FindGroups(string phrase, bool? includeCustomers = null, bool? includeAllUsers = null, bool? includeAnonymous = null)
		{
			// A non-null phrase is passed through Literalize.Search and then wrapped in % on both
			// sides, so text "x" returned from Search is sent as "%x%"; a null phrase stays null
			// and is sent as DBNull.
			if (phrase != null)
				phrase = "%" + Pulse.Text.Literalize.Search(phrase) + "%";

			// The list is created outside the try so it can be returned after the catch; a query
			// with no rows yields an empty list, never null.
			var groups = new List<GroupRow>();
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Group_Find", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					// The cast to object gives the conditional operator a common type for DBNull
					// and string.
					cmd.Parameters.AddWithValue("@Phrase", phrase == null ? DBNull.Value : (object)phrase);
					if (includeCustomers.HasValue)
						cmd.Parameters.AddWithValue("@IncludeCustomers", includeCustomers.Value);
					if (includeAllUsers.HasValue)
						cmd.Parameters.AddWithValue("@IncludeAllUsers", includeAllUsers.Value);
					if (includeAnonymous.HasValue)
						cmd.Parameters.AddWithValue("@IncludeAnonymous", includeAnonymous.Value);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							groups.Add(this.getGroupRow(reader));
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
			return groups;
		}

		/// <summary>
		/// Inserts a user. Every optional string is mapped to DBNull because a parameter whose
		/// Value is null is treated by ADO.NET as not supplied, which the procedure would reject or
		/// default instead of storing NULL.
		/// </summary>
		public void CreateUser(UserRow user)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("User_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					// Id, FeedId and AccountId are value-bound with no null handling.
					cmd.Parameters.AddWithValue("@Id", user.Id);
					cmd.Parameters.AddWithValue("@FeedId", user.FeedId);
					cmd.Parameters.AddWithValue("@AccountID", user.AccountId);
					cmd.Parameters.AddWithValue("@FirstName", user.FirstName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@LastName", user.LastName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Title", user.Title ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Department", user.Department ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Location", user.Location ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Phone", user.Phone ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Cell", user.Cell ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@EmailAddress", user.EmailAddress ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@DefaultLanguage", user.DefaultLanguage ?? (object)DBNull.Value);

					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Inserts a system. Only Description gets DBNull substitution; Name is bound as is, so a
		/// null Name becomes an unsupplied parameter.
		/// </summary>
		public void CreateSystem(SystemRow system)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("System_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.AddWithValue("@FeedId", system.FeedId);
					cmd.Parameters.AddWithValue("@Id", system.Id);
					cmd.Parameters.AddWithValue("@AccountID", system.AccountId);
					cmd.Parameters.AddWithValue("@Name", system.Name);
					cmd.Parameters.AddWithValue("@Description", system.Description ?? (object)DBNull.Value);

					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Updates a user keyed only by AccountID; Id and FeedId are not sent, so they cannot be
		/// changed through this call.
		/// </summary>
		public void UpdateUser(UserRow user)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("User_Update", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.AddWithValue("@AccountID", user.AccountId);
					cmd.Parameters.AddWithValue("@FirstName", user.FirstName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@LastName", user.LastName ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Title", user.Title ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Department", user.Department ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Location", user.Location ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Phone", user.Phone ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@Cell", user.Cell ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@EmailAddress", user.EmailAddress ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@DefaultLanguage", user.DefaultLanguage ?? (object)DBNull.Value);

					// AllowImpersonation is added only when set, so a null value leaves the
					// parameter out of the call rather than overwriting it with NULL.
					if (user.AllowImpersonation.HasValue)
						cmd.Parameters.AddWithValue("@AllowImpersonation", user.AllowImpersonation.Value);

					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// Updates a system keyed by AccountID; unlike UpdateUser, RequireSigning is always sent.
		/// </summary>
		public void UpdateSystem(SystemRow system)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("System_Update", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.AddWithValue("@AccountID", system.AccountId);
					cmd.Parameters.AddWithValue("@Name", system.Name);
					cmd.Parameters.AddWithValue("@Description", system.Description ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@RequireSigning", system.RequireSigning);

					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Deletes an account and turns an affected-row count of zero into ItemNotFoundException.
		/// ExecuteNonQuery returns -1 when the procedure suppresses row counts, and -1 does not
		/// trigger the throw.
		/// </summary>
		public void DeleteAccount(Guid accountId)
		{
			try
			{
				using (SqlConnection cnx = this.getConnection())
				using (SqlCommand cmd = new SqlCommand("Account_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", accountId);
					if (cmd.ExecuteNonQuery() == 0)
						throw new ItemNotFoundException();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Inserts a link between an account and an external system key under a given
		/// authentication provider; all five values are bound directly with no DBNull substitution.
		/// </summary>
		public void CreateAccountLink(AccountLinkRow link)
		{
			try
			{
				using (SqlConnection cnx = this.getConnection())
				using (SqlCommand cmd = new SqlCommand("AccountLink_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", link.Id);
					cmd.Parameters.AddWithValue("@AccountId", link.AccountId);
					cmd.Parameters.AddWithValue("@ExternalSystem", link.ExternalSystem);
					cmd.Parameters.AddWithValue("@ExternalSystemKey", link.ExternalSystemKey);
					cmd.Parameters.AddWithValue("@AuthenticationProviderId", link.AuthenticationProviderId);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Deletes a link only if it belongs to the given account: the link list for accountId is
		/// fetched first, so a link owned by account A requested under account B throws
		/// ItemNotFoundException before any delete runs. The check and the delete use two separate
		/// connections and are not one transaction.
		/// </summary>
		public void DeleteAccountLink(Guid accountId, Guid accountLinkId)
		{
			try
			{
				// SqlExceptions from the nested list call are already wrapped by its own catch, so
				// this method's catch only sees ones raised by the delete itself.
				if (!this.ListAccountLinksForAccount(accountId).Exists(l => l.Id == accountLinkId))
					throw new ItemNotFoundException();
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("AccountLink_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", accountLinkId);
					if (cmd.ExecuteNonQuery() == 0)
						throw new ItemNotFoundException();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Returns every link row for one account, mapped by getAccountLinkRow; an unknown account
		/// yields an empty list.
		/// </summary>
		public List<AccountLinkRow> ListAccountLinksForAccount(Guid accountId)
		{
			try
			{
				var rows = new List<AccountLinkRow>();
				using (SqlConnection cnx = this.getConnection())
				using (SqlCommand cmd = new SqlCommand("AccountLink_List_ByAccountId", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@AccountId", accountId);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							rows.Add(getAccountLinkRow(reader));
					}
				}
				return rows;
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Returns the links of a group's members for one external system. It shares
		/// getAccountLinkRow with ListAccountLinksForAccount and GetAccountLink, so all three
		/// procedures' result sets feed the same mapper.
		/// </summary>
		public List<AccountLinkRow> ListExternalSystemGroupMembers(Guid groupId, string externalSystem)
		{
			try
			{
				var rows = new List<AccountLinkRow>();
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Group_List_AccountLinks_ByGroupId", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@GroupId", groupId);
					cmd.Parameters.AddWithValue("@ExternalSystem", externalSystem);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							rows.Add(getAccountLinkRow(reader));
					}
				}
				return rows;
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// Stores a provider's settings as a single string; this layer neither parses nor checks
		/// it.
		/// </summary>
		public void CreateAuthenticationProvider(Guid id, string settings)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("AuthenticationProvider_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					cmd.Parameters.AddWithValue("@Settings", settings);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Unlike DeleteAccount and DeleteBadge, the affected-row count is ignored, so deleting an
		/// unknown id returns silently.
		/// </summary>
		public void DeleteAuthenticationProvider(Guid id)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("AuthenticationProvider_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Replaces the settings string for an id; an unknown id is not reported because the row
		/// count is not checked.
		/// </summary>
		public void UpdateAuthenticationProvider(Guid id, string settings)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("AuthenticationProvider_Update", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					cmd.Parameters.AddWithValue("@Settings", settings);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Lists all authentication providers, mapped by getAuthenticationProviderRow; no rows
		/// yields an empty list.
		/// </summary>
		public List<AuthenticationProviderRow> ListAuthenticationProviders()
		{
			var providers = new List<AuthenticationProviderRow>();
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("AuthenticationProvider_List", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							providers.Add(this.getAuthenticationProviderRow(reader));
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
			return providers;
		}

		/// <summary>
		/// Returns the first row for the id, or null when none exists; any further rows are not
		/// read.
		/// </summary>
		public AuthenticationProviderRow GetAuthenticationProvider(Guid id)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("AuthenticationProvider_Get", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
							return this.getAuthenticationProviderRow(reader);
						return null;
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// The domain security provider methods follow the same create, delete, update, list and
		/// get pattern as the authentication provider ones, against their own procedures and
		/// mapper.
		/// </summary>
		public void CreateDomainSecurityProvider(Guid id, string settings)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("DomainSecurityProvider_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					cmd.Parameters.AddWithValue("@Settings", settings);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// As with DeleteAuthenticationProvider, a missing id is not reported.
		/// </summary>
		public void DeleteDomainSecurityProvider(Guid id)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("DomainSecurityProvider_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		public void UpdateDomainSecurityProvider(Guid id, string settings)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("DomainSecurityProvider_Update", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					cmd.Parameters.AddWithValue("@Settings", settings);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// The list is created outside the try so an empty result returns an empty list rather than
		/// null.
		/// </summary>
		public List<DomainSecurityProviderRow> ListDomainSecurityProviders()
		{
			var providers = new List<DomainSecurityProviderRow>();
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("DomainSecurityProvider_List", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							providers.Add(this.getDomainSecurityProviderRow(reader));
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
			return providers;
		}

		/// <summary>
		/// Returns the first matching row or null.
		/// </summary>
		public DomainSecurityProviderRow GetDomainSecurityProvider(Guid id)
		{
			try
			{
				using (SqlConnection cnx = getConnection())
				using (SqlCommand cmd = new SqlCommand("DomainSecurityProvider_Get", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
							return this.getDomainSecurityProviderRow(reader);
						return null;
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// Looks up a link by external system and key, returning the first match or null. Disabled
		/// links are excluded unless includeDisabled is true.
		/// </summary>
		public AccountLinkRow GetAccountLink(string externalSystem, string externalSystemKey, Guid authenticationProviderId, bool includeDisabled = false)
		{
			try
			{
				using (var cnx = getConnection())
				using (var cmd = new SqlCommand("AccountLink_Get_ByExternalSystemKey", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@ExternalSystem", externalSystem);
					cmd.Parameters.AddWithValue("@ExternalSystemKey", externalSystemKey);
					// Passing DatabaseConstants.AuthenticationProviders.Any sends DBNull in place
					// of a provider id; any other id is sent as given. The cast to object is
					// needed because DBNull and Guid share no other type.
					cmd.Parameters.AddWithValue("@AuthenticationProviderId", authenticationProviderId == DatabaseConstants.AuthenticationProviders.Any ? (object)DBNull.Value : authenticationProviderId);
					cmd.Parameters.AddWithValue("@IncludeDisabled", includeDisabled);
					using (var reader = cmd.ExecuteReader())
					{
						if (reader.Read())
							return getAccountLinkRow(reader);
						return null;
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// Inserts a thumbnail row for a hyperlink, referring to a stored file by FileId; width and
		/// height are stored as given.
		/// </summary>
		public void CreateHyperlinkThumbnail(HyperlinkThumbnailRow thumb)
		{
			try
			{
				using (var cnx = getConnection())
				using (var cmd = new SqlCommand("HyperlinkThumbnail_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", thumb.Id);
					cmd.Parameters.AddWithValue("@HyperlinkId", thumb.HyperlinkId);
					cmd.Parameters.AddWithValue("@FileId", thumb.FileId);
					cmd.Parameters.AddWithValue("@SourceUrl", thumb.SourceUrl);
					cmd.Parameters.AddWithValue("@Width", thumb.Width);
					cmd.Parameters.AddWithValue("@Height", thumb.Height);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Throws ItemNotFoundException when no row was deleted, matching DeleteAccount.
		/// </summary>
		public void DeleteHyperlinkThumbnail(Guid id)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("HyperlinkThumbnail_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					if (cmd.ExecuteNonQuery() == 0)
						throw new ItemNotFoundException();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// Returns the thumbnail for the id, or null when none exists.
		/// </summary>
		public HyperlinkThumbnailRow GetHyperlinkThumbnail(Guid id)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("HyperlinkThumbnail_Get", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", id);
					using (var reader = cmd.ExecuteReader())
					{
						if (reader.Read())
							return this.getHyperlinkThumbnailRow(reader);
						return null;
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Lists every thumbnail recorded for one hyperlink; a hyperlink with none yields an empty
		/// list.
		/// </summary>
		public List<HyperlinkThumbnailRow> ListHyperlinkThumbnails(Guid hyperlinkId)
		{
			try
			{
				var rows = new List<HyperlinkThumbnailRow>();
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("HyperlinkThumbnail_List_ByHyperlinkId", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@HyperlinkId", hyperlinkId);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
							rows.Add(getHyperlinkThumbnailRow(reader));
					}
				}
				return rows;
			}
			catch (SqlException ex) { throw wrap(ex); }
		}
		/// <summary>
		/// Inserts a badge. Name and Description are bound without DBNull substitution, so a null
		/// value becomes an unsupplied parameter.
		/// </summary>
		public void CreateBadge(BadgeRow row)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Badge_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", row.Id);
					cmd.Parameters.AddWithValue("@Name", row.Name);
					cmd.Parameters.AddWithValue("@Description", row.Description);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Throws ItemNotFoundException when no badge row was deleted.
		/// </summary>
		public void DeleteBadge(Guid badgeId)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Badge_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", badgeId);
					if (cmd.ExecuteNonQuery() == 0)
						throw new ItemNotFoundException();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Updates name and description by id; unlike DeleteBadge, an unknown id is not reported
		/// because the row count is ignored.
		/// </summary>
		public void UpdateBadge(BadgeRow row)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Badge_Update", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", row.Id);
					cmd.Parameters.AddWithValue("@Name", row.Name);
					cmd.Parameters.AddWithValue("@Description", row.Description);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Lists every badge, mapped by getBadgeRow.
		/// </summary>
		public List<BadgeRow> ListBadges()
		{
			try
			{
				var rows = new List<BadgeRow>();
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Badge_List", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// The second argument to getBadgeRow is null here, in
							// ListBadgesByAccountId and in GetBadge alike.
							rows.Add(this.getBadgeRow(reader, null));
						}
					}
				}
				return rows;
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Assigns a badge to an account by inserting a row with its own Id, so one assignment can
		/// later be removed by that Id.
		/// </summary>
		public void CreateAccountBadge(AccountBadgeRow accountBadgeRow)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("AccountBadge_Create", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", accountBadgeRow.Id);
					cmd.Parameters.AddWithValue("@AccountId", accountBadgeRow.AccountId);
					cmd.Parameters.AddWithValue("@BadgeId", accountBadgeRow.BadgeId);
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Removes one assignment by its own Id, not by account and badge; an unknown Id throws
		/// ItemNotFoundException.
		/// </summary>
		public void DeleteAccountBadge(Guid accountBadgeId)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("AccountBadge_Delete", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@Id", accountBadgeId);
					if (cmd.ExecuteNonQuery() == 0)
						throw new ItemNotFoundException();
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Returns the badge rows, not the assignment rows, for an account; an account with no
		/// badges yields an empty list.
		/// </summary>
		public List<BadgeRow> ListBadgesByAccountId(Guid accountId)
		{
			try
			{
				var rows = new List<BadgeRow>();
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Badge_List_ByAccountId", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.AddWithValue("@AccountId", accountId);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							rows.Add(this.getBadgeRow(reader, null));
						}
					}
				}
				return rows;
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

		/// <summary>
		/// Returns the first matching badge or null; SqlExceptions are wrapped like everywhere else
		/// in this class.
		/// </summary>
		public BadgeRow GetBadge(Guid badgeId)
		{
			try
			{
				using (var cnx = this.getConnection())
				using (var cmd = new SqlCommand("Badge_Get", cnx))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.AddWithValue("@Id", badgeId);

					using (var reader = cmd.ExecuteReader())
					{
						if (reader.Read())
							return this.getBadgeRow(reader, null);
						return null;
					}
				}
			}
			catch (SqlException ex) { throw wrap(ex); }
		}

	}
}
