/*
 * Wraps SQL Server stored procedures for activity histories, comments and likes, files, videos,
 * CDN settings and images, including avatars for accounts, pages and lists. Each public method
 * opens its own connection through getConnection, sets parameters from a row object or
 * identifiers, and runs one procedure, or several inside one local transaction when rows must
 * appear together. Reads either return one mapped row or null when the procedure yields no rows,
 * or build a list that is empty when nothing matches. Most methods catch only SqlException and
 * rethrow whatever wrap returns, so other exceptions, including ItemNotFoundException from the
 * delete methods, reach callers unchanged. Comments and likes go through CreateActivity as
 * ActivityRow values rather than through procedures of their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Nordetra.Data;

namespace Pulse.Data
{
	/// <summary>
	/// Stored procedure wrappers
	/// </summary>
	public partial class Database : IDatabase
	{


		/// <summary>
		/// Redelivers an activity
		/// </summary>
		public void RedeliverActivity(Guid activityId)
		{
			// Has no try/catch, so a SqlException reaches the caller without going through wrap,
			// unlike most methods in this class.
			using (SqlConnection connection = getConnection())
			{
				using (SqlCommand command = new SqlCommand("Activity_Redeliver", connection))
				{
					// TimeSpan.FromMinutes(2).TotalSeconds is 120.0, cast to 120, so this
					// procedure gets two minutes instead of the SqlCommand default of 30 seconds.
					command.CommandTimeout = (int)TimeSpan.FromMinutes(2).TotalSeconds;
					command.CommandType = CommandType.StoredProcedure;
					command.Parameters.AddWithValue("@ActivityId", activityId);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Creates the delivery records for an activity
		/// </summary>
		public void DeliverActivity(Guid activityId)
		{
			// Like RedeliverActivity this has no wrap handling and keeps the default 30 second
			// command timeout.
			using (SqlConnection connection = getConnection())
			{
				using (SqlCommand command = new SqlCommand("Activity_Deliver", connection))
				{
					command.CommandType = CommandType.StoredProcedure;
					command.Parameters.AddWithValue("@ActivityId", activityId);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Create an activity history row and its associated data
		/// </summary>
		public void CreateActivityHistory(ActivityHistoryRow history, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
		{
			try
			{
				// The history row, its word index and its delivery rows are written on one
				// connection and one transaction, so a failure at any step leaves none of them
				// behind.
				using (SqlConnection connection = getConnection())
				{
					// If any step throws before Commit, disposing the uncommitted SqlTransaction
					// at the end of this using block rolls it back.
					using (SqlTransaction transaction = connection.BeginTransaction())
					{
						using (SqlCommand command = new SqlCommand("ActivityHistory_Create", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@Id", history.Id);
							command.Parameters.AddWithValue("@ReferencedActivityId", history.ReferencedActivityId);
							// @ReferencedAccountId is only sent when the value is non-null, so for
							// a null account the procedure sees the parameter as absent rather
							// than as SQL NULL.
							if (history.ReferencedAccountId != null)
								command.Parameters.AddWithValue("@ReferencedAccountId", history.ReferencedAccountId);
							command.Parameters.AddWithValue("@Text", history.Text);
							command.Parameters.AddWithValue("@SubType", (int)history.SubType);
							command.Parameters.AddWithValue("@CreatedBy", history.CreatedBy);
							// AddWithValue with a plain null leaves the parameter unsent, so a
							// missing SourceId is turned into DBNull.Value to pass an explicit SQL
							// NULL instead.
							command.Parameters.AddWithValue("@SourceId", history.SourceId ?? (object)DBNull.Value);
							// SqlClient rejects a command on a connection with a pending local
							// transaction unless the command is enlisted in it, so this assignment
							// is required.
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						// indexActivityWords gets the same connection and transaction so its
						// writes commit or roll back with the history row; its result is kept for
						// the delivery step.
						var feedSubs = indexActivityWords(history.Id, words, connection, transaction);
						// Search subscriptions from the indexing step are only handed on when
						// deliverToSearchSubscriptions is true; otherwise an empty array is
						// passed, so delivery still runs for the feed filters.
						deliverActivity(history.Id, feedFilters, connection, transaction, deliverToSearchSubscriptions ? feedSubs.ToArray() : new Guid[0]);

						// Commit runs only after the insert, indexing and delivery have all
						// returned without throwing.
						transaction.Commit();
					}
				}
			}
			catch (SqlException ex)
			{
				// Only SqlException is translated; callers see the exception that wrap builds from
				// it.
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Get an activity history by ID
		/// </summary>
		public ActivityHistoryRow GetActivityHistory(Guid activityHistoryId)
		{
			// Returns the first row mapped by getActivityHistoryRow, or null when the procedure
			// returns no rows; any further rows are ignored.
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ActivityHistory_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", activityHistoryId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getActivityHistoryRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Get activity histories by activity ID
		/// </summary>
		public List<ActivityHistoryRow> GetActivityHistories(Guid historyId)
		{
			try
			{
				// The list is created before the query, so a referenced activity with no histories
				// yields an empty list, never null.
				var rows = new List<ActivityHistoryRow>();
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ActivityHistory_List_ByReferencedActivityId", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						// The argument is matched against the referenced activity, not against a
						// history's own Id.
						command.Parameters.AddWithValue("@ReferencedActivityId", historyId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
								rows.Add(getActivityHistoryRow(reader));
						}
					}
				}
				return rows;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Create an activity comment row and its associated data
		/// </summary>
		public void CreateActivityComment(ActivityCommentRow comment, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
		{
			// A comment is stored as an ActivityRow of type ActivityComment, so it goes through
			// CreateActivity with the same words, filters and search flag rather than a
			// comment-specific procedure.
			var activity = new ActivityRow()
			{
				Id = comment.Id,
				ReferencedActivityId = comment.ReferencedActivityId,
				Text = comment.Text,
				CreatedBy = comment.CreatedBy,
				Source = comment.SourceId,
				ToFeedFilterId = feedFilters[0],
				Type = Nordetra.Social.Activity.ActivityType.ActivityComment
			};
			CreateActivity(activity, words, feedFilters, deliverToSearchSubscriptions);
		}

		/// <summary>
		/// Get an activity comment by ID
		/// </summary>
		public ActivityCommentRow GetActivityComment(Guid activityCommentId)
		{
			// Reads a comment back through its own procedure and maps it with
			// getActivityCommentRow; null when no row comes back.
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ActivityComment_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", activityCommentId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getActivityCommentRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Get activity comments by activity ID
		/// </summary>
		public List<ActivityCommentRow> GetActivityComments(Guid activityId)
		{
			try
			{
				// Starts empty so an activity with no comments returns an empty list.
				var rows = new List<ActivityCommentRow>();
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ActivityComment_List_ByReferencedActivityId", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ReferencedActivityId", activityId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
								rows.Add(getActivityCommentRow(reader));
						}
					}
				}
				return rows;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Create an activity like row and its associated data
		/// </summary>
		public void CreateActivityLike(ActivityLikeRow like, Guid[] feedFilters)
		{
			// A like is stored as an ActivityRow of type ActivityLike with no Text, and as with
			// comments feedFilters[0] must exist.
			var activity = new ActivityRow()
			{
				Id = like.Id,
				ReferencedActivityId = like.ReferencedActivityId,
				CreatedBy = like.CreatedBy,
				Source = like.SourceId,
				ToFeedFilterId = feedFilters[0],
				Type = Nordetra.Social.Activity.ActivityType.ActivityLike
			};
			// Likes pass an empty word array and use the three-argument CreateActivity call, so no
			// words or search-subscription flag are supplied for them.
			CreateActivity(activity, new string[0], feedFilters);
		}

		/// <summary>
		/// Get an activity like by ID
		/// </summary>
		public ActivityLikeRow GetActivityLike(Guid activityLikeId)
		{
			// Returns the like mapped by getActivityLikeRow, or null when the Id matches nothing.
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ActivityLike_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", activityLikeId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getActivityLikeRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// List Activity likes
		/// </summary>
		public List<ActivityLikeRow> ListActivityLikes(Guid activityId)
		{
			try
			{
				// Collects every like whose referenced activity matches; an empty list when there
				// are none.
				var rows = new List<ActivityLikeRow>();
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ActivityLike_List_ByReferencedActivityId", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ReferencedActivityId", activityId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
								rows.Add(getActivityLikeRow(reader));
						}
					}
				}
				return rows;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Create a file row and its data
		/// </summary>
		public void CreateFile(FileRow file)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Sends the whole file content in @Data along with its name, content type and
					// Url in one call.
					using (SqlCommand command = new SqlCommand("File_Create", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", file.Id);
						command.Parameters.AddWithValue("@ContentType", file.ContentType);
						command.Parameters.AddWithValue("@CreatedBy", file.CreatedBy);
						// AddWithValue infers the SQL type from the runtime value, so a byte array
						// here goes as varbinary sized to that array.
						command.Parameters.AddWithValue("@Data", file.Data);
						command.Parameters.AddWithValue("@FileName", file.FileName);
						command.Parameters.AddWithValue("@Url", file.Url);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Create a video row and its data
		/// </summary>
		public void CreateVideo(VideoRow video)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Sends the first body of a video; unlike CreateFile there is no @Url
					// parameter.
					using (SqlCommand command = new SqlCommand("Video_Create", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", video.Id);
						command.Parameters.AddWithValue("@ContentType", video.ContentType);
						command.Parameters.AddWithValue("@CreatedBy", video.CreatedBy);
						command.Parameters.AddWithValue("@Data", video.Data);
						command.Parameters.AddWithValue("@FileName", video.FileName);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Create a video version row and its data
		/// </summary>
		public void CreateVideoVersion(VideoRow video)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Unlike CreateVideo, this call sends @FileType and no @ContentType, keyed by
					// the same video Id.
					using (SqlCommand command = new SqlCommand("Video_CreateVersion", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", video.Id);
						command.Parameters.AddWithValue("@CreatedBy", video.CreatedBy);
						command.Parameters.AddWithValue("@Data", video.Data);
						command.Parameters.AddWithValue("@FileType", video.FileType);
						command.Parameters.AddWithValue("@FileName", video.FileName);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		// Append the specified data to a video stream
		public void AppendVideoStream(Guid videoId, string fileType, byte[] dataToAppend)
		{
			// Sends one chunk of bytes in @Data with the file type for the video Id; each call
			// carries only the bytes given to it.
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Video_AppendData", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", videoId);
						command.Parameters.AddWithValue("@Data", dataToAppend);
						command.Parameters.AddWithValue("@FileType", fileType);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Delete a file
		/// </summary>
		public void DeleteFile(Guid fileId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("File_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", fileId);
						// ExecuteNonQuery returns the affected row count, so a count of 0 is
						// reported as ItemNotFoundException, which the catch below does not
						// intercept because it is not a SqlException.
						if (command.ExecuteNonQuery() == 0)
							throw new ItemNotFoundException();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Get a file summary by file ID
		/// </summary>
		public FileSummary GetFileSummary(Guid fileId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Returns the summary with its creator attached, or null when the Id matches
					// nothing.
					using (SqlCommand command = new SqlCommand("File_Get_Summary", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", fileId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								var file = getFileSummary(reader);
								// The same reader row holds both the file columns and the
								// creator's account columns, so getAccountRow reads from it
								// without a second query.
								file.CreatedByAccount = getAccountRow(reader, null);
								return file;
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Get a file by ID
		/// </summary>
		public FileRow GetFile(Guid fileId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Same pattern as GetFileSummary but maps the full row through getFileRow
					// before attaching the creator account.
					using (SqlCommand command = new SqlCommand("File_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", fileId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								var file = getFileRow(reader);
								file.CreatedByAccount = getAccountRow(reader, null);
								return file;
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// List all files
		/// </summary>
		public List<FileSummary> ListFiles()
		{
			try
			{
				// Rows are mapped with getFileSummary only, so listed summaries do not get
				// CreatedByAccount filled in as GetFileSummary does.
				var rows = new List<FileSummary>();
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("FileSummary_List", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						using (SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
								rows.Add(getFileSummary(reader));
						}
					}
				}
				return rows;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Create CDN Config
		/// </summary>
		public void CreateCdn(CdnRow cdn)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Creates a CDN configuration row; every field, including the video and
					// document flags, is sent on each call.
					using (SqlCommand command = new SqlCommand("Cdn_Create", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", cdn.Id);
						command.Parameters.AddWithValue("@Name", cdn.Name);
						command.Parameters.AddWithValue("@CreatedBy", cdn.CreatedBy);
						command.Parameters.AddWithValue("@Config", cdn.Config);
						command.Parameters.AddWithValue("@Disabled", cdn.Disabled);
						command.Parameters.AddWithValue("@ForVideo", cdn.ForVideo);
						command.Parameters.AddWithValue("@ForDocument", cdn.ForDocument);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Update CDN Config
		/// </summary>
		public void UpdateCdn(CdnRow cdn)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Sends the same fields as CdnCreate except @CreatedBy, so the creator set at
					// creation is not passed here.
					using (SqlCommand command = new SqlCommand("Cdn_Update", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", cdn.Id);
						command.Parameters.AddWithValue("@Name", cdn.Name);
						command.Parameters.AddWithValue("@Config", cdn.Config);
						command.Parameters.AddWithValue("@Disabled", cdn.Disabled);
						command.Parameters.AddWithValue("@ForVideo", cdn.ForVideo);
						command.Parameters.AddWithValue("@ForDocument", cdn.ForDocument);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Delete CDN Config
		/// </summary>
		public void DeleteCdn(Guid cdnId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// The affected row count is not checked, so deleting an unknown Id completes
					// without error, unlike DeleteFile and DeleteImage.
					using (SqlCommand command = new SqlCommand("Cdn_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", cdnId);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}
        
		/// <summary>
		/// List all cdn
		/// </summary>
		public List<CdnRow> ListCdn()
		{
			// The list is declared outside the try so it can be returned after it; a procedure
			// with no rows gives an empty list.
			var rows = new List<CdnRow>();
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// CommandType is left as Text; SQL Server runs a batch that starts with a
					// procedure name as a call to that procedure with no parameters.
					using (SqlCommand command = new SqlCommand("Cdn_List", connection))
					{
						using (SqlDataReader reader = command.ExecuteReader())
						{
							// getCdnRow's result is cast to CdnRow, so it must return a value of
							// that type for each row or the cast throws InvalidCastException.
							while (reader.Read())
								rows.Add((CdnRow)getCdnRow(reader, null));
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
			return rows;
		}
        
		/// <summary>
		/// Sets the given account's avatar to the existing image
		/// </summary>
		public void SetAccountAvatar(Guid accountId, Guid imageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Points the account at an image that must already exist; the caller supplies
					// only the two Ids.
					using (SqlCommand command = new SqlCommand("Account_Set_Avatar", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ImageId", imageId);
						command.Parameters.AddWithValue("@AccountId", accountId);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Creates the specified image and sets the given account's avatar to it
		/// </summary>
		public void SetAccountAvatar(Guid accountId, ImageRow image)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// The image insert and the avatar assignment share one transaction, so the
					// account is never pointed at an image that failed to save, and the image is
					// rolled back if the assignment fails.
					using (SqlTransaction transaction = connection.BeginTransaction())
					{
						using (SqlCommand command = new SqlCommand("Image_Create", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@Id", image.Id);
							command.Parameters.AddWithValue("@ContentType", image.ContentType);
							command.Parameters.AddWithValue("@CreatedBy", image.CreatedBy);
							command.Parameters.AddWithValue("@Data", image.Data);
							command.Parameters.AddWithValue("@FileName", image.FileName);
							// The image is created with @IsAvatar set to false regardless of
							// image.IsAvatar, unlike CreateImage, which passes the row's own flag.
							command.Parameters.AddWithValue("@IsAvatar", false);
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						// This second command must run after Image_Create within the same
						// transaction so the new image Id already exists when the avatar is set.
						using (SqlCommand command = new SqlCommand("Account_Set_Avatar", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@ImageId", image.Id);
							command.Parameters.AddWithValue("@AccountId", accountId);
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						transaction.Commit();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Sets the given page's avatar to the existing image
		/// </summary>
		public void SetPageAvatar(Guid pageId, Guid imageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// The page counterpart of the Guid overload of SetAccountAvatar: assigns an
					// existing image by Id.
					using (SqlCommand command = new SqlCommand("Page_Set_Avatar", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ImageId", imageId);
						command.Parameters.AddWithValue("@PageId", pageId);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Creates the specified image and sets the given page's avatar to it
		/// </summary>
		public void SetPageAvatar(Guid pageId, ImageRow image)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Same two-step transaction as the account version: create the image with
					// @IsAvatar false, then point the page at it, committing only if both succeed.
					using (SqlTransaction transaction = connection.BeginTransaction())
					{
						using (SqlCommand command = new SqlCommand("Image_Create", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@Id", image.Id);
							command.Parameters.AddWithValue("@ContentType", image.ContentType);
							command.Parameters.AddWithValue("@CreatedBy", image.CreatedBy);
							command.Parameters.AddWithValue("@Data", image.Data);
							command.Parameters.AddWithValue("@FileName", image.FileName);
							command.Parameters.AddWithValue("@IsAvatar", false);
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						// Uses image.Id from the row just inserted, so the page is linked to the
						// image created in this same transaction.
						using (SqlCommand command = new SqlCommand("Page_Set_Avatar", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@ImageId", image.Id);
							command.Parameters.AddWithValue("@PageId", pageId);
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						transaction.Commit();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Sets the given list's avatar to the existing image
		/// </summary>
		public void SetListAvatar(Guid listId, Guid imageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Assigns an existing image to a list by Id, in the same form as the account
					// and page versions.
					using (SqlCommand command = new SqlCommand("List_Set_Avatar", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ImageId", imageId);
						command.Parameters.AddWithValue("@ListId", listId);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Creates the specified image and sets the given list's avatar to it
		/// </summary>
		public void SetListAvatar(Guid listId, ImageRow image)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Creates the image and sets the list avatar in one transaction, following the
					// account and page overloads step for step.
					using (SqlTransaction transaction = connection.BeginTransaction())
					{
						using (SqlCommand command = new SqlCommand("Image_Create", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@Id", image.Id);
							command.Parameters.AddWithValue("@ContentType", image.ContentType);
							command.Parameters.AddWithValue("@CreatedBy", image.CreatedBy);
							command.Parameters.AddWithValue("@Data", image.Data);
							command.Parameters.AddWithValue("@FileName", image.FileName);
							command.Parameters.AddWithValue("@IsAvatar", false);
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						using (SqlCommand command = new SqlCommand("List_Set_Avatar", connection))
						{
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.AddWithValue("@ImageId", image.Id);
							command.Parameters.AddWithValue("@ListId", listId);
							command.Transaction = transaction;
							command.ExecuteNonQuery();
						}

						transaction.Commit();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets the avatar for the specified account without its data
		/// </summary>
		public ImageRow GetAccountAvatarWithoutData(Guid accountId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Reads the account's avatar through getImageRow, returning null when the
					// procedure yields no row.
					using (SqlCommand command = new SqlCommand("Account_Get_Avatar_Without_Data", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@AccountId", accountId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getImageRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets the avatar for the specified page without its data
		/// </summary>
		public ImageRow GetPageAvatarWithoutData(Guid pageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Page counterpart of GetAccountAvatarWithoutData; null when no avatar row is
					// returned.
					using (SqlCommand command = new SqlCommand("Page_Get_Avatar_Without_Data", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@PageId", pageId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getImageRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets the avatar for the specified list without its data
		/// </summary>
		public ImageRow GetListAvatarWithoutData(Guid listId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// List counterpart of the other avatar reads without data; null when no avatar
					// row is returned.
					using (SqlCommand command = new SqlCommand("List_Get_Avatar_Without_Data", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ListId", listId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getImageRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets the avatar for the specified account
		/// </summary>
		public ImageRow GetAccountAvatar(Guid accountId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Maps the account's avatar through the same getImageRow used by the variant
					// without data; null when none is returned.
					using (SqlCommand command = new SqlCommand("Account_Get_Avatar", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@AccountId", accountId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getImageRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets the avatar for the specified page
		/// </summary>
		public ImageRow GetPageAvatar(Guid pageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Full page avatar read; returns the first row mapped by getImageRow, or null.
					using (SqlCommand command = new SqlCommand("Page_Get_Avatar", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@PageId", pageId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getImageRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets the avatar for the specified list
		/// </summary>
		public ImageRow GetListAvatar(Guid listId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					// Full list avatar read; returns the first row mapped by getImageRow, or null.
					using (SqlCommand command = new SqlCommand("List_Get_Avatar", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ListId", listId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								return getImageRow(reader);
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Creates an image
		/// </summary>
		public void CreateImage(ImageRow image)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Image_Create", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", image.Id);
						command.Parameters.AddWithValue("@ContentType", image.ContentType);
						command.Parameters.AddWithValue("@CreatedBy", image.CreatedBy);
						command.Parameters.AddWithValue("@Data", image.Data);
						command.Parameters.AddWithValue("@FileName", image.FileName);
						// Unlike the avatar-setting overloads, which always send false, the
						// image's own IsAvatar flag is passed through here.
						command.Parameters.AddWithValue("@IsAvatar", image.IsAvatar);
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Deletes an image
		/// </summary>
		public void DeleteImage(Guid imageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Image_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", imageId);
						// A zero affected row count means no image had this Id and is raised as
						// ItemNotFoundException, which passes through the SqlException catch
						// unchanged.
						if (command.ExecuteNonQuery() == 0)
							throw new ItemNotFoundException();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Gets an image by ID
		/// </summary>
		public ImageRow GetImage(Guid imageId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Image_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", imageId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								// Unlike the avatar reads, this also fills CreatedByAccount from
								// the account columns on the same row.
								var image = getImageRow(reader);
								image.CreatedByAccount = getAccountRow(reader, null);
								return image;
							}

							return null;
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}
	}
}
