/*
 * Builds the JavaScript source of an object literal with init, signIn, signOut and
 * getAuthenticationToken functions for Windows Live sign-in in the browser. init adds the Live
 * loader script to the page head and, once it loads, initializes the Live app. The callback URL,
 * channel URL and client id are built from the configured site URL and an app setting. The script
 * relies on jQuery's $.cookie and a wl_session_id global being present on the page.
 */
using System;
using System.Configuration;

namespace Pulse
{
    public class WindowsLiveScriptAuthenticator : IScriptAuthenticator
    {
        public string GetSignInScript()
        {
            // The site URL is used both raw, inside the script text, and parsed.
            string siteUrl = PulseConfiguration.Current.GetSettings().SiteUrl;
            // new Uri throws UriFormatException unless the site URL is absolute; only its scheme
            // is used.
            Uri siteUri = new Uri(siteUrl);
            // The client id is read from the wl_wrap_client_id app setting.
            string clientId = ConfigurationSettings.AppSettings["wl_wrap_client_id"];

            string initialize = "Microsoft.Live.App.initialize( { 'callback-url': '" + siteUrl
                + "/OAuthWrapCallback.axd'+(window.location.href.toString().indexOf('https://')!=0 ? ('?'+wl_session_id) : ''), 'channel-url' : '" + siteUrl
                + "/scripts/channel.htm', 'client-id' : '" + clientId
                + "', 'scope' : 'WL_Profiles.View, Messenger.SignIn'  } );";

            // The loader URL takes the site's scheme. The initialize call is placed in both
            // onreadystatechange (when readyState is complete or loaded) and onload, so it runs
            // whichever event the browser raises. signIn stores its callbacks on window and sends
            // any non-success result code to the error callback. getAuthenticationToken returns
            // the wl_id cookie.
            return "\r\n" +
                "{\r\n" +
                "\r\n" +
                "    'init' : function() \r\n" +
                "    {     \r\n" +
                "          var script= document.createElement('script');\r\n" +
                "          script.type= 'text/javascript';\r\n" +
                "          script.src= '" + siteUri.Scheme + "://js.live.net/4.1/loader.js';\r\n" +
                "  \r\n" +
                "          script.onreadystatechange= function () \r\n" +
                "          {\r\n" +
                "            if (this.readyState == 'complete' || this.readyState == 'loaded')\r\n" +
                "            {\r\n" +
                "                Microsoft.Live.Core.Loader.load(['microsoft.live'], function () {  \r\n" +
                "                    " + initialize + "   \t    \r\n" +
                "                });\r\n" +
                "            }\r\n" +
                "          }\r\n" +
                "          script.onload = function()\r\n" +
                "          {\r\n" +
                "                Microsoft.Live.Core.Loader.load(['microsoft.live'], function () {  \r\n" +
                "                    " + initialize + "\r\n" +
                "                });\r\n" +
                "          }\r\n" +
                "\r\n" +
                "          var headID = document.getElementsByTagName('head')[0];         \r\n" +
                "          headID.appendChild(script);\r\n" +
                "    },\r\n" +
                "    'signIn' : function(onSuccess, onError)\r\n" +
                "    {\r\n" +
                "        window.signInSuccessCallback = onSuccess;\r\n" +
                "        window.signInErrorCallback = onError;\r\n" +
                "        Microsoft.Live.App.signIn(function(signInCompletedEventArgs) { \r\n" +
                "            if (signInCompletedEventArgs.get_resultCode() !== Microsoft.Live.AsyncResultCode.success) { if(window.signInErrorCallback) { window.signInErrorCallback(); } } else if (signInCompletedEventArgs.get_resultCode() === Microsoft.Live.AsyncResultCode.success) { if(window.signInSuccessCallback) { window.signInSuccessCallback(); } } \r\n" +
                "\r\n" +
                "        })\r\n" +
                "    },\r\n" +
                "    'signOut' : function()\r\n" +
                "    {\r\n" +
                "        Microsoft.Live.App.signOut()\r\n" +
                "    },\r\n" +
                "    'getAuthenticationToken' : function()\r\n" +
                "    {\r\n" +
                "         return $.cookie('wl_id');\r\n" +
                "    }\r\n" +
                "\r\n" +
                "}\r\n" +
                "\r\n\r\n\r\n";
        }
    }
}
