/*
 * Declares the contracts for feeds and their filters, anything carrying a feed id, the current
 * principal, credential checking and redirect-based sign-in. IFeed extends IHasFeed and redeclares
 * FeedId and Name with the same signatures, so one implementation satisfies both.
 */
using System;
using System.Web;
using Nordetra.Identity.Synchronization;

namespace Pulse
{
    public interface IFeed : IHasFeed
    {
        string Name { get; }
        Guid FeedId { get; }
        Guid EntityTypeId { get; set; }
        string Url { get; set; }
        string ExternalKey { get; set; }
    }

    public interface IFeedFilter
    {
        string Name { get; }
        string Description { get; }
        Guid FeedFilterId { get; }
        Guid FeedId { get; }
    }

  

    public interface IHasFeed
    {
        Guid FeedId { get; }
        string Name { get;  }
    }
    public interface IPulsePrincipal
    {
        Guid Id { get; }
    }

    public interface IScriptAuthenticator
    {
        string GetSignInScript();
    }

    public interface IUserNamePasswordValidator
    {
        /// <summary>
        /// Returns whether the pair is accepted. userId is an out parameter, so every
        /// implementation must assign it even when returning false.
        /// </summary>
        bool IsValid(string userName, string password, out string userId);
    }

    public interface IAuthenticationRedirector
    {
        void Redirect(HttpContext context, string returnUrl);
        bool ProcessAuthenticationResponse(HttpContext context, out UserInfo userInfo);
    }
}
