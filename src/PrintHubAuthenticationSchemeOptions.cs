/*
 * Scheme options for the print hub handler, adding nothing to the base options.
 */
using Microsoft.AspNetCore.Authentication;

namespace Talrenia.Printing.Server
{
    public class PrintHubAuthenticationSchemeOptions : AuthenticationSchemeOptions
    {
    }
}
