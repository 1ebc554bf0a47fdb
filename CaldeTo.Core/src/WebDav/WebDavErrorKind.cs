/*
 * Three WebDav error kinds with implicit values: BadUrl 0, Http 1, Parse 2.
 */
using System.Net.Http.Headers;

namespace CaldeTo.Core.WebDav
{
    public enum WebDavErrorKind
    {
        BadUrl,
        Http,
        Parse
    }
}
