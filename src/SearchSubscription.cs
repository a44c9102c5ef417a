using Pulse.Data;

namespace Pulse
{
	/// <summary>
	/// Plain holder for a saved search phrase and its identifier; the constructor stores both
	/// values as given, with no checks on either.
	/// </summary>
	public class SearchSubscription
	{
		public System.Guid Id
		{
			get;
			set;
		}
		
		public string Phrase
		{
			get;
			set;
		}

		public SearchSubscription(System.Guid id, string phrase)
		{
			this.Id = id;
			this.Phrase = phrase;
		}
		
		/// <summary>
		/// Creates a new instance of <see cref="SearchSubscription"/> based on a data row.
		/// </summary>
		/// <remarks>This method was created by a T4 template.</remarks>
		/// <param name="row">Data row.</param>
		public static SearchSubscription CreateFrom(SearchFeedFilterRow row)
		{
			return new SearchSubscription(row.Id, row.Phrase);
		}
	}
}
