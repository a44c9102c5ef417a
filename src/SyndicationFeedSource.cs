/*
 * Polls a syndication feed URL for new items through the base polling source, keeping the URL,
 * optional credentials and poll interval as name/value configuration. OnLoad and OnSave map those
 * settings in and out. OnValidate rejects a missing URL or an out-of-range interval. GetUpdates
 * queries the feed through a client whose persistence provider is built from the shared FeedStore
 * and this source's Id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;

using Nordetra.ServiceModel.Behaviors;
using Nordetra.ServiceModel.Channels.Feed;
using Nordetra.Text;

namespace Pulse {
    /// <summary>
    /// Implements an interface for information retrieval from a syndication feed. Uses the <see cref="FeedEntityServiceClient" /> for queries.
    /// </summary>
    public class SyndicationFeedSource : PollingFeedSource {

        #region Constructors

        public SyndicationFeedSource( FeedStore feedStore )
            : base( feedStore ) {
        }

        #endregion //Constructors

        #region Properties
        public string Url {
            get;
            set;
        }

        public NetworkCredential Credentials {
            get;
            set;
        }

        #endregion //Properties

        #region Implementation

        protected override void OnLoad( NameValueCollection configuration, Settings pulseSettings, bool encrypted ) {
            this.Url = configuration[ "url" ];
            // Credentials are built only when a user name or password key is present, and a domain
            // key selects the three-argument NetworkCredential overload; when encrypted is true
            // the stored password is passed through Unhash first.
            if ( configuration[ "userName" ] != null || configuration[ "password" ] != null ) {
                if ( configuration[ "domain" ] != null ) {
                    this.Credentials = new NetworkCredential( configuration[ "userName" ], encrypted ? this.Unhash( pulseSettings, configuration[ "password" ] ) : configuration[ "password" ], configuration[ "domain" ] );
                }
                else {
                    this.Credentials = new NetworkCredential( configuration[ "userName" ], encrypted ? this.Unhash( pulseSettings, configuration[ "password" ] ) : configuration[ "password" ] );
                }
            }
            int pollPeriod = 0;
            // The value may use invariant thousands separators, so "1,440" yields 1440 minutes; if
            // the key is absent or unparsable, PollPeriod keeps its current value.
            if ( int.TryParse( configuration[ "pollPeriodInMinutes" ], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pollPeriod ) ) {
                this.PollPeriod = TimeSpan.FromMinutes( pollPeriod );
            }
        }

        protected override NameValueCollection OnSave( Settings pulseSettings ) {
            var configuration = new NameValueCollection();
            configuration[ "url" ] = this.Url;
            // Minutes are truncated to an int, so a 90.5-minute period is saved as "90".
            configuration[ "pollPeriodInMinutes" ] = ( ( int ) this.PollPeriod.TotalMinutes ).ToString();
            if ( this.Credentials != null ) {
                configuration[ "userName" ] = this.Credentials.UserName;
                // The password is written through Hash here regardless of how it was loaded.
                configuration[ "password" ] = Hash( pulseSettings, this.Credentials.Password );
                configuration[ "domain" ] = this.Credentials.Domain;
            }
            return configuration;
        }

        protected override void OnValidate() {
            if ( string.IsNullOrWhiteSpace( this.Url ) ) {
                throw new ValidationPulseException( "A source URL is required." );
            }
            // Periods from 1 to 525,600 minutes inclusive pass, fractional ones included, so 30
            // seconds fails and 1.5 minutes passes.
            if ( this.PollPeriod.Equals( TimeSpan.Zero ) || this.PollPeriod.TotalMinutes < 1 || this.PollPeriod.TotalMinutes > 525600 ) {
                throw new ValidationPulseException( "Poll Period must be greater than or equal to 1 minutes and less than or equal to 525,600 minutes." );
            }
        }

        #endregion //Implementation

        #region PollingFeedSource Implementation

        /// <summary>
        /// Gets the updates.
        /// </summary>
        /// <returns>IEnumerable{System.String}.</returns>
        public override IEnumerable<string> GetUpdates() {
            // GetUpdates is an iterator, so the client is created and the feed queried only when a
            // caller starts enumerating the result.
            var feedClient = new FeedEntityServiceClient( this.Url, this.Credentials, new PersistenceProviderBehavior( new PulseSystemFeedPersistenceProvider( this.FeedStore, this.Id ) ) );
            // The "text" format yields one line per item built from its title and primary link;
            // any other format yields each item's raw Content.
            if ( this.FeedFormat == "text" ) {
                var template = new DynamicTemplate( "[Title] [PrimaryLink]" );
                foreach ( var item in feedClient.Query() ) {
                    var tokenParameters = new Dictionary<string, string>();
                    tokenParameters.Add( "Title", ( string ) item.Title );
                    tokenParameters.Add( "PrimaryLink", ( string ) item.PrimaryLink );
                    yield return template.ApplyTemplate( tokenParameters );
                }
            }
            else {
                foreach ( var item in feedClient.Query() ) {
                    yield return item.Content;
                }
            }
        }

        #endregion //PollingFeedSource Implementation
    }
}
