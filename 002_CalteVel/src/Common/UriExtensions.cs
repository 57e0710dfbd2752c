using System;
using System.Web;

namespace CalteVel.Common
{
    public static class UriExtensions
    {
        /// <summary>
        /// Appends name=value, the value URL-encoded, after '?' or '&amp;' as the URI already has a query.
        /// </summary>
        public static Uri AddQuery(this Uri uri, string name, string value)
        {
            var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            return new Uri(uri.AbsoluteUri + separator + name + "=" + HttpUtility.UrlEncode(value));
        }
    }
}
